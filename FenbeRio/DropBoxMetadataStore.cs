/*
 * Keeps a local SQL Server Compact table named filemetadata that mirrors a remote storage
 * provider's files and folders, keyed by each item's server-relative path, and turns its rows into
 * metadata entries and sync file and folder objects. Insert, update, flag, rename and move methods
 * write rows through the inherited localMetadataConnection. Query methods read the rows back to
 * browse one folder level, search, sum sizes and look items up by guid. Renames and moves rewrite
 * a row's key and path, carry the new path down to every descendant of a folder, and keep the
 * first pre-change path in OriRelativeName until RemoveOriRelativeName clears it. Deletion
 * detection compares a fresh listing with oldMetadataList, so LoadOldMetadataList, or TryGetRow
 * which loads it when empty, must run before GetDeletedEntry or TryGetMovedRow.
 */
using System;
using System.Data.SqlServerCe;
using System.Collections.Generic;
using System.IO;
using System.Data;
using AppLimit.CloudComputing.SharpBox;

namespace FenbeRio
{
    /// <summary>
    /// A metadata store whose rows are addressed by relativeNameOnServer. Every write shown here
    /// sets DropBoxID_PK to that same path, so the two columns hold one value per row.
    /// </summary>
    public class DropBoxMetadataStore:BaseProviderMetadataStore<DropBoxMetadataEntry>
    {
        /// <summary>
        /// Handed unchanged to every DropBoxSyncFile and DropBoxSyncFolder built from a row; the
        /// store itself never calls it.
        /// </summary>
        StorageProvider provider;
        /// <summary>
        /// metadataPath goes to the base constructor; the connection used by every query here is
        /// inherited, not created in this class.
        /// </summary>
        public DropBoxMetadataStore(string metadataPath, StorageProvider provider)
            : base(metadataPath)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Opens the inherited connection if it is closed, then creates the single table that every
        /// other method reads and writes.
        /// </summary>
        protected override void initializeTable()
        {
            try
            {
                // Only a Closed connection is opened, so calling this on an already open
                // connection does not fail at this step.
                if (localMetadataConnection.State == ConnectionState.Closed)
                    localMetadataConnection.Open();
            }
            catch (Exception e)
            {
                throw e;
            }
            SqlCeCommand insertCommand = new SqlCeCommand();
            // Column types set the casts used elsewhere: bigint columns are read as long and bit
            // columns as bool. The key column allows 512 characters while the path columns allow
            // 260.
            insertCommand.CommandText = "CREATE TABLE filemetadata (DropBoxID_PK nvarchar(512) PRIMARY KEY, relativeNameOnServer nvarchar(260), lastModified bigint, length bigint, isDir bit, isShared bit, isChanged bit, onServer bit, clientPath nvarchar(260), isDeleted bit, OriRelativeName nvarchar(260), isMoved bit, isRenamed bit, category nvarchar(260), guid nvarchar(260))";
            insertCommand.Connection = localMetadataConnection;
            try
            {
                insertCommand.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // Every failure of CREATE TABLE is reported with this message, whatever the
                // underlying cause was.
                throw new Exception("File metadata table already exists in this location");
            }
        }

        /// <summary>
        /// Replaces oldMetadataList with a snapshot of every row, including rows flagged deleted or
        /// changed.
        /// </summary>
        public override void LoadOldMetadataList()
        {
            oldMetadataList = new List<DropBoxMetadataEntry>();
            SqlCeCommand queryCommand = new SqlCeCommand();
            queryCommand.CommandText = "SELECT * FROM filemetadata";
            queryCommand.Connection = localMetadataConnection;
            SqlCeDataReader reader = queryCommand.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                // Columns cast with (long) or (bool) must not be NULL in the row, while clientPath
                // is read with 'as', so a NULL there becomes null.
                DropBoxMetadataEntry entry = new DropBoxMetadataEntry(reader["DropBoxID_PK"].ToString(), (string)reader["relativeNameOnServer"],
                    (long)reader["lastModified"], (long)reader["length"], (bool)reader["isDir"], (bool)reader["isShared"],
                    (bool)reader["isDeleted"], (bool)reader["onServer"], reader["clientPath"] as string, (bool)reader["isMoved"]);
                // The constructor has no parameter for the original name, so it is set afterwards;
                // a NULL column leaves it null.
                entry.OriRelativeName = reader["OriRelativeName"] as string;
                oldMetadataList.Add(entry);
            }
        }
        /// <summary>
        /// Returns cached rows whose path is missing from newMetadataList, for example a fresh
        /// server listing. Each old entry is looked up by a linear Find, so the cost grows with the
        /// product of both list sizes.
        /// </summary>
        public override List<DropBoxMetadataEntry> GetDeletedEntry(List<DropBoxMetadataEntry> newMetadataList)
        {
            List<DropBoxMetadataEntry> deleted = new List<DropBoxMetadataEntry>();
            foreach(DropBoxMetadataEntry entry in oldMetadataList)
            {
                DropBoxMetadataEntry newEntry = newMetadataList.Find((DropBoxMetadataEntry x)=>{ return x.RelativeName == entry.RelativeName;});
                // Only rows known to be on the server count. Rows with a pending move or rename,
                // that is with OriRelativeName set, are left out because their old path vanishing
                // is expected.
                if (newEntry == null && entry.OnServer && entry.OriRelativeName==null)
                    deleted.Add(entry);
            }
            return deleted;
        }

