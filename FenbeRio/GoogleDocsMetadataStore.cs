/*
 * Keeps a local SQL Server Compact table, BackupTable, that mirrors Google Docs file and folder
 * metadata, and turns its rows into metadata entries and sync file and folder objects for the sync
 * layer. Each row is one item keyed by ResourceID; ParentID links it to its folder, and the flags
 * IsChanged, IsDeleted and IsMoved mark local edits that still have to be pushed. ResetFlags
 * clears them again. A row marked as deleted stays in the table, and the browsing queries hide it
 * through IsDeleted. A GUID column ties rows to a separate sync identity. All commands share the
 * inherited localMetadataConnection, which initializeTable opens before it creates the table.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;

namespace FenbeRio
{
	public sealed class GoogleDocsMetadataStore : BaseProviderMetadataStore<GoogleDocsMetadataEntry>
	{
        /// <summary>
        /// Provider handed to every GoogleDocsSyncFile and GoogleDocsSyncFolder built from a row,
        /// so the objects returned by the queries can reach the provider.
        /// </summary>
        private StorageProvider storageProvider;
		#region Constructor
		public GoogleDocsMetadataStore(string storeName, StorageProvider provider)
			: base(storeName) { this.storageProvider = provider; }
		#endregion
		#region Initialize Table
		/// <summary>
		/// Opens the shared connection only if it is closed, then creates BackupTable. If the
		/// CREATE fails, for instance because the table already exists, the error is rethrown with
		/// an "InitializeTable::BackupTable:" prefix on its message.
		/// </summary>
		protected override void initializeTable()
		{
			try
			{
				if (localMetadataConnection.State == ConnectionState.Closed)
				{
					localMetadataConnection.Open();
				}
			}
			catch(Exception exc) { throw exc; }
			// INSERT in InsertGoogleDocEntry uses VALUES without a column list, so it depends on
			// this exact column order. A change here has to be matched there.
			String commandText = @"CREATE TABLE BackupTable(ResourceID nvarchar(100) PRIMARY KEY,ParentID nvarchar(100),LMT bigint not null,FileName nvarchar(100),IsFolder bit not null,Type nvarchar(100),Length bigint,IsShared bit not null,IsChanged bit not null,OnServer bit not null,ClientPath nchar(120),IsDeleted bit not null,IsMoved bit not null,GUID nvarchar(500))";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = commandText;
			command.Connection = localMetadataConnection;
			try
			{
				command.ExecuteNonQuery();
			}
			catch(Exception exc)
			{
				throw (new Exception("InitializeTable::BackupTable:" + exc.Message));
			}
		}

		/// <summary>
		/// Takes a snapshot of every row into oldMetadataList, which GetDeletedEntry compares
		/// against. Call it before that method.
		/// </summary>
		public override void LoadOldMetadataList()
		{
			oldMetadataList = new List<GoogleDocsMetadataEntry>();
			string queryText = "SELECT * FROM BackupTable";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Connection = localMetadataConnection;
			SqlCeDataReader reader = command.ExecuteReader(CommandBehavior.Default);
			while (reader.Read())
			{
				// ClientPath is read with "as", so a NULL there gives null. The other columns are
				// cast directly, and a NULL in any of them throws InvalidCastException.
				oldMetadataList.Add(new GoogleDocsMetadataEntry((String)reader["ResourceID"],
				(String)reader["ParentID"],
				(long)reader["LMT"],
				(String)reader["FileName"],
				(long)reader["Length"],
				(Boolean)reader["IsFolder"],
				(Boolean)reader["IsShared"],
				(Boolean)reader["IsDeleted"],
				(Boolean)reader["OnServer"],
				reader["ClientPath"] as String, 
				(Boolean)reader["IsMoved"]));
			}
		}
		/// <summary>
		/// Returns snapshot entries whose ResourceId is absent from the new list but which are
		/// flagged OnServer. For example, old {A onServer, B not onServer} against new {} yields
		/// only A. Items never on the server are not reported. The cost is one linear Find per old
		/// entry.
		/// </summary>
		public override List<GoogleDocsMetadataEntry> GetDeletedEntry(List<GoogleDocsMetadataEntry> newMetadataTable)
		{
			List<GoogleDocsMetadataEntry> deletedEntryList = new List<GoogleDocsMetadataEntry>();
			foreach (GoogleDocsMetadataEntry entry in oldMetadataList)
			{
				GoogleDocsMetadataEntry existed = newMetadataTable.Find(e => e.ResourceId  == entry.ResourceId);
				if (existed == null && entry.OnServer)
				{
					deletedEntryList.Add(entry);
				}
			}
			return deletedEntryList;
		}
		#endregion
		#region Query Data
		/// <summary>
		/// Looks up one row by primary key. It returns null if the query throws or no row matches.
		/// </summary>
		public GoogleDocsMetadataEntry TryGetRow(string resourceId)
		{
			string queryText = @"SELECT * FROM BackupTable WHERE ResourceID = @ResourceID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Parameters.Add("@ResourceID", resourceId);
			command.Connection = localMetadataConnection;
			SqlCeDataReader reader = null;
			try
			{
				reader = command.ExecuteReader();
			}
			catch (Exception)
			{
				return null;
			}
			if (reader != null)
			{
				GoogleDocsMetadataEntry newEntry = null;
				// ResourceID is the primary key, so the loop runs at most once. With no row,
				// newEntry stays null.
				while (reader.Read())
				{
					newEntry = new GoogleDocsMetadataEntry((String)reader["ResourceID"],
					(String)reader["ParentID"],
					(long)reader["LMT"],
					(String)reader["FileName"],
					(long)reader["Length"],
					(Boolean)reader["IsFolder"],
					(Boolean)reader["IsShared"],
					(Boolean)reader["IsDeleted"],
					(Boolean)reader["OnServer"],
					reader["ClientPath"] as String, 
					(Boolean)reader["IsMoved"]);
				}
				return newEntry;
			}
			return null;
		}
		/// <summary>
		/// GUID is not unique, so when several rows share it, the last one read wins. This overload
		/// of the entry constructor carries GUID and IsShared instead of the flag columns. A row
		/// matched by equality never has a NULL GUID, so the direct cast holds.
		/// </summary>
		public override GoogleDocsMetadataEntry TryGetRowWithGuid(string guid)
		{
			string queryText = @"SELECT * FROM BackupTable WHERE GUID = @GUID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Parameters.Add("@GUID", guid);
			command.Connection = localMetadataConnection;
			SqlCeDataReader reader = null;
			try
			{
				reader = command.ExecuteReader();
			}
			catch(Exception)
			{
				return null;
			}
			if (reader != null)
			{
				GoogleDocsMetadataEntry newEntry = null;
				while (reader.Read())
				{
					newEntry = new GoogleDocsMetadataEntry((String)reader["ResourceID"],
					(String)reader["ParentID"],
					(long)reader["LMT"],
					(String)reader["FileName"],
					(long)reader["Length"],
					(String)reader["GUID"],
					(Boolean)reader["IsShared"]);
				}
				return newEntry;
			}
			return null;
		}
		#endregion
		#region Operation
		/// <summary>
		/// Adds a row with IsDeleted and IsMoved false and GUID NULL. A duplicate ResourceID
		/// violates the primary key, and the exception propagates to the caller.
		/// </summary>
		public void InsertGoogleDocEntry(string resourceId, string parentId, long lmt,
			string fileName, bool isFolder, string type, long length, bool isShared, bool isChanged, bool onServer, string clientPath)
		{
			String commandText = @"INSERT INTO BackupTable VALUES
			(@ResourceID,@ParentID,@LMT,@FileName,@IsFolder,@Type,@Length,@IsShared,@IsChanged,@OnServer,@ClientPath,@IsDeleted,@IsMoved,NULL)";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = commandText;
			command.Parameters.Add("@ResourceID", resourceId);
			command.Parameters.Add("@ParentID", parentId);
			command.Parameters.Add("@LMT", lmt);
			command.Parameters.Add("@FileName", fileName);
			command.Parameters.Add("@IsFolder", isFolder);
			command.Parameters.Add("@Type", type);
			command.Parameters.Add("@Length", length);
			command.Parameters.Add("@IsShared", isShared);
			command.Parameters.Add("@IsChanged", isChanged);
			command.Parameters.Add("@OnServer", onServer);
			command.Parameters.Add("@ClientPath", clientPath);
			command.Parameters.Add("@IsDeleted", false);
			command.Parameters.Add("@IsMoved", false);
			command.Connection = localMetadataConnection;

			try
			{
				command.ExecuteNonQuery();
			}
			catch (Exception exc)
			{
				throw exc;
			}
		}
		/// <summary>
		/// Updates only the modified-time column, and leaves IsChanged alone.
		/// </summary>
		public void UpdateGoogleDocLmt(string resourceId, long lmt)
		{
			String commandText = @"UPDATE BackupTable SET LMT = @LMT WHERE ResourceID = @ResourceID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = commandText;
			command.Parameters.Add("@LMT", lmt);
			command.Parameters.Add("@ResourceID", resourceId);
			command.Connection = localMetadataConnection;
			command.ExecuteNonQuery();
		}
		/// <summary>
		/// Overwrites parent, name, time, shared and changed state in one statement. Type, Length
		/// and the delete and move flags are kept.
		/// </summary>
		public void UpdateGoogleDocEntry(string resourceId, string parentId, long lmt,
			string fileName, bool isShared, bool isChanged)
		{
			String commandText = @"UPDATE BackupTable SET LMT = @LMT, ParentID = @ParentID, FileName = @FileName, IsShared = @IsShared,
			IsChanged = @IsChanged WHERE ResourceID = @ResourceID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = commandText;
			command.Parameters.Add("@LMT", lmt);
			command.Parameters.Add("@ParentID", parentId);
			command.Parameters.Add("@ResourceID", resourceId);
			command.Parameters.Add("@FileName", fileName);
			command.Parameters.Add("@IsShared", isShared);
			command.Parameters.Add("@IsChanged", isChanged);
			command.Connection = localMetadataConnection;
			command.ExecuteNonQuery();
		}
		/// <summary>
		/// Physically removes only this row. Rows whose ParentID points at it are left unchanged.
		/// </summary>
		public void DeleteGoogleDocEntry(string resourceId)
		{
			String commandText = @"DELETE FROM BackupTable WHERE ResourceID = @ResourceID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = commandText;
			command.Parameters.Add("@ResourceID", resourceId);
			command.Connection = localMetadataConnection;
			command.ExecuteNonQuery();
		}
		/// <summary>
		/// Soft delete: the row remains so the pending deletion can be found through
		/// GetChangedMetadataEntry. The IsDeleted filters in QueryFilesAndFolders, GetAllSyncFiles
		/// and GetLayerSyncFolders hide it from browsing.
		/// </summary>
		public void MarkDeleteGoogleDocEntry(string resourceId)
		{
			String commandText = @"UPDATE BackupTable SET IsChanged = @IsChanged, IsDeleted = @IsDeleted WHERE ResourceID = @ResourceID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = commandText;
			command.Parameters.Add("@ResourceID", resourceId);
			command.Parameters.Add("@IsDeleted", true);
			command.Parameters.Add("@IsChanged", true);
			command.Connection = localMetadataConnection;
			command.ExecuteNonQuery();
		}
		public void MarkIsSharedGoogleDocEntry(string resourceId, bool isShared)
		{
			String commandText = @"UPDATE BackupTable SET IsShared = @IsShared WHERE ResourceID = @ResourceID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = commandText;
			command.Parameters.Add("@IsShared", isShared);
			command.Parameters.Add("@ResourceID", resourceId);
			command.Connection = localMetadataConnection;
			command.ExecuteNonQuery();
		}
		public void RenameGoogleDocEntry(string resourceId, string fileName, bool isChanged)
		{
			String commandText = @"UPDATE BackupTable SET FileName = @FileName, IsChanged = @IsChanged WHERE ResourceID = @ResourceID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = commandText;
			command.Parameters.Add("@ResourceID", resourceId);
			command.Parameters.Add("@FileName", fileName);
			command.Parameters.Add("@IsChanged", isChanged);
			command.Connection = localMetadataConnection;
			command.ExecuteNonQuery();
		}
		public void MoveGoogleDocEntry(string resourceId, string parentId, bool isChanged, bool isMoved)
		{
			String commandText = @"UPDATE BackupTable SET ParentID = @ParentID, IsChanged = @IsChanged, IsMoved = @IsMoved WHERE ResourceID = @ResourceID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = commandText;
			command.Parameters.Add("@ParentID", parentId);
			command.Parameters.Add("@ResourceID", resourceId);
			command.Parameters.Add("@IsChanged", isChanged);
			command.Parameters.Add("@IsMoved", isMoved);
			command.Connection = localMetadataConnection;
			command.ExecuteNonQuery();
		}
		/// <summary>
		/// Replaces a temporary ResourceID with the final one and also sets IsFolder true on that
		/// row. The second statement then re-points every child, so with temp "t1" and final "f9",
		/// row t1 becomes f9 and all rows with ParentID t1 now have ParentID f9.
		/// </summary>
		public void CommitResourceId(string tempResourceId, string finalResourceId)
		{
			String commandText = @"UPDATE BackupTable SET ResourceID = @ResourceID, Isfolder = @Isfolder WHERE ResourceID = @TempResourceID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = commandText;
			command.Parameters.Add("@ResourceID", finalResourceId);
			command.Parameters.Add("@Isfolder", true);
			command.Parameters.Add("@TempResourceID", tempResourceId);
			command.Connection = localMetadataConnection;
			command.ExecuteNonQuery();

			// Runs after the key change. Both statements are separate and not wrapped in a
			// transaction.
			commandText = @"UPDATE BackupTable SET ParentID = @ResourceID WHERE ParentID = @TempResourceID";
			SqlCeCommand subcommand = new SqlCeCommand();
			subcommand.CommandText = commandText;
			subcommand.Parameters.Add("@ResourceID", finalResourceId);
			subcommand.Parameters.Add("@TempResourceID", tempResourceId);
			subcommand.Connection = localMetadataConnection;
			subcommand.ExecuteNonQuery();
		}
		/// <summary>
		/// Clears all three pending-change flags once the change for this row has been handled.
		/// </summary>
		public override void ResetFlags(string resourceId)
		{
			String commandText = @"UPDATE BackupTable SET IsChanged = @IsChanged, IsDeleted = @IsDeleted, IsMoved = @IsMoved WHERE ResourceID = @ResourceID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = commandText;
			command.Parameters.Add("@IsChanged", false);
			command.Parameters.Add("@IsDeleted", false);
			command.Parameters.Add("@IsMoved", false);
			command.Parameters.Add("@ResourceID", resourceId);
			command.Connection = localMetadataConnection;
			command.ExecuteNonQuery();
		}
		#endregion
		#region Google Docs
		/// <summary>
		/// Lists the direct, non-deleted children of a folder. A null folder means the top level,
		/// the rows whose ParentID is the empty string.
		/// </summary>
		public override void QueryFilesAndFolders(SyncFolder folder, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders)
		{
			files = new List<SyncFile>();
			folders = new List<SyncFolder>();
            string parentid;
            if (folder == null)
                parentid = string.Empty;
            else
			    parentid = ((GoogleDocsSyncFolder)folder).ResourceId;
			string localPath = string.Empty;
			
			// Only one level of path is built: the parent's FileName is prefixed to each child's
			// name. For parent "Photos" and file "a.jpg" the path is
			// Path.Combine("Photos","a.jpg").
			if (!String.IsNullOrEmpty(parentid))
			{
				GoogleDocsMetadataEntry entry = TryGetRow(parentid);
				localPath = entry.FileName;
			}
			
			string queryText = "SELECT * FROM BackupTable WHERE ParentID = @ParentID and IsDeleted = @IsDeleted";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Parameters.Add("@ParentID", parentid);
			command.Parameters.Add("@IsDeleted", false);
			command.Connection = localMetadataConnection;
			SqlCeDataReader reader = command.ExecuteReader();
			while (reader.Read())
			{
				// Folders are never filtered by category. Only files pass through GetCategory and
				// the optional category check.
				if ((Boolean)reader["IsFolder"])
				{
					GoogleDocsSyncFolder newFolder = new GoogleDocsSyncFolder((String)reader["ResourceID"],
					(String)reader["ParentID"],
					(String)reader["FileName"],
					storageProvider,
					(long)reader["LMT"],
                    (Boolean)reader["IsShared"]);
					folders.Add(newFolder);
				}
				else
				{
					string mimetype = (string)reader["Type"];
					int categoryID;
					// GetCategory may replace an empty Type with the file extension, and that
					// derived value is the mimetype passed to the file object below.
					this.GetCategory((string)reader["FileName"], ref mimetype, out categoryID);

					// With a category given, files whose derived category id differs are skipped.
					// A null category keeps all files.
					if (category != null)
					{
						if (categoryID != category.Id)
							continue;
					}
					
					GoogleDocsSyncFile newFile = new GoogleDocsSyncFile((String)reader["ResourceID"],
					(String)reader["ParentID"],
					(long)reader["LMT"],
					Path.Combine(localPath,(String)reader["FileName"]),
					storageProvider,
					mimetype,
					(long)reader["Length"],
					(Boolean)reader["IsShared"],
					(Boolean)reader["IsChanged"],
					reader["GUID"] as String, categoryID);
					files.Add(newFile);
				}
			}
		}
		
		/// <summary>
		/// Reads every row, including folders and soft-deleted rows, as GoogleDocsSyncFile with an
		/// empty type and category 0. ToString turns NULL ids and names into empty strings. Any
		/// exception ends the loop silently and returns the rows read so far.
		/// </summary>
		public List<SyncFile> GetAllGuidFile()
		{
			List<SyncFile> files = new List<SyncFile>();
			string queryText = @"SELECT * FROM BackupTable";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Connection = localMetadataConnection;

			try
			{
				SqlCeDataReader reader = command.ExecuteReader();
				while (reader.Read())
				{
					GoogleDocsSyncFile newFile = new GoogleDocsSyncFile(reader["ResourceID"].ToString(),
					reader["ParentID"].ToString(),
					(long)reader["LMT"],
					reader["FileName"].ToString(),
					storageProvider,
					string.Empty,
					(long)reader["Length"],
					(Boolean)reader["IsShared"],
					(Boolean)reader["OnServer"],
					reader["GUID"] as String, 0);
					files.Add(newFile);
				}
			}
			catch(Exception)
			{

			}
			return files;
		}
		
		/// <summary>
		/// Maps a file to a category id. When mimetype is empty it is first replaced by the
		/// extension without its dot, for example "report.pdf" gives "pdf", or by null if the name
		/// has no extension. The lookup is JoukuuUtility.GetCategory on "." plus mimetype.
		/// </summary>
		private void GetCategory(string filename, ref string mimetype, out int categoryID)
		{
			if (mimetype == string.Empty)
			{
				if (Path.HasExtension(filename))
				{
					mimetype = Path.GetExtension(filename).Remove(0, 1);
				}
				else
				{
					mimetype = null;
				}
			}
			Category category = JoukuuUtility.GetCategory("." + mimetype);
			switch (category)
			{
				case Category.Document:
					categoryID = CategoryObjects.Document.Id;
					break;
				case Category.Image:
					categoryID = CategoryObjects.Image.Id;
					break;
				case Category.Music:
					categoryID = CategoryObjects.Music.Id;
					break;
				case Category.Video:
					categoryID = CategoryObjects.Video.Id;
					break;
				// Any category other than Document, Image, Music or Video maps to Other.
				default:
					categoryID = CategoryObjects.Other.Id;
					break;
			}
		}
		
		/// <summary>
		/// Returns the file row with this ResourceID, or null if it is missing or is a folder. The
		/// path is prefixed with the parent's FileName when ParentID is non-empty.
		/// </summary>
		public SyncFile GetSyncFile(string resourceId)
		{
			string queryText = "SELECT * FROM BackupTable WHERE IsFolder = @IsFolder and ResourceID = @ResourceID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Parameters.Add("@IsFolder", false);
			command.Parameters.Add("@ResourceID", resourceId);
			command.Connection = localMetadataConnection;
			SqlCeDataReader reader = command.ExecuteReader(CommandBehavior.Default);
			while (reader.Read())
			{
				// If building the object throws, for example because a column holds NULL, the row
				// is skipped and the loop ends with null.
				try
				{
					string parentId = (string)reader["ParentID"];
					string localpath = string.Empty;
					if (!String.IsNullOrEmpty(parentId))
					{
						GoogleDocsMetadataEntry entry = TryGetRow(parentId);
						localpath = entry.FileName;
					}
					GoogleDocsSyncFile newFile = new GoogleDocsSyncFile((String)reader["ResourceID"],
					 (string)reader["ParentID"],
					 (long)reader["LMT"],
					 Path.Combine(localpath, (String)reader["FileName"]),
					 storageProvider,
					 string.Empty,
					 (long)reader["Length"],
					 (Boolean)reader["IsShared"],
					 (Boolean)reader["IsChanged"],
					 reader["GUID"] != DBNull.Value ? (string)reader["GUID"] : string.Empty, 0);
					return newFile;
				}
				catch (Exception)
				{
					continue;
				}
			}
			return null;
		}
		/// <summary>
		/// Returns the folder row with this ResourceID, or null when there is none or the row is a
		/// file. IsChildOf relies on that null to stop its upward walk.
		/// </summary>
		public SyncFolder GetSyncFolder(string resourceId)
		{
			string queryText = "SELECT * FROM BackupTable WHERE IsFolder = @IsFolder and ResourceID = @ResourceID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Parameters.Add("@IsFolder", true);
			command.Parameters.Add("@ResourceID", resourceId);
			command.Connection = localMetadataConnection;
			SqlCeDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow);
			while (reader.Read())
			{
				GoogleDocsSyncFolder newFolder = new GoogleDocsSyncFolder((String)reader["ResourceID"],
				(String)reader["ParentID"],
				(String)reader["FileName"],
				storageProvider,
				(long)reader["LMT"],
                (Boolean)reader["IsShared"]);
				return newFolder;
			}
			return null;
		}
        /// <summary>
        /// Builds all non-deleted files. Unlike GetSyncFile, a missing parent row is tolerated and
        /// leaves the path as just the file name. A row that throws is skipped, and the rest are
        /// still returned.
        /// </summary>
        public override List<SyncFile> GetAllSyncFiles()
		{
			List<SyncFile> files = new List<SyncFile>();
			string queryText = "SELECT * FROM BackupTable WHERE IsFolder = @IsFolder and IsDeleted=@IsDeleted";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Parameters.Add("@IsFolder", false);
			command.Parameters.Add("@IsDeleted", false);
			command.Connection = localMetadataConnection;
			SqlCeDataReader reader = command.ExecuteReader(CommandBehavior.Default);
			while (reader.Read())
			{
				try
				{
					string parentId = (string)reader["ParentID"];
					string localpath = string.Empty;
					if (!String.IsNullOrEmpty(parentId))
					{
						GoogleDocsMetadataEntry entry = TryGetRow(parentId);
						if (entry != null)
						{
							localpath = entry.FileName;
						}
					}
					GoogleDocsSyncFile newFile = new GoogleDocsSyncFile((String)reader["ResourceID"],
					 (string)reader["ParentID"],
					 (long)reader["LMT"],
					 Path.Combine(localpath, (String)reader["FileName"]),
					 storageProvider,
					 string.Empty,
					 (long)reader["Length"],
					 (Boolean)reader["IsShared"],
					 (Boolean)reader["IsChanged"],
					 reader["GUID"] != DBNull.Value ? (string)reader["GUID"] : string.Empty, 0);
					files.Add(newFile);
				}
				catch(Exception)
				{

				}
			}
			return files;
		}
		/// <summary>
		/// A non-null parentId, including the empty string for the top level, gives that folder's
		/// direct non-deleted child folders. A null parentId gives folders whose ParentID is
		/// non-empty but matches no folder's ResourceID. For example, a folder with ParentID "p",
		/// where no folder "p" is stored, is returned.
		/// </summary>
		public override List<SyncFolder> GetLayerSyncFolders(string parentId)
		{
			List<SyncFolder> layerSyncFolders = new List<SyncFolder>();
			string queryText = "";
			SqlCeCommand command = new SqlCeCommand();
			if (parentId != null)
			{
				queryText = "SELECT * FROM BackupTable WHERE IsFolder = @IsFolder and ParentID = @ParentID and IsDeleted = @IsDeleted";
				command.Parameters.Add("@ParentID", parentId);
			}
			else
			{
				// This branch does not reference @IsDeleted, so soft-deleted folders can appear in
				// it.
				queryText = @"select * from BackupTable where  BackupTable.ParentID not in ( select[Tb2].ResourceID from BackupTable as [Tb2] where Tb2.IsFolder=@IsFolder) and BackupTable.ParentID!='' and BackupTable.IsFolder=@IsFolder";
			}
			command.CommandText = queryText;
			// Added after the branch because both queries use it. A query failure returns whatever
			// was collected before it.
			command.Parameters.Add("@IsFolder", true);
			command.Parameters.Add("@IsDeleted", false);
			command.Connection = localMetadataConnection;

			try
			{
				SqlCeDataReader reader = command.ExecuteReader(CommandBehavior.Default);
				while (reader.Read())
				{
					GoogleDocsSyncFolder newFolder = new GoogleDocsSyncFolder((String)reader["ResourceID"],
					(String)reader["ParentID"],
					(String)reader["FileName"],
					storageProvider,
					(long)reader["LMT"],
                    (Boolean)reader["IsShared"]);
					layerSyncFolders.Add(newFolder);
				}
				return layerSyncFolders;
			}
			catch (Exception)
			{
				return layerSyncFolders;
			}
		}
		/// <summary>
		/// Returns every folder row, soft-deleted ones included. A failure partway through returns
		/// the folders read so far.
		/// </summary>
		public override List<SyncFolder> GetAllSyncFolders()
		{
			List<SyncFolder> folderList = new List<SyncFolder>();
			string queryText = "SELECT * FROM BackupTable WHERE IsFolder = @IsFolder";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Parameters.Add("@IsFolder", true);
			command.Connection = localMetadataConnection;
			try
			{
				SqlCeDataReader reader = command.ExecuteReader(CommandBehavior.Default);
				while (reader.Read())
				{
					GoogleDocsSyncFolder newFolder = new GoogleDocsSyncFolder((String)reader["ResourceID"],
					(String)reader["ParentID"],
					(String)reader["FileName"],
					storageProvider,
					(long)reader["LMT"],
                    (Boolean)reader["IsShared"]);
					folderList.Add(newFolder);
				}
				return folderList;
			}
			catch (Exception)
			{
				return folderList;
			}
		}
		#endregion
		/// <summary>
		/// Ties a sync GUID to the row. Matching no row is not an error, and nothing changes.
		/// </summary>
		public override void SetGuid(string guidFolder, string resourceId)
		{
			string queryText = @"UPDATE BackupTable SET GUID = @GUID WHERE ResourceID = @ResourceID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Parameters.Add("@ResourceID", resourceId);
			command.Parameters.Add("@GUID", guidFolder);
			command.Connection = localMetadataConnection;
			command.ExecuteNonQuery();
		}
		/// <summary>
		/// ExecuteScalar gives null when no row matches, so the method returns null. A row with a
		/// NULL GUID gives DBNull, whose ToString is an empty string, so callers must handle both
		/// null and empty.
		/// </summary>
		public override string GetFileSyncGuid(string resourceId)
		{
			string queryText = @"SELECT GUID FROM BackupTable WHERE ResourceID = @ResourceID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Parameters.Add("@ResourceID", resourceId);
			command.Connection = localMetadataConnection;
			object obGuid = command.ExecuteScalar();
			if (obGuid == null) return null;
			return obGuid.ToString();
		}
		/// <summary>
		/// Writes DBNull so the column becomes SQL NULL. After that, GetFileSyncGuid returns an
		/// empty string for this row.
		/// </summary>
		public override void RemoveGuid(string resourceId)
		{
			string queryText = @"UPDATE BackupTable SET GUID = @GUID WHERE ResourceID = @ResourceID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Parameters.Add("@GUID", System.DBNull.Value);
			command.Parameters.Add("@ResourceID", resourceId);
			command.Connection = localMetadataConnection;
			command.ExecuteNonQuery();
		}
		/// <summary>
		/// Returns the GUID of the item's parent row rather than its own. It returns null when the
		/// item or its parent row does not exist, and an empty string when the parent's GUID is
		/// NULL.
		/// </summary>
		internal string LookupGuid(string resourceId)
		{
			string queryText = @"SELECT GUID FROM BackupTable WHERE ResourceID = (SELECT ParentID FROM BackupTable WHERE ResourceID =@ResourceID)";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Parameters.Add("@ResourceID", resourceId);
			command.Connection = localMetadataConnection;
			object obGuid = command.ExecuteScalar();
			if (obGuid == null) return null;
			return obGuid.ToString();
		}

		/// <summary>
		/// Appends every descendant depth-first to the caller's list, soft-deleted rows included.
		/// Each folder is added before its own contents. The recursive call runs while the outer
		/// reader is still open.
		/// </summary>
		public void GetChildrenOf(ref List<object> children, string parentResourceId)
		{
			string queryText = @"SELECT * FROM BackupTable WHERE ParentID = @ResourceID";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Parameters.Add("@ResourceID", parentResourceId);
			command.Connection = localMetadataConnection;
			try
			{
				SqlCeDataReader reader = command.ExecuteReader();
				while (reader.Read())
				{
					if (!(Boolean)reader["IsFolder"])
					{
						GoogleDocsSyncFile newFile = new GoogleDocsSyncFile(reader["ResourceID"].ToString(),
						reader["ParentID"].ToString(),
						(long)reader["LMT"],
						reader["FileName"].ToString(),
						storageProvider,
						string.Empty,
						(long)reader["Length"],
						(Boolean)reader["IsShared"],
						(Boolean)reader["OnServer"],
						reader["GUID"] as String, 0);
						children.Add(newFile);
					}
					else
					{
						GoogleDocsSyncFolder newFolder = new GoogleDocsSyncFolder(reader["ResourceID"].ToString(),
						reader["ParentID"].ToString(),
						reader["FileName"].ToString(),
						storageProvider,
						(long)reader["LMT"],
                        (Boolean)reader["IsShared"]);
						children.Add(newFolder);
						//Recursive
						GetChildrenOf(ref children, reader["ResourceID"].ToString());
					}
				}
			}
			catch (Exception)
			{

			}
		}
		
		/// <summary>
		/// Collects the rows still flagged IsChanged, that is, edits, renames, moves and soft
		/// deletes not yet cleared by ResetFlags.
		/// </summary>
		public override List<GoogleDocsMetadataEntry> GetChangedMetadataEntry()
		{
			string queryText = "SELECT * FROM BackupTable WHERE IsChanged = @IsChanged";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Parameters.Add("@IsChanged", true);
			command.Connection = localMetadataConnection;
			SqlCeDataReader reader = command.ExecuteReader();
			List<GoogleDocsMetadataEntry> changedEntrylist = new List<GoogleDocsMetadataEntry>();
			while (reader.Read())
			{
				GoogleDocsMetadataEntry newEntry = new GoogleDocsMetadataEntry((String)reader["ResourceID"],
				(String)reader["ParentID"],
				(long)reader["LMT"],
				(String)reader["FileName"],
				(long)reader["Length"],
				(Boolean)reader["IsFolder"],
				(Boolean)reader["IsShared"],
				(Boolean)reader["IsDeleted"],
				(Boolean)reader["OnServer"],
				reader["ClientPath"] as String,
				(Boolean)reader["IsMoved"]);
				changedEntrylist.Add(newEntry);
			}
			return changedEntrylist;
		}
		
		/// <summary>
		/// Matches names containing searchString anywhere, so wildcard characters such as % or _
		/// inside it also act as LIKE patterns. An empty or null search returns two empty lists
		/// without querying.
		/// </summary>
		public override void SearchFileAndFolderEntry(string searchString, SyncFolder parentFolder, out List<SyncFile> fileList, out List<SyncFolder> folderList)
		{
			folderList = new List<SyncFolder>();
			fileList = new List<SyncFile>();
			GoogleDocsSyncFolder parentGoogleFolder = parentFolder as GoogleDocsSyncFolder;
			if (string.IsNullOrEmpty(searchString))
			{
				return;
			}
			string queryText = @"SELECT * FROM BackupTable WHERE FileName like @FileName";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Parameters.Add("@FileName", "%" + searchString + "%");
			command.Connection = localMetadataConnection;
			SqlCeDataReader reader = command.ExecuteReader();
			while (reader.Read())
			{
				if ((Boolean)reader["IsFolder"])
				{
					GoogleDocsSyncFolder searchFolder = new GoogleDocsSyncFolder((String)reader["ResourceID"],
					(String)reader["ParentID"],
					(String)reader["FileName"],
					storageProvider,
					(long)reader["LMT"],
					(Boolean)reader["IsShared"]);
					// With a parent folder given, each hit is kept only if IsChildOf can walk from
					// it up to that folder's ResourceId.
					if (parentFolder == null || IsChildOf(searchFolder, parentGoogleFolder.ResourceId))
					{
						folderList.Add(searchFolder);
					}
				}
				else
				{
					// Search results carry only the bare file name, an empty type, isChanged
					// false, a null GUID and category 0.
					GoogleDocsSyncFile searchFile = new GoogleDocsSyncFile((String)reader["ResourceID"],
					(String)reader["ParentID"],
					(long)reader["LMT"],
					(String)reader["FileName"],
					storageProvider,
					string.Empty,
					(long)reader["Length"],
					(Boolean)reader["IsShared"],
					false,
					null,0);
					if (parentFolder == null || IsChildOf(searchFile, parentGoogleFolder.ResourceId))
					{
						fileList.Add(searchFile);
					}
				}
			}
		}
		//Check object is child of parent object that has rootId
		public bool IsChildOf(object obj, string rootId)
		{
			if (obj == null)
			{
				return false;
			}
			// An empty rootId always yields false, so the top level cannot be used as a search
			// root here.
			if (rootId == string.Empty)
			{
				return false;
			}
			if (obj is GoogleDocsSyncFile)
			{
				GoogleDocsSyncFile searchFile = obj as GoogleDocsSyncFile;
				if (searchFile.ParentId == string.Empty)
				{
					return false;
				}
				else if (searchFile.ParentId == rootId)
				{
					return true;
				}
				else
				{
					return IsChildOf(GetSyncFolder(searchFile.ParentId), rootId);
				}
			}
			else
			{
				// Anything that is not a GoogleDocsSyncFile is treated as a folder.
				GoogleDocsSyncFolder searchFolder = obj as GoogleDocsSyncFolder;
				if (searchFolder.ParentId == string.Empty)
				{
					return false;
				}
				else if (searchFolder.ParentId == rootId)
				{
					return true;
				}
				else
				{
					return IsChildOf(GetSyncFolder(searchFolder.ParentId), rootId);
				}
			}
		}
		/// <summary>
		/// Sums Length over every file row, soft-deleted ones included. Folders are excluded, and
		/// an empty table gives 0.
		/// </summary>
		public override long GetTotalStorageSize()
		{
			string queryText = @"SELECT * FROM BackupTable WHERE IsFolder = @IsFolder";
			SqlCeCommand command = new SqlCeCommand();
			command.CommandText = queryText;
			command.Parameters.Add("@IsFolder", false);
			command.Connection = localMetadataConnection;
			SqlCeDataReader reader = command.ExecuteReader();
			long totalSize = 0;
			while (reader.Read())
			{
				totalSize += (long)reader["Length"];
			}
			return totalSize;
		}
	}
}
