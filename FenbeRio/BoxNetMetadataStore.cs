/*
 * Keeps a local SQL Server Compact table, MetadataEntry, with one row per Box.net file or folder,
 * keyed by Id and linked to its parent row through DirId. initializeTable creates the table if it
 * is missing and opens the inherited localMetadataConnection, which every other method uses
 * without opening it. LoadOldMetadataList takes a snapshot of all rows, and GetDeletedEntry
 * compares that snapshot with a fresh list; other methods insert rows, update them, set the
 * IsChanged, IsRenamed, IsMoved and IsDeleted flags, and link rows to a Guid. The query methods
 * build BoxNetSyncFile and BoxNetSyncFolder objects bound to the provider given at construction,
 * and several of them follow DirId upward until they reach StorageProvider.DefaultFolderId.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using BoxSync;
using System.IO;

namespace FenbeRio
{
    /// <summary>
    /// Implements the Box.net side of BaseProviderMetadataStore, with BoxNetMetadataEntry as the
    /// row type that the base class exchanges.
    /// </summary>
    public sealed class BoxNetMetadataStore : BaseProviderMetadataStore<BoxNetMetadataEntry>
    {
        /// <summary>
        /// Passed into every BoxNetSyncFile and BoxNetSyncFolder this store builds, so the objects
        /// it returns are tied to one provider.
        /// </summary>
        private StorageProvider provider;
        public BoxNetMetadataStore(string storeName, StorageProvider provider)
            : base(storeName)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Opens the connection only when it is Closed and then runs a create-if-missing statement.
        /// The sysobjects check means a repeat call leaves an existing table and its rows
        /// untouched.
        /// </summary>
        protected override void initializeTable()
        {

            if (localMetadataConnection.State == System.Data.ConnectionState.Closed)
            {
                localMetadataConnection.Open();
            }
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            // InsertBoxNetEntry fills this table by position rather than by column name. Its
            // values must therefore follow this exact order, with Guid as the 13th column and
            // IsDeleted as the 14th.
            sqlCeMD.CommandText = @"if not exists(select * FROM sysobjects WHERE type = 'U' AND name = 'MetadataEntry')
                                    CREATE TABLE MetadataEntry(
                                    Id nvarchar(128) NOT NULL Primary key, 
                                    DirId nvarchar(128) NOT NULL, 
                                    Lmt bigint NOT NULL, 
                                    Name nvarchar(560) NOT NULL, 
                                    IsDir bit NOT NULL, 
                                    Length bigint NOT NULL, 
                                    IsShared bit NOT NULL, 
                                    IsChanged bit NOT NULL, 
                                    OnServer bit NOT NULL, 
                                    ClientPath nvarchar(max), 
                                    IsRenamed bit NOT NULL, 
                                    IsMoved bit NOT NULL, 
                                    Guid nvarchar(128), 
                                    IsDeleted bit NOT NULL)";
            sqlCeMD.Connection = localMetadataConnection;
            try
            {
                sqlCeMD.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                throw e;
            }

        }

        /// <summary>
        /// Matches each row of oldMetadataList, which LoadOldMetadataList fills, against the new
        /// list by Id. An old row counts as deleted only if no new entry has its Id and the row had
        /// OnServer set. For example, old {A on server, B not on server} and an empty new list
        /// gives [A]. Each lookup scans the new list, so the cost grows with the product of the two
        /// sizes.
        /// </summary>
        public override List<BoxNetMetadataEntry> GetDeletedEntry(List<BoxNetMetadataEntry> newMetadataList)
        {
            List<BoxNetMetadataEntry> deletedEntry = new List<BoxNetMetadataEntry>();

            foreach (BoxNetMetadataEntry oldEntry in oldMetadataList)
            {
                BoxNetMetadataEntry newEntry = newMetadataList.Find(data => data.Id == oldEntry.Id);
                if (newEntry == null && oldEntry.OnServer)
                {
                    deletedEntry.Add(oldEntry);
                }
            }

            return deletedEntry;
        }

        /// <summary>
        /// Replaces the snapshot with every row in the table. ClientPath is read with 'as string'
        /// because it is the only nullable column used here, so a DBNull becomes null. Length,
        /// IsChanged, IsRenamed and Guid are not carried into the entries.
        /// </summary>
        public override void LoadOldMetadataList()
        {
            oldMetadataList = new List<BoxNetMetadataEntry>();
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "select * from MetadataEntry";
            sqlCeMD.Connection = localMetadataConnection;
            SqlCeDataReader sqlReader = sqlCeMD.ExecuteReader();
            while (sqlReader.Read())
            {
                oldMetadataList.Add(new BoxNetMetadataEntry((string)sqlReader["Id"], (string)sqlReader["DirId"], (long)sqlReader["Lmt"], (string)sqlReader["Name"],
                    (bool)sqlReader["IsDir"], (bool)sqlReader["IsShared"], (bool)sqlReader["IsDeleted"], (bool)sqlReader["OnServer"],
                    sqlReader["ClientPath"] as string, (bool)sqlReader["IsMoved"]));
            }
        }

        /// <summary>
        /// Walks the tree depth-first, adding only rows with OnServer set. Each folder is appended
        /// and then recursed into right away, so a folder's descendants follow it in the list. For
        /// a root with folder F holding file x, plus a root file y, the order is F, x and then y
        /// when the reader yields F first. A nested reader is opened on the same connection while
        /// the outer one is still reading.
        /// </summary>
        public void GetChildrenOf(ref List<object> children, string dirId)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "select * from MetadataEntry where DirId = @DirId and OnServer = 1";
            sqlCeMD.Parameters.Add("@DirId", dirId);
            sqlCeMD.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader sqlReader = sqlCeMD.ExecuteReader();
                while (sqlReader.Read())
                {
                    if ((bool)sqlReader["IsDir"] == false)
                    {
                        BoxNetSyncFile file = new BoxNetSyncFile((string)sqlReader["Id"], (string)sqlReader["DirId"],
                            (long)sqlReader["Lmt"], (string)sqlReader["Name"], provider, string.Empty, (long)sqlReader["Length"],
                            (bool)sqlReader["IsShared"], (bool)sqlReader["OnServer"], sqlReader["Guid"] as string, 0);
                        children.Add(file);
                    }
                    else
                    {
                        BoxNetSyncFolder folder = new BoxNetSyncFolder((string)sqlReader["Id"], (string)sqlReader["DirId"],
                            sqlReader["Name"].ToString(), provider, (long)sqlReader["Lmt"], (bool)sqlReader["IsShared"]);
                        children.Add(folder);
                        GetChildrenOf(ref children, (string)sqlReader["Id"]);

                    }
                }
            }
            catch (Exception e)
            {

            }

        }

        /// <summary>
        /// Returns the entry for the first row read, or null when no row has this Id. The loop body
        /// returns on its first pass, so it never runs twice.
        /// </summary>
        public BoxNetMetadataEntry TryGetRow(string id)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "select * from MetadataEntry where Id = @Id";
            sqlCeMD.Parameters.Add("@Id", id);
            sqlCeMD.Connection = localMetadataConnection;
            SqlCeDataReader sqlReader = sqlCeMD.ExecuteReader(System.Data.CommandBehavior.SingleRow);
            while (sqlReader.Read())
            {
                return (new BoxNetMetadataEntry((string)sqlReader["Id"], (string)sqlReader["DirId"], (long)sqlReader["Lmt"], (string)sqlReader["Name"],
                (bool)sqlReader["IsDir"], (bool)sqlReader["IsShared"], (bool)sqlReader["IsDeleted"], (bool)sqlReader["OnServer"],
                sqlReader["ClientPath"] as string, (bool)sqlReader["IsMoved"]));
            }
            return null;
        }

        /// <summary>
        /// Fills a dictionary with seven raw column values, so a NULL ClientPath or Guid appears as
        /// DBNull. The dictionary is empty when the Id is unknown and null when the query throws.
        /// </summary>
        public void TryGetRow(string id, out Dictionary<string, object> entry)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "select * from MetadataEntry where Id = @Id";
            sqlCeMD.Parameters.Add("@Id", id);
            sqlCeMD.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader sqlReader = sqlCeMD.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                entry = new Dictionary<string, object>();
                if (sqlReader != null && sqlReader.Read())
                {
                    entry.Add("Lmt", sqlReader["Lmt"]);
                    entry.Add("Name", sqlReader["Name"]);
                    entry.Add("Length", sqlReader["Length"]);
                    entry.Add("IsDir", sqlReader["IsDir"]);
                    entry.Add("ClientPath", sqlReader["ClientPath"]);
                    entry.Add("IsShared", sqlReader["IsShared"]);
                    entry.Add("Guid", sqlReader["Guid"]);
                }
            }
            catch
            {
                entry = null;
            }
        }

        /// <summary>
        /// A new row always starts with IsRenamed and IsMoved false, Guid NULL and IsDeleted 0. Any
        /// failure, such as a duplicate Id breaking the primary key, reaches the caller as a new
        /// Exception that carries only the original message.
        /// </summary>
        public void InsertBoxNetEntry(string id, string dirId, long lmt, long length,
                                           bool isDir, string name, bool isShared,
                                           string category, bool isChanged, bool onServer, string clientPath)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            // The values follow the CREATE TABLE column order, so adding or reordering a column
            // means changing this list as well.
            sqlCeMD.CommandText = @"insert into MetadataEntry values(@Id, @DirId, @Lmt, @Name, @IsDir, @Length, @IsShared, @IsChanged, @OnServer, @ClientPath, @IsRenamed, @IsMoved, NULL, 0)";
            sqlCeMD.Parameters.Add("@Id", id);
            sqlCeMD.Parameters.Add("@DirId", dirId);
            sqlCeMD.Parameters.Add("@Lmt", lmt);
            sqlCeMD.Parameters.Add("@Name", name);
            sqlCeMD.Parameters.Add("@IsDir", isDir);
            sqlCeMD.Parameters.Add("@Length", length);
            sqlCeMD.Parameters.Add("@IsShared", isShared);
            sqlCeMD.Parameters.Add("@IsChanged", isChanged);
            sqlCeMD.Parameters.Add("@OnServer", onServer);
            sqlCeMD.Parameters.Add("@ClientPath", clientPath);
            sqlCeMD.Parameters.Add("@IsRenamed", false);
            sqlCeMD.Parameters.Add("@IsMoved", false);
            sqlCeMD.Connection = localMetadataConnection;
            try
            {
                sqlCeMD.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }

        }

        /// <summary>
        /// Overwrites Lmt, Name, Length and IsShared and leaves all the flags as they are. An
        /// unknown Id matches no row and changes nothing.
        /// </summary>
        public void UpdateBoxNetEntry(string id, long lmt, long length, string name, bool isShared)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "update MetadataEntry set Lmt = @Lmt, Name = @Name, Length = @Length, IsShared = @IsShared where Id = @Id";
            sqlCeMD.Parameters.Add("@Lmt", lmt);
            sqlCeMD.Parameters.Add("@Id", id);
            sqlCeMD.Parameters.Add("@Name", name);
            sqlCeMD.Parameters.Add("@Length", length);
            sqlCeMD.Parameters.Add("@IsShared", isShared);
            sqlCeMD.Connection = localMetadataConnection;
            sqlCeMD.ExecuteNonQuery();

        }
        /// <summary>
        /// Changes only Lmt and leaves every other column of the row as it is.
        /// </summary>
        public void UpdateBoxNetEntry(string id, long lmt)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "update MetadataEntry set Lmt = @Lmt where Id = @Id";
            sqlCeMD.Parameters.Add("@Lmt", lmt);
            sqlCeMD.Parameters.Add("@Id", id);
            sqlCeMD.Connection = localMetadataConnection;
            sqlCeMD.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes the row itself, unlike MarkDeleteBoxNetEntry. Rows whose DirId pointed at it
        /// stay in the table.
        /// </summary>
        public void DeleteBoxNetEntry(string id)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "delete from MetadataEntry where Id = @Id";
            sqlCeMD.Parameters.Add("@Id", id);
            sqlCeMD.Connection = localMetadataConnection;
            sqlCeMD.ExecuteNonQuery();
        }

        /// <summary>
        /// Writes IsChanged and IsRenamed exactly as given, so a caller can also clear them here.
        /// DirId is not touched.
        /// </summary>
        public void RenameBoxNetEntry(string id, long lmt, string name, bool isChanged, bool isRenamed)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "update MetadataEntry set Name=@Name, Lmt = @Lmt, IsChanged = @IsChanged, IsRenamed = @IsRenamed where Id = @Id";
            sqlCeMD.Parameters.Add("@Id", id);
            sqlCeMD.Parameters.Add("@Name", name);
            sqlCeMD.Parameters.Add("@Lmt", lmt);
            sqlCeMD.Parameters.Add("@IsChanged", isChanged);
            sqlCeMD.Parameters.Add("@IsRenamed", isRenamed);
            sqlCeMD.Connection = localMetadataConnection;
            sqlCeMD.ExecuteNonQuery();
        }

        /// <summary>
        /// The row moves and its IsChanged and IsMoved take the given values. An unknown Id changes
        /// nothing and raises no error.
        /// </summary>
        public void MoveBoxNetEntry(string id, string dirId, bool isChanged, bool isMoved)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            // Only the parent link and flags change; Name and Lmt stay as they were, so a move
            // combined with a rename needs RenameBoxNetEntry as well.
            sqlCeMD.CommandText = "update MetadataEntry set DirId = @DirId, IsChanged = @IsChanged, IsMoved = @IsMoved where Id = @Id";
            sqlCeMD.Parameters.Add("@DirId", dirId);
            sqlCeMD.Parameters.Add("@Id", id);
            sqlCeMD.Parameters.Add("@IsChanged", isChanged);
            sqlCeMD.Parameters.Add("@IsMoved", isMoved);
            sqlCeMD.Connection = localMetadataConnection;
            sqlCeMD.ExecuteNonQuery();
        }

        /// <summary>
        /// Sets both IsDeleted and IsChanged to 1 for the given Id.
        /// </summary>
        public void MarkDeleteBoxNetEntry(string id)
        {
            // The row stays in the table. Because IsChanged becomes 1, GetChangedMetadataEntry
            // returns it with IsDeleted set, and the queries that require IsChanged = 0 stop
            // listing it.
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = @"update MetadataEntry set IsDeleted = @isDeleted, IsChanged = @isChanged where Id = @Id";
            sqlCeMD.Parameters.Add("@isDeleted", true);
            sqlCeMD.Parameters.Add("@isChanged", true);
            sqlCeMD.Parameters.Add("@Id", id);
            sqlCeMD.Connection = localMetadataConnection;
            sqlCeMD.ExecuteNonQuery();

        }

        /// <summary>
        /// Updates only IsShared. An unknown Id matches no row and changes nothing.
        /// </summary>
        public void MarkIsSharedBoxNetEntry(string id, bool isShared)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "update MetadataEntry set IsShared = @isShared where Id = @Id";
            sqlCeMD.Parameters.Add("@Id", id);
            sqlCeMD.Parameters.Add("@isShared", isShared);
            sqlCeMD.Connection = localMetadataConnection;
            sqlCeMD.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the rows that QueryFilesAndFolders, GetAllSyncFiles and GetLayerSyncFolders
        /// leave out, because those queries ask for IsChanged = 0.
        /// </summary>
        public override List<BoxNetMetadataEntry> GetChangedMetadataEntry()
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "select * from MetadataEntry where IsChanged = @IsChanged";
            sqlCeMD.Parameters.Add("@IsChanged", true);
            sqlCeMD.Connection = localMetadataConnection;
            SqlCeDataReader sqlReader = sqlCeMD.ExecuteReader();
            List<BoxNetMetadataEntry> entryList = new List<BoxNetMetadataEntry>();
            while (sqlReader.Read())
            {
                BoxNetMetadataEntry entry = new BoxNetMetadataEntry((string)sqlReader["Id"], (string)sqlReader["DirId"], (long)sqlReader["Lmt"],
                    (string)sqlReader["Name"], (bool)sqlReader["IsDir"], (bool)sqlReader["IsShared"], (bool)sqlReader["IsDeleted"],
                    (bool)sqlReader["OnServer"], sqlReader["ClientPath"] as string, (bool)sqlReader["IsMoved"]);
                entryList.Add(entry);
            }
            return entryList;
        }

        /// <summary>
        /// Note the argument order: the Guid comes first and the row Id second.
        /// </summary>
        public override void SetGuid(string guidFolder, string id)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "update MetadataEntry set Guid = @guidFolder where Id = @Id";
            sqlCeMD.Parameters.Add("@Id", id);
            sqlCeMD.Parameters.Add("@guidFolder", guidFolder);
            sqlCeMD.Connection = localMetadataConnection;
            sqlCeMD.ExecuteNonQuery();
        }

        /// <summary>
        /// Binding DBNull.Value stores SQL NULL, which the readers here turn back into null or an
        /// empty string.
        /// </summary>
        public override void RemoveGuid(string id)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "update MetadataEntry set Guid = @GuidFolder where Id = @Id";
            sqlCeMD.Parameters.Add("@GuidFolder", DBNull.Value);
            sqlCeMD.Parameters.Add("@Id", id);
            sqlCeMD.Connection = localMetadataConnection;
            sqlCeMD.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds an entry from every matching row and keeps overwriting it, so if several rows
        /// share the Guid the last one read is returned. It returns null when no row matches.
        /// </summary>
        public override BoxNetMetadataEntry TryGetRowWithGuid(string guid)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "select * from MetadataEntry where Guid = @GuidFolder";
            sqlCeMD.Parameters.Add("@GuidFolder", guid);
            sqlCeMD.Connection = localMetadataConnection;
            SqlCeDataReader sqlReader = sqlCeMD.ExecuteReader();
            if (sqlReader != null)
            {
                BoxNetMetadataEntry entry = null;
                while (sqlReader.Read())
                {
                    entry = new BoxNetMetadataEntry((string)sqlReader["Id"], (string)sqlReader["DirId"], (long)sqlReader["Lmt"], (string)sqlReader["Name"],
                (bool)sqlReader["IsDir"], (bool)sqlReader["IsShared"], (bool)sqlReader["IsDeleted"], (bool)sqlReader["OnServer"],
                sqlReader["ClientPath"] as string, (bool)sqlReader["IsMoved"]);
                }
                return entry;
            }
            return null;
        }

        /// <summary>
        /// Lists every folder row whatever its flags are, unlike GetLayerSyncFolders, which also
        /// requires IsChanged = 0.
        /// </summary>
        public override List<SyncFolder> GetAllSyncFolders()
        {
            List<SyncFolder> folderList = new List<SyncFolder>();
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "select * from MetadataEntry where IsDir = @IsDir";
            sqlCeMD.Parameters.Add("@IsDir", true);
            sqlCeMD.Connection = localMetadataConnection;
            try
            {
                SqlCeDataReader sqlReader = sqlCeMD.ExecuteReader(System.Data.CommandBehavior.Default);
                while (sqlReader.Read())
                {
                    BoxNetSyncFolder folder = new BoxNetSyncFolder((string)sqlReader["Id"], (string)sqlReader["DirId"], (string)sqlReader["Name"],
                        provider, (long)sqlReader["Lmt"], (bool)sqlReader["IsShared"]);
                    folderList.Add(folder);
                }
                return folderList;
            }
            catch (Exception e)
            {
                return folderList;
            }
        }

        /// <summary>
        /// Clears the three change flags and leaves IsDeleted as it is. The Id is passed through
        /// long.Parse, so it must be a decimal integer string; otherwise a FormatException is
        /// thrown before any update runs.
        /// </summary>
        public override void ResetFlags(string id)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "update MetadataEntry set IsChanged = @IsChanged, IsRenamed = @IsRenamed, IsMoved = @IsMoved where Id = @Id";
            sqlCeMD.Parameters.Add("@IsChanged", false);
            sqlCeMD.Parameters.Add("@IsRenamed", false);
            sqlCeMD.Parameters.Add("@IsMoved", false);
            sqlCeMD.Parameters.Add("@Id", long.Parse(id));
            sqlCeMD.Connection = localMetadataConnection;
            sqlCeMD.ExecuteNonQuery();
        }

        /// <summary>
        /// When extension is empty, it is taken from the file name without the leading dot, so
        /// "report.pdf" gives "pdf", or it becomes null when there is no extension. The key passed
        /// on is CategoryObjects.enumFile followed by the extension, with null adding nothing.
        /// Categories other than the four named ones map to Other.
        /// </summary>
        private void GetCategory(string file, ref string extension, out int categoryId)
        {
            if (extension == string.Empty)
            {
                if (Path.HasExtension(file))
                {
                    extension = Path.GetExtension(file).Remove(0, 1);
                }
                else
                {
                    extension = null;
                }
            }

            Category category = JoukuuUtility.GetCategory(CategoryObjects.enumFile + extension);
            switch (category)
            {
                case Category.Document: categoryId = CategoryObjects.Document.Id; break;
                case Category.Image: categoryId = CategoryObjects.Image.Id; break;
                case Category.Music: categoryId = CategoryObjects.Music.Id; break;
                case Category.Video: categoryId = CategoryObjects.Video.Id; break;
                default: categoryId = CategoryObjects.Other.Id; break;
            }
        }

        /// <summary>
        /// A null folder means the root, DefaultFolderId. The method lists only the direct children
        /// whose IsChanged is 0. The category filter applies to files only, folders are always
        /// listed, and a null category lets every file through.
        /// </summary>
        public override void QueryFilesAndFolders(SyncFolder folder, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders)
        {
            files = new List<SyncFile>();
            folders = new List<SyncFolder>();

            string id;
            if (folder == null)
            {
                id = StorageProvider.DefaultFolderId;
            }
            else
            {
                id = (folder as BoxNetSyncFolder).Id;
            }

            // Only the parent row's own Name is used, not its full path. A file "a.txt" under a
            // folder named "Docs" therefore gets the client path "Docs" combined with "a.txt",
            // whatever lies above Docs.
            string parentPath = string.Empty;
            if (id != StorageProvider.DefaultFolderId)
            {
                var parent = TryGetRow(id);
                parentPath = parent.Name;
            }

            var cmd = new SqlCeCommand();
            cmd.CommandText = "select * from MetadataEntry where DirId = @DirId and IsChanged = @IsChanged";
            cmd.Parameters.Add("@DirId", id);
            cmd.Parameters.Add("@IsChanged", false);
            cmd.Connection = localMetadataConnection;

            var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                if ((bool)reader["IsDir"] == true)
                {
                    folders.Add(new BoxNetSyncFolder((string)reader["Id"], (string)reader["DirId"], (string)reader["Name"], provider,
                        (long)reader["Lmt"], (bool)reader["IsShared"]));
                }
                else
                {
                    var clientPath = Path.Combine(parentPath, (string)reader["Name"]);
                    string extension = string.Empty;
                    int categoryId;
                    // extension starts empty, so GetCategory fills it from the file name, and the
                    // file object receives the derived extension.
                    GetCategory((string)reader["Name"], ref extension, out categoryId);
                    if (category == null || categoryId == category.Id)
                    {
                        files.Add(new BoxNetSyncFile((string)reader["Id"], (string)reader["DirId"], (long)reader["Lmt"], clientPath,
                            provider, extension, (long)reader["Length"], (bool)reader["IsShared"], (bool)reader["OnServer"], reader["Guid"] as string, categoryId));
                    }
                }
            }
        }

        /// <summary>
        /// Swaps a temporary Id for its final one and sets OnServer. The second update then moves
        /// the direct children over by rewriting their DirId. For example, with tempId t1 and
        /// finalId 123, row t1 becomes 123 and its children's DirId becomes 123. Deeper rows keep
        /// their own Ids, so they need no change.
        /// </summary>
        public void CommitId(string tempId, string finalId)
        {
            var cmd = new SqlCeCommand();
            cmd.CommandText = "update MetadataEntry set Id = @finalId, OnServer = @OnServer where Id = @tempId";
            cmd.Parameters.Add("@finalId", finalId);
            cmd.Parameters.Add("@tempId", tempId);
            cmd.Parameters.Add("@OnServer", true);
            cmd.Connection = localMetadataConnection;
            cmd.ExecuteNonQuery();

            var cmdd = new SqlCeCommand();
            cmdd.CommandText = "update MetadataEntry set DirId = @finalId where DirId = @tempId";
            cmdd.Parameters.Add("@tempId", tempId);
            cmdd.Parameters.Add("@finalId", finalId);
            cmdd.Connection = localMetadataConnection;
            cmdd.ExecuteNonQuery();
        }

        /// <summary>
        /// An unknown Id makes ExecuteScalar return null, which gives null. A known row with a NULL
        /// Guid returns DBNull, whose ToString is the empty string, so the two cases can be told
        /// apart.
        /// </summary>
        public override string GetFileSyncGuid(string id)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "select Guid from MetadataEntry where Id = @Id";
            sqlCeMD.Parameters.Add("@Id", id);
            sqlCeMD.Connection = localMetadataConnection;
            object value = sqlCeMD.ExecuteScalar();
            if (value == null)
            {
                return null;
            }
            return value.ToString();
        }

        /// <summary>
        /// Lists every file row whose IsChanged is 0, across all folders. The client path comes
        /// from the parent's Name, as in QueryFilesAndFolders, and a NULL Guid becomes the empty
        /// string. A row that throws while being built is left out, and the loop moves on to the
        /// next row.
        /// </summary>
        public override List<SyncFile> GetAllSyncFiles()
        {
            List<SyncFile> fileList = new List<SyncFile>();

            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "select * from MetadataEntry where IsDir = @IsDir and IsChanged = @IsChanged";
            sqlCeMD.Parameters.Add("@IsDir", false);
            sqlCeMD.Parameters.Add("@IsChanged", false);
            sqlCeMD.Connection = localMetadataConnection;
            var reader = sqlCeMD.ExecuteReader(System.Data.CommandBehavior.Default);
            while (reader.Read())
            {
                try
                {
                    var parentId = (string)reader["DirId"];
                    string parentPath = string.Empty;
                    if (parentId != StorageProvider.DefaultFolderId)
                    {
                        // This opens a second reader on the same connection while the outer reader
                        // is still open.
                        var parent = TryGetRow(parentId);
                        parentPath = parent.Name;
                    }

                    BoxNetSyncFile file = new BoxNetSyncFile((string)reader["Id"], parentId, (long)reader["Lmt"], Path.Combine(parentPath, (string)reader["Name"]),
                            provider, string.Empty, (long)reader["Length"], (bool)reader["IsShared"], (bool)reader["OnServer"], reader["Guid"] != DBNull.Value ? (string)reader["Guid"] : string.Empty, 0);
                    fileList.Add(file);
                }
                catch (Exception e)
                {
                }

            }
            return fileList;
        }

        /// <summary>
        /// Lists the direct subfolders of dirId whose IsChanged is 0. Files are not included.
        /// </summary>
        public override List<SyncFolder> GetLayerSyncFolders(string dirId)
        {
            List<SyncFolder> folders = new List<SyncFolder>();

            SqlCeCommand sqlCeMD = new SqlCeCommand();

            // In SQL, comparing with '=' against a NULL value matches nothing, so a null dirId
            // needs its own IS NULL text.
            if (dirId == null)
            {
                sqlCeMD.CommandText = "select * from MetadataEntry where DirId is NULL and IsDir = @IsDir and IsChanged = @IsChanged";
            }
            else
            {
                sqlCeMD.CommandText = "select * from MetadataEntry where DirId = @DirId and IsDir = @IsDir and IsChanged = @IsChanged";
                sqlCeMD.Parameters.Add("@DirId", dirId);
            }

            sqlCeMD.Parameters.Add("@IsDir", true);
            sqlCeMD.Parameters.Add("@IsChanged", false);
            sqlCeMD.Connection = localMetadataConnection;
            try
            {
                var reader = sqlCeMD.ExecuteReader(System.Data.CommandBehavior.Default);
                while (reader.Read())
                {
                    BoxNetSyncFolder folder = new BoxNetSyncFolder((string)reader["Id"], (string)reader["DirId"], (string)reader["Name"],
                        provider, (long)reader["Lmt"], (bool)reader["IsShared"]);
                    folders.Add(folder);
                }
                return folders;
            }
            catch (Exception e)
            {
                return folders;
            }
        }

        /// <summary>
        /// Follows DirId upward one row per call and returns true once the chain reaches
        /// DefaultFolderId. For example, F2 has DirId F1 and F1 has DirId equal to the root, so the
        /// result is true. It returns false as soon as an ancestor Id has no row.
        /// </summary>
        public bool ParentExist(string dirId)
        {
            if (dirId == StorageProvider.DefaultFolderId)
            {
                return true;
            }
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "select DirId from MetadataEntry where Id = @dirId";
            sqlCeMD.Parameters.Add("@dirId", dirId);
            sqlCeMD.Connection = localMetadataConnection;
            var value = sqlCeMD.ExecuteScalar();
            return value != null && ParentExist(value.ToString());
        }

        /// <summary>
        /// The lookup matches the given value against the Guid column.
        /// </summary>
        internal string GetIdByGuid(string guid)
        {
            // Returns the Id of the first row ExecuteScalar yields, or null when no row has this
            // Guid.
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "select Id from MetadataEntry where Guid = @guid";
            sqlCeMD.Parameters.Add("@guid", guid);
            sqlCeMD.Connection = localMetadataConnection;
            var value = sqlCeMD.ExecuteScalar();
            if (value == null)
            {
                return null;
            }
            return value.ToString();
        }

        /// <summary>
        /// Returns the Id of an entry with exactly this name under dirId, or null. Files and
        /// folders are not told apart, and rows marked deleted or changed still count.
        /// </summary>
        public string FileOrFolderExist(string name, string dirId)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "select Id from MetadataEntry where Name = @name and DirId = @dirId";
            sqlCeMD.Parameters.Add("@name", name);
            sqlCeMD.Parameters.Add("@dirId", dirId);
            sqlCeMD.Connection = localMetadataConnection;
            object value = sqlCeMD.ExecuteScalar();
            if (value == null)
            {
                return null;
            }
            return value.ToString();
        }

        /// <summary>
        /// Returns a file only. An Id that belongs to a folder, or that has no row, gives null. The
        /// path and Guid are built the same way as in GetAllSyncFiles.
        /// </summary>
        public SyncFile GetSyncFile(string id)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "select * from MetadataEntry where IsDir = @IsDir and Id = @id";
            sqlCeMD.Parameters.Add("@IsDir", false);
            sqlCeMD.Parameters.Add("@id", id);
            sqlCeMD.Connection = localMetadataConnection;
            var reader = sqlCeMD.ExecuteReader(System.Data.CommandBehavior.Default);
            while (reader.Read())
            {
                try
                {
                    var parentId = (string)reader["DirId"];
                    string parentPath = string.Empty;
                    if (parentId != StorageProvider.DefaultFolderId)
                    {
                        var parent = TryGetRow(parentId);
                        parentPath = parent.Name;
                    }

                    BoxNetSyncFile file = new BoxNetSyncFile((string)reader["Id"], parentId, (long)reader["Lmt"], Path.Combine(parentPath, (string)reader["Name"]),
                            provider, string.Empty, (long)reader["Length"], (bool)reader["IsShared"], (bool)reader["OnServer"], reader["Guid"] != DBNull.Value ? (string)reader["Guid"] : string.Empty, 0);
                    return file;
                }
                catch (Exception e)
                {
                }

            }
            return null;
        }

        /// <summary>
        /// Returns null when the Id is a file or is unknown. IsChildOf relies on that null to end
        /// its upward walk with false.
        /// </summary>
        public SyncFolder GetSyncFolder(string id)
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "select * from MetadataEntry where IsDir = @IsDir and Id = @id";
            sqlCeMD.Parameters.Add("@IsDir", true);
            sqlCeMD.Parameters.Add("@id", id);
            sqlCeMD.Connection = localMetadataConnection;
            var reader = sqlCeMD.ExecuteReader(System.Data.CommandBehavior.Default);
            while (reader.Read())
            {
                try
                {
                    var parentId = (string)reader["DirId"];
                    string parentPath = string.Empty;
                    if (parentId != StorageProvider.DefaultFolderId)
                    {
                        var parent = TryGetRow(parentId);
                        if (parent != null)
                            parentPath = parent.Name;
                    }

                    BoxNetSyncFolder folder = new BoxNetSyncFolder((string)reader["Id"], (string)reader["DirId"], (string)reader["Name"],
                        provider, (long)reader["Lmt"], (bool)reader["IsShared"]);
                    return folder;
                }
                catch (Exception e)
                {
                }

            }
            return null;
        }

        /// <summary>
        /// A null or empty search string returns two empty lists. Otherwise Name is matched as a
        /// substring, and any % or _ in the search string acts as a LIKE wildcard. Files built here
        /// always get OnServer false, a null Guid and their bare Name, whatever the row holds.
        /// </summary>
        public override void SearchFileAndFolderEntry(string searchString, SyncFolder parentFolder, out List<SyncFile> fileList, out List<SyncFolder> folderList)
        {
            folderList = new List<SyncFolder>();
            fileList = new List<SyncFile>();
            BoxNetSyncFolder boxNetParentFolder = parentFolder as BoxNetSyncFolder;

            if (String.IsNullOrEmpty(searchString))
            {
                return;
            }

            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "select * from MetadataEntry where Name like @Name";
            sqlCeMD.Parameters.Add("@Name", "%" + searchString + "%");
            sqlCeMD.Connection = localMetadataConnection;

            SqlCeDataReader sqlReader = sqlCeMD.ExecuteReader();
            while (sqlReader.Read())
            {
                if ((bool)sqlReader["IsDir"])
                {
                    BoxNetSyncFolder folder = new BoxNetSyncFolder((string)sqlReader["Id"], (string)sqlReader["DirId"], (string)sqlReader["Name"],
                        provider, (long)sqlReader["Lmt"], (bool)sqlReader["IsShared"]);
                    // When a parent folder is given, matches are kept only if they lie anywhere
                    // below it, not just directly inside it.
                    if (parentFolder == null || IsChildOf(folder, boxNetParentFolder.Id))
                    {
                        folderList.Add(folder);
                    }
                }
                else
                {
                    BoxNetSyncFile file = new BoxNetSyncFile((string)sqlReader["Id"], (string)sqlReader["DirId"], (long)sqlReader["Lmt"], (string)sqlReader["Name"],
                            provider, string.Empty, (long)sqlReader["Length"], (bool)sqlReader["IsShared"], false, null, 0);
                    if (parentFolder == null || IsChildOf(file, boxNetParentFolder.Id))
                    {
                        fileList.Add(file);
                    }
                }
            }
        }

        /// <summary>
        /// Walks upward from the object's DirId, using GetSyncFolder for each step. It returns true
        /// on reaching rootId, and false on reaching the root or a missing folder. For example, a
        /// file in F2, with F2 in F1 and rootId F1, gives true: F2 is not F1, GetSyncFolder(F2)
        /// gives DirId F1, which matches. A rootId equal to DefaultFolderId always gives false.
        /// </summary>
        public bool IsChildOf(object obj, string rootId)
        {
            if (obj == null)
            {
                return false;
            }
            if (rootId == StorageProvider.DefaultFolderId)
            {
                return false;
            }
            if (obj is BoxNetSyncFile)
            {
                var file = obj as BoxNetSyncFile;
                if (file.DirId == StorageProvider.DefaultFolderId)
                {
                    return false;
                }
                if (file.DirId == rootId)
                {
                    return true;
                }
                return IsChildOf(GetSyncFolder(file.DirId), rootId);
            }
            else
            {
                var folder = obj as BoxNetSyncFolder;
                if (folder.DirId == StorageProvider.DefaultFolderId)
                {
                    return false;
                }
                if (folder.DirId == rootId)
                {
                    return true;
                }
                return IsChildOf(GetSyncFolder(folder.DirId), rootId);
            }
            
        }

        /// <summary>
        /// Adds up Length over every file row, including rows marked deleted or changed; folders
        /// are not counted. For file lengths 100 and 250 the result is 350, and an empty table
        /// gives 0.
        /// </summary>
        public override long GetTotalStorageSize()
        {
            SqlCeCommand sqlCeMD = new SqlCeCommand();
            sqlCeMD.CommandText = "select * from MetadataEntry where IsDir = @IsDir";
            sqlCeMD.Parameters.Add("@IsDir", false);
            sqlCeMD.Connection = localMetadataConnection;

            SqlCeDataReader sqlReader = sqlCeMD.ExecuteReader();
            long size = 0;
            while (sqlReader.Read())
            {
                size = size + (long)sqlReader["Length"];
            }
            return size;
        }
    }
}
