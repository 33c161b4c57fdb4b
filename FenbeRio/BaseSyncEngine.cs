/*
 * Base for a sync engine that reconciles a local folder with a storage provider through a chain of
 * background workers. ApplyChanges clears the pending change lists, starts fresh error and
 * notification lists, and runs initiateSyncWorker. That worker's handler calls InitializeService
 * and, if it succeeds, starts localFilesBgEnumerator. The class also gives derived engines
 * helpers: parsing a proxy setting string, writing a downloaded stream to disk, finding the
 * visible file in a per-file folder, and checking that file against its stored size and time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace FenbeRio
{
    public abstract class BaseSyncEngine
    {
        public delegate void SyncCompletedHandler(object sender, List<SyncError> errorList, List<Notification> notificationList, UploadedSignal e);
        public virtual event SyncCompletedHandler SyncCompleted;

        protected string password;
        protected string metadataPath;
        public string storagePath;
        /// <summary>
        /// ErrorList and NotificationList are replaced with new lists at the start of each
        /// ApplyChanges run, so a handler that kept the earlier lists still holds only the earlier
        /// run's items.
        /// </summary>
        protected List<SyncError> ErrorList;
        protected bool SoloStart;
        protected List<Notification> NotificationList;

        //background worker
        protected BackgroundWorker localFilesBgEnumerator;
        protected BackgroundWorker executeChangesBgWorker;
        protected BackgroundWorker initiateSyncWorker;
        protected BackgroundWorker providerBgEnumerator;

        public StorageProvider CurrentProvider { get; protected set; }

        protected abstract bool InitializeService();
        protected abstract void insertToSP();
        protected abstract void insertToLF();
        protected abstract void updateToSP();
        protected abstract void updateToLF();
        protected abstract void deleteToSP();
        protected abstract void deleteToLF();
        protected abstract void renameToSP();
        protected abstract void renameToLF();
        protected abstract void moveToSP();
        protected abstract void moveToLF();
        protected abstract void clearAllChangeList();
        protected abstract void enumerateLFDirectory(string directory);
        protected abstract void doLFMetadataComparison();
        protected abstract void SetProxySetting(WebProxy webProxy);
        public abstract void CloseMetadataConnection();
        public abstract void StartSync();
        public abstract void StopSync();

        public abstract void UpdateCredential(string password);

        public abstract List<SyncFile> GetSyncFiles();

        public abstract SyncFile GetSyncFile(string key);

        public abstract SyncFolder GetSyncFolder(string key);

        public abstract List<SyncFolder> GetSyncFolders(SyncFolder selectedFolder);

        public abstract void ClientInsertFile(string sourceKey, string destKey);

        public abstract void ClientInsertFolder( string folderName, SyncFolder syncFolderWithoutTitle);

        public abstract void ClientMoveFileAndFolder(string sourceId, string destId);

        public abstract void ClientDeleteFileAndFolder(object obj);

        public abstract string OpenFile(SyncFile syncFile, bool openWith);

        public abstract void SearchFileAndFolder(string keyword, SyncFolder folder, out List<SyncFile> syncFiles, out List<SyncFolder> syncFolders);

        public abstract void GetAllSubFilesAndFolders(string key, out List<SyncFile> subFiles, out List<SyncFolder> subFolders);

        public abstract long GetStorageSize();

        public abstract List<SyncFile> GetGuidFiles();

        public abstract Stream GetServerStream(string key);

        public abstract string GetFileSyncGuid(SyncFile syncFile);

        public abstract void SynchronizeFile(SyncFile syncFile);

        public abstract void UnSynchronizeFile(SyncFile syncFile);

        public abstract void ClearTempFolder();

        public abstract void QueryFilesAndFolders(SyncFolder folder, StorageProvider provider, CategoryObject category, 
            out List<SyncFile> files, out List<SyncFolder> folders);

        /// <summary>
        /// Only initiateSyncWorker is created here; a derived class must assign the other three
        /// workers before GetBackgroundWorkerIsBusy or ThreadInitiateSyncWork reads their IsBusy.
        /// </summary>
        public BaseSyncEngine()
        {
            initiateSyncWorker = new BackgroundWorker();
            initiateSyncWorker.DoWork += new DoWorkEventHandler(ThreadInitiateSyncWork);
        }
        
        /// <summary>
        /// Returns true while any of the four workers is running, so a run counts as busy from
        /// initiation through change execution.
        /// </summary>
        public bool GetBackgroundWorkerIsBusy()
        {
            if (this.initiateSyncWorker.IsBusy || this.providerBgEnumerator.IsBusy || this.localFilesBgEnumerator.IsBusy || this.executeChangesBgWorker.IsBusy)
                return true;
            return false;
        }

        /// <summary>
        /// A call is ignored while initiateSyncWorker is busy, but only that worker is checked, so
        /// later workers from a previous run may still be active. The change lists and result lists
        /// are reset before RunWorkerAsync so the new run starts empty.
        /// </summary>
        public void ApplyChanges()
        {
            if (!this.initiateSyncWorker.IsBusy)
            {
                clearAllChangeList();
                this.SoloStart = true;
                this.ErrorList = new List<SyncError>();
                this.NotificationList = new List<Notification>();
                this.initiateSyncWorker.RunWorkerAsync();
            }
        }

        [Obsolete("deprecated, use custom downloader instead")]
        public bool InsertFile(Stream inputStream, string absolutePath, bool readOnly, DateTime lastModification)
        {
            // Refuses to write when a file, not a folder, sits at the target's parent path.
            if (File.Exists(Path.GetDirectoryName(absolutePath)))
                return false;

            try
            {
                // Create truncates, so writing over a longer existing file leaves no trailing bytes.
                using (Stream outputStream = File.Create(absolutePath))
                {
                    // The Hidden attribute is set before the copy and cleared after it, so the
                    // file is marked hidden only while its contents are partial.
                    File.SetAttributes(absolutePath, File.GetAttributes(absolutePath) | FileAttributes.Hidden);
                    JoukuuUtility.CopyStream(inputStream, outputStream);
                    File.SetAttributes(absolutePath, File.GetAttributes(absolutePath) & ~FileAttributes.Hidden);
                }

                // The timestamp is set after the stream is disposed, because writing and closing
                // the stream would overwrite it.
                File.SetLastWriteTime(absolutePath, lastModification);

                // ReadOnly is applied last, because the writes and the timestamp change above
                // would fail on a read-only file.
                if (readOnly)
                    File.SetAttributes(absolutePath, File.GetAttributes(absolutePath) | FileAttributes.ReadOnly);

                return true;
            }
            catch (Exception)
            {
                File.Delete(absolutePath);
                return false;
            }
        }

        /// <summary>
        /// Runs on initiateSyncWorker's thread. Local enumeration starts only if InitializeService
        /// returns true and localFilesBgEnumerator is idle; otherwise the run stops here.
        /// </summary>
        private void ThreadInitiateSyncWork(object sender, DoWorkEventArgs e)
        {
            if (this.InitializeService() && !this.localFilesBgEnumerator.IsBusy)
                this.localFilesBgEnumerator.RunWorkerAsync();
        }

        protected IWebProxy GetProxy(string proxySetting)
        {
            WebProxy wp = new WebProxy();

            if (!string.IsNullOrEmpty(proxySetting))
            {
                string[] paramList = proxySetting.Split('&');
                string[] param;

                string proxyIP = string.Empty;
                int proxyPort = 80;
                string userName = null;
                string password = null;

                foreach (string passedParam in paramList)
                {
                    param = passedParam.Split('=');
                    // Each pair with a known key must contain '=', because param[1] is read for
                    // that key.
                    switch (param[0])
                    {
                        case "timeout":
                            int.Parse(param[1]);
                            break;
                        case "type":
                            if (param[1].Contains("http://") || param[1].Contains("HTTP://"))
                                proxyIP = param[1].Substring(7);
                            else if (param[1].Contains("https://") || param[1].Contains("HTTPS://"))
                                proxyIP = param[1].Substring(8);
                            else
                                proxyIP = param[1];
                            break;

                        case "port":
                            proxyPort = int.Parse(param[1]);
                            break;

                        case "username":
                            if (param[1] != null)
                                userName = param[1];
                            break;

                        case "password":
                            if (param[1] != null)
                                password = param[1];
                            break;
                    }
                }

                wp.Address = new Uri("http://" + proxyIP + ":" + proxyPort.ToString());                
                
                // Credentials are attached only when both a username pair and a password pair were
                // given; if either is missing, Credentials stays null.
                if (userName == null || password == null) 
                {
                    wp.Credentials = null;
                }

                else
                {
                    wp.Credentials = new NetworkCredential(userName, password);
                }
            }
            else
                return null;                                           
                               
            return wp;
        }

        /// <summary>
        /// Returns the full path of the first non-hidden file directly inside the folder, in
        /// GetFiles order, or null if the folder is empty or holds only hidden files; subfolders
        /// are not searched.
        /// </summary>
        public string GetFileInGuidFolder(string absolutePath)
        {
            DirectoryInfo directory = new DirectoryInfo(absolutePath);
            FileInfo[] fileInfo = directory.GetFiles();

            foreach (FileInfo fi in fileInfo)
                if (!JoukuuUtility.IsHidden(fi.FullName))
                    return fi.FullName;

            return null;
        }

        /// <summary>
        /// Compares the visible file in a per-file folder with the size and LastWriteTime ticks
        /// stored in a hidden companion file, whose name without extension equals the folder name.
        /// For example, folder "abc" pairs with a hidden "abc.x". The method returns the visible
        /// file's FileInfo when either value differs. With no companion, both stored values stay 0,
        /// so any non-empty file counts as updated.
        /// </summary>
        protected FileInfo isFileUpdated(string dir)
        {
            long fileLength = 0;
            long modificationTime = 0;

            long prevFileLength = 0;
            long prevModificationTime = 0;

            string[] dirFiles = Directory.GetFiles(dir);

            string origFile = null;

            foreach (string file in dirFiles)
            {
                if (!JoukuuUtility.IsHidden(file))
                {
                    FileInfo fi = new FileInfo(file);
                    fileLength = fi.Length;
                    modificationTime = fi.LastWriteTime.Ticks;

                    origFile = file;
                }
                else
                {
                    if (JoukuuUtility.IsHidden(file) && Path.GetFileNameWithoutExtension(file) == Path.GetFileName(dir))
                    {
                        ClientFileMetadataManager.GetMetadata(file, out prevFileLength, out prevModificationTime);
                    }
                }
            }

            // With no visible file there is nothing to report. When several visible files exist,
            // only the last one enumerated is compared.
            if (origFile != null && (fileLength != prevFileLength || modificationTime != prevModificationTime))
            {
                return new FileInfo(origFile);
            }

            return null;
        }
    }
}
