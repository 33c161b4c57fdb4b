/*
 * Base for a per-provider metadata store kept in a password-protected SQL Server Compact database
 * file. The constructor builds the connection string from the store path and creates the folder
 * and database file if the file is missing. It then opens the connection, and if the database
 * holds no table it calls the derived initializeTable to create the schema. The connection stays
 * open for the derived queries until CloseStoreConnection is called. If table setup fails, the
 * connection is closed before the exception is rethrown.
 */
using System;
using System.IO;
using System.Data.SqlServerCe;
using System.Data.Common;
using System.Collections.Generic;

namespace FenbeRio
{
    public abstract class BaseProviderMetadataStore<T>
    {
        #region Members

        /// <summary>
        /// Built once in the constructor from StoreName and Password; OpenStoreConnection applies
        /// it again before each Open.
        /// </summary>
        private string ConnectionString;
        private string Password;
        private string StoreName;

        protected SqlCeConnection localMetadataConnection;
        protected List<T> oldMetadataList;

        #endregion

        #region Constructor/Destructor

        public BaseProviderMetadataStore(string storeName)
        {
            StoreName = storeName;
            Password = "HgTy^.4&That!s@N0t_@Password";

            ConnectionString = string.Format("Data Source={0}; Password={1}",
                StoreName, Password);

            localMetadataConnection = new SqlCeConnection();
            localMetadataConnection.ConnectionString = ConnectionString;

            // GetFullPath resolves a bare name such as "meta.sdf" against the current directory,
            // so GetDirectoryName returns that directory instead of an empty string;
            // CreateDirectory does nothing if the folder already exists.
            if (!File.Exists(StoreName))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(StoreName)));
                SqlCeEngine engine = new SqlCeEngine(ConnectionString);
                engine.CreateDatabase();
            }
            // The connection must be open before the table check, because DoesTableExist runs its
            // command on this connection.
            OpenStoreConnection();

            try
            {
                if (!DoesTableExist())
                {
                    initializeTable();
                }
            }
            catch
            {
                // No caller gets the store to close it later, so the connection closes here.
                CloseStoreConnection();
                throw;
            }
        }
      
        #endregion

        #region Methods

        /// <summary>
        /// Called at most once, from the constructor, on an open connection that holds no table; it
        /// must create the schema that the derived queries expect.
        /// </summary>
        protected abstract void initializeTable();

        private void OpenStoreConnection()
        {
            try
            {
                localMetadataConnection.ConnectionString = ConnectionString;
                localMetadataConnection.Open();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private bool DoesTableExist()
        {
            SqlCeCommand tableExistCommand = new SqlCeCommand();
            // ExecuteScalar returns null when the store holds no table yet, which is the only case
            // treated as "table missing".
            tableExistCommand.CommandText = @"SELECT * FROM INFORMATION_SCHEMA.TABLES";
            tableExistCommand.Connection = localMetadataConnection;

            object data = tableExistCommand.ExecuteScalar();
            if (data == null)
            {
                return false;
            }
            return true;
        }

        public void CloseStoreConnection()
        {
            localMetadataConnection.Close();
        }

        public abstract void LoadOldMetadataList();
        public abstract List<T> GetDeletedEntry(List<T> newMetadataList);
        public abstract void ResetFlags(string primaryKey);

        public abstract string GetFileSyncGuid(string primaryKey);

        public abstract T TryGetRowWithGuid(string guid);

        public abstract void RemoveGuid(string primaryKey);

        public abstract void SetGuid(string guidFolder, string primaryKey);

        public abstract List<T> GetChangedMetadataEntry();

        public abstract long GetTotalStorageSize();

        /// <summary>
        /// Splits a comma-separated category string, so "a,b" gives ["a","b"] and "a, b" keeps the
        /// space in " b". An empty string gives an empty list instead of the [""] that Split would
        /// return, and a null argument throws at Split.
        /// </summary>
        protected List<string> ParseCategories(string category)
        {
            List<string> categories = null;

            if (category == string.Empty)
                categories = new List<string>();
            else
                categories = new List<string>(category.Split(','));

            return categories;
        }

        public abstract void QueryFilesAndFolders(SyncFolder syncFolder, CategoryObject catObj, out List<SyncFile> files, out List<SyncFolder> folders);
        public abstract List<SyncFile> GetAllSyncFiles();
        public abstract List<SyncFolder> GetLayerSyncFolders(string parentId);
        public abstract List<SyncFolder> GetAllSyncFolders();
        public abstract void SearchFileAndFolderEntry(string searchString, SyncFolder parentFolder, out List<SyncFile> fileList, out List<SyncFolder> folderList);

        #endregion
    }
}