        /// <summary>
        /// Looks the path up in the cached snapshot rather than in the database, so rows written
        /// since the last load are not seen.
        /// </summary>
        public DropBoxMetadataEntry TryGetRow(string relativeName)
        {
            // A store with no rows leaves the list empty, so in that case every call queries the
            // table again.
            if (oldMetadataList == null || oldMetadataList.Count == 0)
                LoadOldMetadataList();

            return oldMetadataList.Find((DropBoxMetadataEntry x) => { return x.RelativeName == relativeName; });
        }

        /// <summary>
        /// The cached row that a pending move or rename took away from this name, or null.
        /// </summary>
        public DropBoxMetadataEntry TryGetMovedRow(string oriRelativeName)
        {
            // Returns the first match from the snapshot as last loaded and never reloads it. A
            // stale or unloaded list therefore does not reflect recent renames.
            return oldMetadataList.Find((DropBoxMetadataEntry x) => { return x.OriRelativeName == oriRelativeName; });
        }

        public void InsertDropBoxEntry(string relativeName, long lmt, long length, bool isDir, bool isShared,
             string category, bool isChanged, bool onServer, string clientPath)
        {
            SqlCeCommand insertCommand = new SqlCeCommand();

            // OriRelativeName, isRenamed and guid are not listed, so they start as NULL until a
            // rename, move or SetGuid writes them.
            insertCommand.CommandText = "INSERT INTO filemetadata (DropBoxID_PK, relativeNameOnServer, lastModified, length, isDir," +
                "isShared, category, isChanged, onServer, clientPath, isDeleted, isMoved) VALUES (@relativeName, @relativeName, @lmt, @length, @isDir, " +
                "@isShared, @category, @isChanged, @onServer, @clientPath, @isDeleted, @isMoved)";

            insertCommand.Parameters.Add("@relativeName", relativeName);
            insertCommand.Parameters.Add("@lmt", lmt);
            insertCommand.Parameters.Add("@length", length);
            insertCommand.Parameters.Add("@isDir", isDir);
            insertCommand.Parameters.Add("@isShared", isShared);
            insertCommand.Parameters.Add("@category", category);
            insertCommand.Parameters.Add("@isChanged", isChanged);
            insertCommand.Parameters.Add("@onServer", onServer);
            insertCommand.Parameters.Add("@clientPath", clientPath);
            // A new row never starts flagged deleted or moved, whatever the other arguments are.
            insertCommand.Parameters.Add("@isDeleted", false);
            insertCommand.Parameters.Add("@isMoved", false);

            insertCommand.Connection = localMetadataConnection;

            try
            {
                insertCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // Any failure, such as a duplicate path hitting the primary key, surfaces as a
                // plain Exception that carries only the original message.
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Refreshes size, timestamp and server presence for one path and leaves all change flags
        /// untouched. An unknown path updates zero rows without error.
        /// </summary>
        public void UpdateDropBoxEntry(string relativeName, long lmt, long length, bool onServer)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();

            updateCommand.CommandText = "UPDATE filemetadata SET lastModified=@lmt, length=@length, onServer=@onServer "
                +"WHERE relativeNameOnServer=@relativeName";
            updateCommand.Parameters.Add("@lmt", lmt);
            updateCommand.Parameters.Add("@length", length);
            updateCommand.Parameters.Add("@onServer", onServer);
            updateCommand.Parameters.Add("@relativeName", relativeName);

            updateCommand.Connection = localMetadataConnection;

            updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Soft delete: the row stays, but isDeleted hides it from the queries that filter on
        /// isDeleted, and isChanged makes GetChangedMetadataEntry report it until ResetFlags runs.
        /// </summary>
        public void MarkDeleteDropBoxEntry(string relativeName)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();

            updateCommand.CommandText = "UPDATE filemetadata SET isDeleted=@isDeleted, isChanged=@isChanged "
                + "WHERE relativeNameOnServer=@relativeName";
            updateCommand.Parameters.Add("@isDeleted", true);
            updateCommand.Parameters.Add("@isChanged", true);
            updateCommand.Parameters.Add("@relativeName", relativeName);

            updateCommand.Connection = localMetadataConnection;

            updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes only the row with exactly this path; rows beneath a folder path are left in
        /// place.
        /// </summary>
        public void DeleteDropBoxEntry(string relativeName)
        {
            SqlCeCommand deleteCommand = new SqlCeCommand("DELETE filemetadata WHERE relativeNameOnServer=@relativeName");
            deleteCommand.Parameters.Add("@relativeName", relativeName);
            deleteCommand.Connection = localMetadataConnection;

            deleteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Renames one row and, for a folder, every row under it. Only the renamed row itself gets
        /// isChanged and isRenamed; its descendants only get new paths and original names.
        /// </summary>
        public void RenameDropBoxEntry(string oldRelativeName, string newRelativeName)
        {
            string oriRelativePath = null;
            bool isDir = false;
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT OriRelativeName,isDir FROM filemetadata WHERE relativeNameOnServer=@relativeName";
            selectCommand.Parameters.Add("@relativeName", oldRelativeName);
            selectCommand.Connection = localMetadataConnection;
            SqlCeDataReader reader = selectCommand.ExecuteReader(CommandBehavior.SingleResult);
            // If no row has the old path, oriRelativePath stays null and isDir false, so the
            // update below matches nothing and no children are touched.
            if (reader.Read())
            {
                oriRelativePath = reader["OriRelativeName"] as string;
                isDir = (bool)reader["isDir"];            
            }
            
            SqlCeCommand updateCommand = new SqlCeCommand();            
            updateCommand.CommandText= "UPDATE filemetadata SET DropBoxID_PK=@newRelativeName, relativeNameOnServer=@newRelativeName, OriRelativeName=@oriRelativeName, isChanged=@isChanged, isRenamed=@isRenamed "
                +"WHERE relativeNameOnServer=@relativeName";
            updateCommand.Parameters.Add("@newRelativeName", newRelativeName);
            updateCommand.Parameters.Add("@relativeName", oldRelativeName);
            // Keeps the earliest name across repeated renames: renaming /a to /b stores /a, and
            // renaming /b to /c afterwards still stores /a because the row already holds it.
            updateCommand.Parameters.Add("@oriRelativeName", oriRelativePath!=null? oriRelativePath:oldRelativeName);            
            updateCommand.Parameters.Add("@isChanged", true);
            updateCommand.Parameters.Add("@isRenamed", true);

            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();

            // isDir comes from the row as it was before the update above, which is why it was read
            // first.
            if (isDir)
            {
                //get children of the folder renamed
                SqlCeCommand getChildrenCommand = new SqlCeCommand();
                getChildrenCommand.CommandText = "SELECT relativeNameOnServer,OriRelativeName FROM filemetadata WHERE relativeNameOnServer LIKE @relativeName +'%'";
                getChildrenCommand.Parameters.Add("@relativeName", oldRelativeName +"/");
                getChildrenCommand.Connection = localMetadataConnection;
                var reader2 = getChildrenCommand.ExecuteReader(CommandBehavior.Default);

                string newname = null;
                // Each child keeps its suffix after the old folder name. Renaming /a to /b turns
                // /a/sub/x.txt into /b plus /sub/x.txt, that is /b/sub/x.txt.
                while (reader2.Read())
                {
                    //get new name of child
                    newname = newRelativeName + ((string)reader2["relativeNameOnServer"]).Substring(oldRelativeName.Length, ((string)reader2["relativeNameOnServer"]).Length - oldRelativeName.Length);

                    //update new name
                    SqlCeCommand updateCommand2 = new SqlCeCommand();
                    updateCommand2.CommandText = "UPDATE filemetadata SET DropBoxID_PK=@newRelativeName, relativeNameOnServer=@newRelativeName, OriRelativeName=@oriRelativeName"
                        + " WHERE relativeNameOnServer=@oldRelativeName";
                    updateCommand2.Parameters.Add("@newRelativeName", newname);
                    updateCommand2.Parameters.Add("@oldRelativeName", (string)reader2["relativeNameOnServer"]);
                    // A child with no original name of its own records its pre-rename name.
                    updateCommand2.Parameters.Add("@oriRelativeName", reader2["OriRelativeName"] as string ?? (string)reader2["relativeNameOnServer"]);
                    updateCommand2.Connection = localMetadataConnection;
                    updateCommand2.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Works like RenameDropBoxEntry but sets isMoved instead of isRenamed on the moved row,
        /// and applies the same path rewrite to a folder's descendants.
        /// </summary>
        public void MoveDropBoxEntry(string oldRelativeName, string newRelativeName)
        {
            string oriRelativePath = null;
            bool isDir = false;
            SqlCeCommand selectCommand = new SqlCeCommand();
            selectCommand.CommandText = "SELECT OriRelativeName,isDir FROM filemetadata WHERE relativeNameOnServer=@relativeName";
            selectCommand.Parameters.Add("@relativeName", oldRelativeName);
            selectCommand.Connection = localMetadataConnection;
            SqlCeDataReader reader = selectCommand.ExecuteReader(CommandBehavior.SingleResult);
            if (reader.Read())
            {
                oriRelativePath = reader["OriRelativeName"] as string;
                isDir = (bool)reader["isDir"];
            }
            
            SqlCeCommand updateCommand = new SqlCeCommand();            

            updateCommand.CommandText = "UPDATE filemetadata SET DropBoxID_PK=@newRelativeName, relativeNameOnServer=@newRelativeName, OriRelativeName=@oriRelativeName, isChanged=@isChanged, isMoved=@isMoved"
                +" WHERE relativeNameOnServer=@oldRelativeName";
            updateCommand.Parameters.Add("@newRelativeName", newRelativeName);
            // Same first-name rule as a rename: a row moved twice still records its path before
            // the first move.
            updateCommand.Parameters.Add("@oriRelativeName", oriRelativePath != null ? oriRelativePath : oldRelativeName);
            updateCommand.Parameters.Add("@oldRelativeName", oldRelativeName);            
            updateCommand.Parameters.Add("@isChanged", true);
            updateCommand.Parameters.Add("@isMoved", true);

            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();

            //if it is a folder
            if (isDir)
            {
                //get children of the folder moved
                SqlCeCommand getChildrenCommand = new SqlCeCommand();
                getChildrenCommand.CommandText = "SELECT relativeNameOnServer,OriRelativeName FROM filemetadata WHERE relativeNameOnServer LIKE @relativeName +'%'";
                // As in a rename, the slash makes only rows below the folder match, not siblings
                // that share its name as a prefix.
                getChildrenCommand.Parameters.Add("@relativeName", oldRelativeName +"/");
                getChildrenCommand.Connection = localMetadataConnection;
                var reader2 = getChildrenCommand.ExecuteReader();

                string newname = null;
                while (reader2.Read())
                {
                    //get new name of child
                    oriRelativePath = reader2["OriRelativeName"] as string;
                    // Example: moving /docs to /archive/docs turns /docs/a.txt into /archive/docs
                    // followed by /a.txt.
                    newname = newRelativeName + ((string)reader2["relativeNameOnServer"]).Substring(oldRelativeName.Length, ((string)reader2["relativeNameOnServer"]).Length - oldRelativeName.Length);

                    string oldChildName = (string)reader2["relativeNameOnServer"];
                    
                    //update new name
                    SqlCeCommand updateCommand2 = new SqlCeCommand();
                    updateCommand2.CommandText = "UPDATE filemetadata SET DropBoxID_PK=@newRelativeName, relativeNameOnServer=@newRelativeName, OriRelativeName=@oriRelativeName"
                        + " WHERE relativeNameOnServer=@oldRelativeName";
                    updateCommand2.Parameters.Add("@newRelativeName", newname);
                    // A child that already carries an original name keeps it; otherwise its path
                    // before this move is recorded.
                    updateCommand2.Parameters.Add("@oriRelativeName", oriRelativePath != null ? oriRelativePath : oldChildName);
                    updateCommand2.Parameters.Add("@oldRelativeName", oldChildName);
                    updateCommand2.Connection = localMetadataConnection;
                    updateCommand2.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sets OriRelativeName to NULL once a move or rename is finished. The row then counts
        /// again in GetDeletedEntry and is no longer found by TryGetMovedRow.
        /// </summary>
        public void RemoveOriRelativeName(string relativeName, bool isDir)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE filemetadata SET OriRelativeName=@oriRelativeName WHERE relativeNameOnServer=@relativeName";
            updateCommand.Parameters.Add("@oriRelativeName", System.DBNull.Value);            
            updateCommand.Parameters.Add("@relativeName", relativeName);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();

            // For a folder, all descendants at any depth are cleared as well, using the same
            // path-plus-slash prefix as the move and rename methods.
            if (isDir)
            {
                //get children of the folder renamed
                SqlCeCommand updateCommand2 = new SqlCeCommand();
                updateCommand2.CommandText = "UPDATE filemetadata SET OriRelativeName=@oriRelativeName WHERE relativeNameOnServer LIKE @relativeName +'%'";
                updateCommand2.Parameters.Add("@relativeName", relativeName +"/");
                updateCommand2.Parameters.Add("@oriRelativeName", System.DBNull.Value);
                updateCommand2.Connection = localMetadataConnection;
                updateCommand2.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Clears isChanged, isDeleted and isMoved for one path so GetChangedMetadataEntry stops
        /// reporting it. isRenamed and OriRelativeName are left as they are.
        /// </summary>
        public override void ResetFlags(string relativeName)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE filemetadata SET isChanged=@isChanged, isDeleted=@isDeleted, isMoved=@isMoved"
                +" WHERE relativeNameOnServer=@relativeName";
            updateCommand.Parameters.Add("@isChanged", false);
            updateCommand.Parameters.Add("@isDeleted", false);
            updateCommand.Parameters.Add("@isMoved", false);
            updateCommand.Parameters.Add("@relativeName", relativeName);
            updateCommand.Connection = localMetadataConnection;

            updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Maps a file to a category id. When the caller passes an empty extension, this fills it
        /// in from the path and hands it back through ref.
        /// </summary>
        private void GetCategory(string relativeName, ref string fileExtension, out int category)
        {
            // Example: for /docs/report.pdf, GetExtension gives .pdf and removing the first
            // character gives pdf. A path without an extension yields null instead.
            if (fileExtension == string.Empty)
            {
                if (Path.HasExtension(relativeName))
                    fileExtension = Path.GetExtension(relativeName).Remove(0, 1);
                else
                    fileExtension = null;
            }
                
            // The dot is added back before classification, so a null extension is passed as a lone
            // dot.
            Category categoryObj = JoukuuUtility.GetCategory("." + fileExtension);
            switch (categoryObj)
            {
                case Category.Document:
                    category = CategoryObjects.Document.Id;
                    break;

                case Category.Image:
                    category = CategoryObjects.Image.Id;
                    break;

                case Category.Music:
                    category = CategoryObjects.Music.Id;
                    break;

                case Category.Video:
                    category = CategoryObjects.Video.Id;
                    break;

                default:
                    category = CategoryObjects.Other.Id;                    
                    break;
            }
        }

        
        /// <summary>
        /// Lists only the direct children of a folder, or of the root when folder is null. Deleted
        /// rows are excluded, and files, but not folders, can be filtered by category.
        /// </summary>
        public override void QueryFilesAndFolders(SyncFolder folder,CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders)
        {
            files = new List<SyncFile>();
            folders = new List<SyncFolder>();

            string path; 
            if (folder == null)
                path = "/";
            else
                path = folder.FolderPath ;

            // The depth is the number of slashes in the folder path, so a direct child has exactly
            // one more slash.
            int pathDepth = JoukuuUtility.CountChar(path, '/');

            SqlCeCommand queryCommand = new SqlCeCommand();
            if (path != null)
            {
                // The root already ends in a slash, so it is used as is; other folders get a slash
                // appended so siblings sharing the name as a prefix are not matched.
                if (path == "/")
                {
                    queryCommand.CommandText = "SELECT * FROM filemetadata WHERE relativeNameOnServer LIKE @relativeName + '%' AND isDeleted = @isDeleted";
                    queryCommand.Parameters.Add("@relativeName", path);
                }
                else
                {
                    queryCommand.CommandText = "SELECT * FROM filemetadata WHERE relativeNameOnServer LIKE @relativeName + '%' AND isDeleted = @isDeleted";
                    queryCommand.Parameters.Add("@relativeName", path + "/");
                }
            }
            else
            {
                queryCommand.CommandText = "SELECT * FROM filemetadata WHERE relativeNameOnServer LIKE '_%'";
            }

            queryCommand.Parameters.Add("@isDeleted", false);

            queryCommand.Connection = localMetadataConnection;
            SqlCeDataReader reader = queryCommand.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                // The LIKE prefix returns all descendants, so depth picks direct children. For
                // /docs (one slash), /docs/a.txt (two) is kept and /docs/sub/b.txt (three) is
                // skipped; at the root, /a.txt (one) is kept.
                if (path == "/" && JoukuuUtility.CountChar((string)reader["relativeNameOnServer"], '/') != 1)//send directly child only
                    continue;
                else if (path != "/" && (path == (string)reader["relativeNameOnServer"] || JoukuuUtility.CountChar((string)reader["relativeNameOnServer"], '/') != pathDepth + 1))//send directly child only
                    continue;

                // Folders are added regardless of the category argument.
                if ((bool)reader["isDir"])
                {
                    folders.Add(new DropBoxSyncFolder((string)reader["relativeNameOnServer"], provider, false,
                        (long)reader["lastModified"], (bool)reader["isShared"]));
                }
                else
                {
                    string fileExtension = string.Empty;
                    int fileCategory;
                    GetCategory((string)reader["relativeNameOnServer"], ref fileExtension, out fileCategory);
                    // A null category accepts every file; otherwise only files whose computed id
                    // equals category.Id are added.
                    if (category ==null || fileCategory == category.Id)
                    {
                        // lastModified is treated as DateTime ticks, and the extension filled in
                        // by GetCategory is passed on.
                        files.Add(new DropBoxSyncFile(0, 
                            new DateTime((long)reader["lastModified"]), (string)reader["relativeNameOnServer"],
                            provider, fileExtension, (long)reader["length"], (bool)reader["isShared"], (bool)reader["isChanged"],
                            reader["guid"] as string,
                            fileCategory));
                    }                    
                }
            }
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first matching row, or null when no row
        /// has this path.
        /// </summary>
        public override string GetFileSyncGuid(string relativeName)
        {
            SqlCeCommand queryCommand = new SqlCeCommand();
            queryCommand.CommandText = "SELECT guid FROM filemetadata WHERE relativeNameOnServer = @relativeName";
            queryCommand.Parameters.Add("@relativeName", relativeName);                
            queryCommand.Connection = localMetadataConnection;
            // A row whose guid is NULL yields DBNull rather than null, so it does not take the
            // null branch.
            object result = queryCommand.ExecuteScalar();
            if (result == null)
                return null;
            else
                return result.ToString();
        }        

        /// <summary>
        /// The argument is matched against relativeNameOnServer, which the writes shown here keep
        /// equal to the key column.
        /// </summary>
        public override void RemoveGuid(string primaryKey)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE filemetadata SET guid=@guid WHERE relativeNameOnServer=@relativeName";
            // Sets the guid to DBNull, so lookups by the old guid no longer find this row.
            updateCommand.Parameters.Add("@guid", System.DBNull.Value);
            updateCommand.Parameters.Add("@relativeName", primaryKey);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the first row with this guid, or null when none matches. OriRelativeName is not
        /// filled in on the returned entry, unlike in LoadOldMetadataList.
        /// </summary>
        public override DropBoxMetadataEntry TryGetRowWithGuid(string guid)
        {
            SqlCeCommand queryCommand = new SqlCeCommand();
            queryCommand.CommandText = "SELECT TOP 1 * FROM filemetadata WHERE guid = @guid";
            queryCommand.Parameters.Add("@guid", guid);
            queryCommand.Connection = localMetadataConnection;
            
            SqlCeDataReader reader = queryCommand.ExecuteReader();

            if (reader != null)
            {
                DropBoxMetadataEntry entry = null;
                while (reader.Read())
                {
                    entry = new DropBoxMetadataEntry(reader["DropBoxID_PK"].ToString(), (string)reader["relativeNameOnServer"],
                        (long)reader["lastModified"], (long)reader["length"], (bool)reader["isDir"], (bool)reader["isShared"],
                        (bool)reader["isDeleted"], (bool)reader["onServer"], reader["clientPath"] as string, (bool)reader["isMoved"]);
                }
                // TOP 1 allows at most one iteration, so entry is either that row or still null.
                return entry;
            }
            return null;
        }

        /// <summary>
        /// Builds a sync file for every row that is neither a folder nor flagged deleted, at any
        /// depth.
        /// </summary>
        public override List<SyncFile> GetAllSyncFiles()
        {
            List<SyncFile> returnList = new List<SyncFile>();
            SqlCeCommand queryCommand = new SqlCeCommand();
            queryCommand.CommandText = "SELECT * FROM filemetadata WHERE isDir = @isDir AND isDeleted = @isDeleted";
            queryCommand.Parameters.Add("@isDir", false);
            queryCommand.Parameters.Add("@isDeleted", false);

            queryCommand.Connection = localMetadataConnection;
            SqlCeDataReader reader = queryCommand.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                try
                {
                    // Unlike QueryFilesAndFolders, no extension or category is computed here;
                    // empty and 0 are passed.
                    DropBoxSyncFile syncFile = new DropBoxSyncFile(0,
                            new DateTime((long)reader["lastModified"]), (string)reader["relativeNameOnServer"],
                            provider, string.Empty, (long)reader["length"], (bool)reader["isShared"],
                            (bool)reader["isChanged"], reader["guid"] as string, 0);
                    // A row that fails to convert, such as one with a NULL in a cast column, is
                    // skipped silently and the rest are still returned.
                    returnList.Add(syncFile);
                }
                catch (Exception)
                {

                }
            }

            return returnList;
        }

        /// <summary>
        /// Folder-only counterpart of the listing in QueryFilesAndFolders: it returns the direct
        /// child folders of relativeName, using the same prefix query and slash-count filter.
        /// </summary>
        public override List<SyncFolder> GetLayerSyncFolders(string relativeName)
        {
            int relativeNameDepth = JoukuuUtility.CountChar(relativeName, '/');
            List<SyncFolder> returnList = new List<SyncFolder>();

            SqlCeCommand queryCommand = new SqlCeCommand();
            if (relativeName != null)
            {
                if (relativeName == "/")//not likely to happen
                {                    
                    queryCommand.CommandText = "SELECT * FROM filemetadata WHERE relativeNameOnServer LIKE @relativeName + '%' AND isDeleted = @isDeleted AND isDir = @isDir";
                    queryCommand.Parameters.Add("@relativeName", relativeName);
                }
                else
                {                    
                    queryCommand.CommandText = "SELECT * FROM filemetadata WHERE relativeNameOnServer LIKE @relativeName + '%' AND isDeleted = @isDeleted AND isDir = @isDir";
                    queryCommand.Parameters.Add("@relativeName", relativeName + "/" );
                }
            }
            else
            {
                queryCommand.CommandText = "SELECT * FROM filemetadata WHERE relativeNameOnServer LIKE '_%'";
            }

            queryCommand.Parameters.Add("@isDeleted", false);
            queryCommand.Parameters.Add("@isDir", true);

            queryCommand.Connection = localMetadataConnection;

            // Any failure while reading returns the folders collected so far, possibly an empty
            // list, instead of throwing.
            try
            {
                SqlCeDataReader reader = queryCommand.ExecuteReader(CommandBehavior.Default);

                while (reader.Read())
                {
                    if (relativeName == "/")
                    {
                        if (JoukuuUtility.CountChar((string)reader["relativeNameOnServer"], '/') != 1)//send directly child only
                            continue;
                    }
                    else if (relativeName == (string)reader["relativeNameOnServer"] || JoukuuUtility.CountChar((string)reader["relativeNameOnServer"], '/') != relativeNameDepth + 1)//send directly child only
                        continue;

                    DropBoxSyncFolder folder = new DropBoxSyncFolder((string)reader["relativeNameOnServer"], provider, false,
                        (long)reader["lastModified"], (bool)reader["isShared"]);
                    returnList.Add(folder);
                }

                return returnList;
            }
            catch (Exception)
            {
                return returnList;
            }
        }

        /// <summary>
        /// Returns every folder row at any depth. Unlike the other listings, it does not filter on
        /// isDeleted.
        /// </summary>
        public override List<SyncFolder> GetAllSyncFolders()
        {
            List<SyncFolder> returnList = new List<SyncFolder>();

            SqlCeCommand queryCommand = new SqlCeCommand();            
            queryCommand.CommandText = "SELECT * FROM filemetadata WHERE isDir = @isDir";
            queryCommand.Parameters.Add("@isDir", true);

            queryCommand.Connection = localMetadataConnection;

            try
            {
                SqlCeDataReader reader = queryCommand.ExecuteReader(CommandBehavior.Default);

                while (reader.Read())
                {
                    DropBoxSyncFolder folder = new DropBoxSyncFolder((string)reader["relativeNameOnServer"], provider, false,
                        (long)reader["lastModified"], (bool)reader["isShared"]);
                    returnList.Add(folder);
                }

                return returnList;
            }
            catch (Exception)
            {
                return returnList;
            }
        }

        /// <summary>
        /// Writes the guid on the row with this path; a path with no row updates nothing. Nothing
        /// keeps guids unique, and guid lookups take the first row returned.
        /// </summary>
        public override void SetGuid(string guidFolder, string relativeName)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE filemetadata SET guid=@guid WHERE relativeNameOnServer=@relativeName";
            // Records the guid of the row with this name. Later guid lookups find it under the new
            // value.
            updateCommand.Parameters.Add("@relativeName", relativeName);
            updateCommand.Parameters.Add("@guid", guidFolder);
            updateCommand.Connection = localMetadataConnection;            
            updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Reports every row with isChanged set, as written by renames, moves,
        /// MarkDeleteDropBoxEntry or an insert with isChanged true, and sets OriRelativeName so
        /// callers can tell where the row came from.
        /// </summary>
        public override List<DropBoxMetadataEntry> GetChangedMetadataEntry()
        {
            SqlCeCommand queryCommand = new SqlCeCommand();
            queryCommand.CommandText = "SELECT * FROM filemetadata WHERE isChanged = @isChanged";
            queryCommand.Parameters.Add("@isChanged", true);
            queryCommand.Connection = localMetadataConnection;
            SqlCeDataReader reader = queryCommand.ExecuteReader();

            List<DropBoxMetadataEntry> changedList = new List<DropBoxMetadataEntry>();
            while (reader.Read())
            {
                DropBoxMetadataEntry entry = new DropBoxMetadataEntry(reader["DropBoxID_PK"].ToString(), (string)reader["relativeNameOnServer"],
                    (long)reader["lastModified"], (long)reader["length"], (bool)reader["isDir"], (bool)reader["isShared"],
                    (bool)reader["isDeleted"], (bool)reader["onServer"], reader["clientPath"] as string, (bool)reader["isMoved"]);
                entry.OriRelativeName = reader["OriRelativeName"] as string;
                changedList.Add(entry);
            }
            return changedList;
        }        

        /// <summary>
        /// Returns the path of the first row with this guid, or null when none has it.
        /// </summary>
        internal string GetRelativeNameByGuid(string guid)
        {
            SqlCeCommand queryCommand = new SqlCeCommand();
            queryCommand.CommandText = "SELECT relativeNameOnServer FROM filemetadata WHERE guid = @guid";
            queryCommand.Parameters.Add("@guid", guid);
            queryCommand.Connection = localMetadataConnection;
            object result = queryCommand.ExecuteScalar();
            if (result == null)
                return null;
            else
                return result.ToString();
        }

        /// <summary>
        /// Returns the key of the row at destPath joined with name, or null if there is none. For
        /// example, /docs and a.txt combine on Windows to /docs\a.txt, and the Replace turns that
        /// into /docs/a.txt to match the stored form.
        /// </summary>
        public string FileOrFolderExist(string name, string destPath)
        {
            SqlCeCommand queryCommand = new SqlCeCommand();
            queryCommand.CommandText = "SELECT DropBoxID_PK FROM filemetadata WHERE relativeNameOnServer = @relativeName";
            queryCommand.Parameters.Add("@relativeName", Path.Combine(destPath, name).Replace('\\','/'));
            queryCommand.Connection = localMetadataConnection;
            object result = queryCommand.ExecuteScalar();
            if (result == null)
                return null;
            else
                return result.ToString();
        }

        /// <summary>
        /// Returns the folder row with exactly this path, or null. A non-folder row at that path is
        /// not returned.
        /// </summary>
        public SyncFolder GetSyncFolder(string relativeName)
        {
            SqlCeCommand queryCommand = new SqlCeCommand();
            queryCommand.CommandText = "SELECT * FROM filemetadata WHERE isDir = @isDir AND relativeNameOnServer = @relativeName";
            queryCommand.Parameters.Add("@isDir", true);
            queryCommand.Parameters.Add("@relativeName", relativeName);          
            queryCommand.Connection = localMetadataConnection;            

            SqlCeDataReader reader = queryCommand.ExecuteReader(CommandBehavior.Default);
            while (reader.Read())
            {
                DropBoxSyncFolder folder;
                // If building the object throws, the error is ignored and the loop moves on,
                // ending in null when no row converts.
                try
                {
                    folder = new DropBoxSyncFolder((string)reader["relativeNameOnServer"], provider, false,
                        (long)reader["lastModified"], (bool)reader["isShared"]);
                    return folder;
                }
                catch (Exception)
                {

                }
            }
            return null;
        }

        /// <summary>
        /// Sets only the server-presence flag, which GetDeletedEntry checks, for one path.
        /// </summary>
        public void SetOnServer(string relativeName, bool value)
        {
            SqlCeCommand updateCommand = new SqlCeCommand();
            updateCommand.CommandText = "UPDATE filemetadata SET onServer = @onServer WHERE relativeNameOnServer = @relativeName";
            updateCommand.Parameters.Add("@onServer", value);
            updateCommand.Parameters.Add("@relativeName", relativeName);
            updateCommand.Connection = localMetadataConnection;
            updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Collects all descendants at every depth below parentRelativeName, split into files and
        /// folders. Rows flagged deleted are included. Any failure ends the scan and keeps what was
        /// gathered.
        /// </summary>
        public void GetChildrenOf(string parentRelativeName, out List<SyncFile> fileList, out List<SyncFolder> folderList)
        {
            fileList = new List<SyncFile>();
            folderList = new List<SyncFolder>();

            SqlCeCommand queryCommand = new SqlCeCommand();
            queryCommand.CommandText = "SELECT * FROM filemetadata WHERE relativeNameOnServer LIKE @relativeName + '%'";
            queryCommand.Parameters.Add("@relativeName", parentRelativeName + "/");
            queryCommand.Connection = localMetadataConnection;
            
            try
            {
                SqlCeDataReader reader = queryCommand.ExecuteReader();
                while (reader.Read())
                {
                    if (!(bool)reader["isDir"])
                    {
                        DropBoxSyncFile childFile = new DropBoxSyncFile(0, new DateTime((long)reader["lastModified"]),
                            (string)reader["relativeNameOnServer"], provider, string.Empty, (long)reader["length"], (bool)reader["isShared"], (bool)reader["isChanged"],
                            reader["guid"] as string, 0);
                        fileList.Add(childFile);
                    }
                    else
                    {
                        DropBoxSyncFolder childFolder = new DropBoxSyncFolder((string)reader["relativeNameOnServer"], provider, false,
                        (long)reader["lastModified"], (bool)reader["isShared"]);
                        folderList.Add(childFolder);
                    }
                }
            }
            catch (Exception)
            {

            }            
        }

        /// <summary>
        /// Case-insensitive substring search on names beneath a folder. A null or empty search
        /// string returns two empty lists without querying.
        /// </summary>
        public override void SearchFileAndFolderEntry(string searchString, SyncFolder parentFolder, out List<SyncFile> fileList, out List<SyncFolder> folderList)
        {
            DropBoxSyncFolder parent = parentFolder as DropBoxSyncFolder;
            fileList = new List<SyncFile>();
            folderList = new List<SyncFolder>();

            if(string.IsNullOrEmpty(searchString))
            {
                return;
            }

            // A missing parent, or one that is not a DropBoxSyncFolder, searches from the empty
            // name, whose prefix is a single slash, so the whole store is scanned.
            if (parent == null)
            {
                GetChildrenOf("", out fileList, out folderList);
            }
            else
            {
                GetChildrenOf(parent.FolderPath, out fileList, out folderList);
            }

            // Removing an item shifts the next one into index i, so i is stepped back to test it
            // too. For example, with [a, b] where a fails, b moves to 0 and is checked next.
            for (int i = 0; i < fileList.Count; i++)
            {
                if (fileList[i].FileName.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    fileList.Remove(fileList[i]);
                    i--;
                }

            }

            for (int i = 0; i < folderList.Count; i++)
            {
                if (folderList[i].FolderName.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    folderList.Remove(folderList[i]);
                    i--;
                }
            }
        }

        /// <summary>
        /// Sums the length column of every non-folder row, including rows flagged deleted. An empty
        /// table gives 0.
        /// </summary>
        public override long GetTotalStorageSize()
        {
            SqlCeCommand queryCommand = new SqlCeCommand();
            queryCommand.CommandText = "SELECT length FROM filemetadata WHERE isDir = @isDir";
            queryCommand.Parameters.Add("@isDir", false);          
            queryCommand.Connection = localMetadataConnection;

            SqlCeDataReader reader = queryCommand.ExecuteReader();
            long returnValue = 0;
            while (reader.Read())
            {
                returnValue += (long)reader["length"];
            }

            return returnValue;
        }               
    }
}
