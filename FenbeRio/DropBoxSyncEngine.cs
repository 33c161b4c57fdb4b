/*
 * Keeps a local folder tree and a metadata store file in step with a Dropbox account through the
 * SharpBox CloudStorage API. A sync pass is a chain of BackgroundWorkers: the local stage reads
 * rows flagged by client actions and scans guid folders for edited copies, the remote stage walks
 * the server tree and compares it with the store, and the execute stage settles conflicts and
 * applies deletes, inserts, updates and moves in a fixed order. The change lists are shared fields
 * that the first two stages fill and the third consumes, so clearAllChangeList must run before
 * each pass. Other members answer UI queries from the store, download files into guid folders to
 * open them, and record client edits as flagged rows for the next pass. SyncCompleted is raised
 * when a pass ends, stops early or fails to log in.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

using AppLimit.CloudComputing.SharpBox;
using AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox;
using AppLimit.CloudComputing.SharpBox.Exceptions;

namespace FenbeRio
{
    /// <summary>
    /// Dropbox engine for BaseSyncEngine. One instance serves one provider account, with its own
    /// storage folder and its own metadata store.
    /// </summary>
    public class DropBoxSyncEngine : BaseSyncEngine
    {
        #region Variables

        #region Provider Variables

        /// <summary>
        /// The key and secret go into the consumer credentials that InitializeService builds for
        /// each login.
        /// </summary>
        string appSecret = DropBoxConstants.DropBoxAppSecret;
        string appKey = DropBoxConstants.DropBoxAppKey;
        /// <summary>
        /// Serialized security token supplied by the caller. When it is non-null, InitializeService
        /// reads the token from it instead of logging in with the password. A failed attempt sets
        /// it to null, so later attempts use the password.
        /// </summary>
        Stream session = null;

        /// <summary>
        /// Built fresh on every InitializeService call. The password fields are filled only when no
        /// session stream is available.
        /// </summary>
        DropBoxCredentials credentials = null;
        DropBoxConfiguration configuration = null;
        /// <summary>
        /// Opened by InitializeService; every remote call below assumes that has succeeded.
        /// </summary>
        CloudStorage service = null;
        /// <summary>
        /// Root fetched by the last remote stage; SynchronizeFile uses its own local root instead.
        /// </summary>
        ICloudDirectoryEntry root = null;
        /// <summary>
        /// Cached token. While it is non-null, InitializeService reopens with it and skips both
        /// login and deserialization.
        /// </summary>
        ICloudStorageAccessToken securityToken = null;
        #endregion

        // Set by StopSync: the pass ends after the stage that is running.
        bool stopRequested = false;

        #region File system Variables
        /// <summary>
        /// Backing store for every query and for every change the engine records. It is created in
        /// the constructor, so queries work before the first sync.
        /// </summary>
        public DropBoxMetadataStore DropBoxMetadataStore;

        #endregion

        #region Synchronization Variables

        /// <summary>
        /// Backing delegate for SyncCompleted. It is invoked both for upload progress and when a
        /// pass ends.
        /// </summary>
        private SyncCompletedHandler handler; //Sync Completed call back method

        #endregion

        #region Change List Variables
        /// <summary>
        /// Rows flagged by client actions, read at the start of the local stage and sorted into the
        /// new, deleted and moved local lists.
        /// </summary>
        List<DropBoxMetadataEntry> localChanges;

        /// <summary>
        /// Server entries whose stored row differs in Lmt or Length; updateToLF applies them.
        /// </summary>
        List<DropBoxMetadataEntry> changedRemoteFiles;
        /// <summary>
        /// Edited copies found in guid folders, holding the file's ticks, length and full path;
        /// updateToSP uploads them.
        /// </summary>
        List<DropBoxMetadataEntry> changedLocalFiles;
        /// <summary>
        /// Flat result of the depth-first server walk, rebuilt by each remote stage and by
        /// SynchronizeFile.
        /// </summary>
        List<DropBoxMetadataEntry> remoteFiles;
        /// <summary>
        /// Server paths with no store row; insertToLF records them.
        /// </summary>
        List<DropBoxMetadataEntry> newRemoteFiles;
        List<DropBoxMetadataEntry> newLocalFiles;
        /// <summary>
        /// Store rows with no matching server entry, taken from GetDeletedEntry; deleteToLF applies
        /// them.
        /// </summary>
        List<DropBoxMetadataEntry> oldRemoteFiles;
        /// <summary>
        /// Rows the client marked deleted; deleteToSP applies them.
        /// </summary>
        List<DropBoxMetadataEntry> oldLocalFiles;
        List<DropBoxMetadataEntry> renameRemoteFiles;
        List<DropBoxMetadataEntry> moveRemoteFiles;
        /// <summary>
        /// Rows flagged as moved by the client; moveToSP replays them on the server.
        /// </summary>
        List<DropBoxMetadataEntry> moveLocalFiles;

        #endregion

        #region Sorting Comparisons
        /// <summary>
        /// Orders entries by server path length, shortest first. A parent path is always shorter
        /// than its children's, so parents sort ahead of them. Paths of equal length compare as 0
        /// and keep no defined order.
        /// </summary>
        static Comparison<DropBoxMetadataEntry> PathComparison = delegate(DropBoxMetadataEntry doc1, DropBoxMetadataEntry doc2)
       {
           try
           {
                   // Example: "/a" (length 2) against "/a/b.txt" (length 8) gives -1, so
                   // insertToSP creates folder "/a" before it uploads anything inside it.
                   if (doc1.RelativeName.Length == doc2.RelativeName.Length)
                   {
                       return 0;
                   }
                   else if (doc1.RelativeName.Length < doc2.RelativeName.Length)
                   {
                       return -1;
                   }
                   return 1;
           }
           catch
           {
               throw;
           }
       };
        static Comparison<DropBoxMetadataEntry> relativeNameComparison = delegate(DropBoxMetadataEntry doc1, DropBoxMetadataEntry doc2)
        {
            try
            {
                    // Compares by string.CompareTo. A path sorts before any longer path that
                    // begins with it, so "/a" comes before "/a/b". After the Reverse calls in the
                    // delete and update steps, children come ahead of their parents.
                    return doc1.RelativeName.CompareTo(doc2.RelativeName);
            }
            catch
            {
                throw;
            }
        };
        #endregion
        #endregion Variables

        #region Constructors

        /// <summary>
        /// Constructor of DropBoxSyncEngine.
        /// </summary>
        /// <param name="localPath">Local storage path on the local machine where the providers are synced to</param>
        /// <param name="provider">The provider beinng sync</param>
        /// <param name="password">The account password</param>
        /// <param name="token">The security token</param>
        /// <param name="proxySetting">Proxy address and port</param>
        public DropBoxSyncEngine(string localPath,
                                    StorageProvider provider,
                                    string password,
                                    Stream token,
                                    string proxySetting)
        {
            // The proxy is applied before any CloudStorage exists. GetProxy parses the setting
            // string, and the result is cast to WebProxy.
            if (!string.IsNullOrEmpty(proxySetting))
            {
                SetProxySetting(GetProxy(proxySetting) as System.Net.WebProxy);
            }
            this.session = token;
            this.CurrentProvider = provider;
            // The storage path is localPath/<storage folder>/<provider name>/<account>, with
            // backslashes turned into forward slashes. For example, "C:\data" becomes
            // "C:/data/..." throughout.
            storagePath = Path.Combine(Path.Combine(localPath, Constants.DefaultStorageFolderName),
                                        Path.Combine(CurrentProvider.Name, CurrentProvider.AccountName)).Replace('\\', '/');
            this.password = password;
            // One store file per provider name and account. For provider "DropBox" and account
            // "acct", the file name is "DropBox_acct" followed by the SqlCESDF suffix, inside the
            // metadata folder.
            metadataPath = Path.Combine(Path.Combine(localPath,Constants.DefaultMetadataFolderName),
                                    provider.Name + "_" + provider.AccountName + Constants.SqlCESDF);

            this.DropBoxMetadataStore = new DropBoxMetadataStore(metadataPath, CurrentProvider);

            localFilesBgEnumerator = new BackgroundWorker();
            localFilesBgEnumerator.DoWork += new DoWorkEventHandler(localFilesBgEnumerator_DoWork);
            localFilesBgEnumerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(localFilesBgEnumerator_RunWorkerCompleted);

            // Remote stage. Its DoWork sets Cancel after a login failure, and its completed
            // handler reads that flag.
            providerBgEnumerator = new BackgroundWorker();
            providerBgEnumerator.DoWork += new DoWorkEventHandler(bgEnumeratorRemote_DoWork);
            providerBgEnumerator.WorkerSupportsCancellation = true;
            providerBgEnumerator.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgEnumeratorRemote_RunWorkerCompleted);

            // Execute stage. It reports progress so each successful upload can reach subscribers
            // while the pass is still running.
            executeChangesBgWorker = new BackgroundWorker();
            executeChangesBgWorker.DoWork += new DoWorkEventHandler(executeChangesBgWorker_DoWork);
            executeChangesBgWorker.WorkerSupportsCancellation = true;
            executeChangesBgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(executeChangesBgWorker_RunWorkerCompleted);
            executeChangesBgWorker.ProgressChanged += new ProgressChangedEventHandler(executeChangesBgWorker_ProgressChanged);
            executeChangesBgWorker.WorkerReportsProgress = true;

            // The Temp folder is created up front because OpenFile, ClearTempFolder and
            // enumerateLFDirectory all list or write inside it, and Directory.GetDirectories
            // throws on a missing folder.
            JoukuuUtility.CreateLocalFolder(Path.Combine(storagePath, Constants.Temp), false);
        }

        #endregion

        #region Events
        /// <summary>
        /// Lock-free event accessors. If another thread replaces handler between the read and the
        /// CompareExchange, the exchange returns that newer delegate. The loop then retries from
        /// it, so a concurrent subscription is never lost.
        /// </summary>
        public override event SyncCompletedHandler SyncCompleted
        {
            add
            {
                SyncCompletedHandler comparand;
                SyncCompletedHandler current = this.handler;
                do
                {
                    comparand = current;
                    SyncCompletedHandler updated = (SyncCompletedHandler)Delegate.Combine(comparand, value);
                    current = System.Threading.Interlocked.CompareExchange<SyncCompletedHandler>(ref this.handler, updated, comparand);
                }
                while (current != comparand);
            }
            // Same compare-and-retry loop as add, using Delegate.Remove. Removing a handler that
            // is not subscribed leaves the delegate unchanged.
            remove
            {
                SyncCompletedHandler comparand;
                SyncCompletedHandler current = this.handler;
                do
                {
                    comparand = current;
                    SyncCompletedHandler updated = (SyncCompletedHandler)Delegate.Remove(comparand, value);
                    current = System.Threading.Interlocked.CompareExchange<SyncCompletedHandler>(ref this.handler, updated, comparand);
                }
                while (current != comparand);
            }
        }
        #endregion

        #region Method
        #region Call backs

        /// <summary>
        /// Runs where BackgroundWorker raises ProgressChanged, which is the starting thread's
        /// synchronization context if it has one. The UploadedSignal is passed as the last
        /// argument; the end-of-pass call passes null there, which lets subscribers tell the two
        /// apart.
        /// </summary>
        private void executeChangesBgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (handler != null)
                handler(this, ErrorList, NotificationList, e.UserState as UploadedSignal);
        }

        #endregion

        #region Synchronization background workers

        #region Local Files Background Worker
        void localFilesBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            // Flagged rows are read before the folder scan, and doLFMetadataComparison then
            // classifies them, so it relies on this order.
            localChanges = DropBoxMetadataStore.GetChangedMetadataEntry();

            enumerateLFDirectory(storagePath);
            doLFMetadataComparison();
        }

        /// <summary>
        /// Decides the next stage. A stop request reports completion and ends the pass. A normal
        /// start (SoloStart false) goes on to the remote stage. A solo start skips the server scan
        /// and goes straight to execution. The IsBusy checks avoid RunWorkerAsync on a busy worker,
        /// which throws; if the remote worker is already busy, nothing is started.
        /// </summary>
        void localFilesBgEnumerator_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (stopRequested)
            {
                executeChangesBgWorker_RunWorkerCompleted(null, null);
                return;
            }
            if (!SoloStart)
            {
                if (!providerBgEnumerator.IsBusy)
                {
                    providerBgEnumerator.RunWorkerAsync();
                    return;
                }
            }
            else if (!executeChangesBgWorker.IsBusy)
            {
                executeChangesBgWorker.RunWorkerAsync();
            }
        }
        #endregion

        #region Remote Files Background work

        void bgEnumeratorRemote_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // A null root leaves remoteFiles and the remote lists as they were. The completed
                // handler still starts execution, which then applies only the local changes.
                root = service.GetRoot();
                if (root != null)
                {
                    remoteFiles = new List<DropBoxMetadataEntry>();
                    GetRemoteFolderDepthFirst(root, false);
                    CompareRemoteMetadata();
                }
            }
            catch
            {
                // Any exception from the root fetch, the walk or the comparison is reported as a
                // login error.
                ErrorList.Add(new SyncError(Constants.LoginError, CurrentProvider, Operation.Initialization, null));
                // The pass ends here: the execute stage does not start and report a second time.
                e.Cancel = true;
                executeChangesBgWorker_RunWorkerCompleted(null, null);
            }
        }

        void CompareRemoteMetadata()
        {
            DropBoxMetadataEntry entry = null;
            // Reloads the store's list so the lookups below see the rows as they are now.
            DropBoxMetadataStore.LoadOldMetadataList();
            foreach (var file in remoteFiles)
            {
                // Each server entry is looked up by its converted path. A missing row means a new
                // item. A row with a different Lmt or Length means a changed item; for example, a
                // server length of 120 against a stored 100 queues the file in changedRemoteFiles.
                entry = DropBoxMetadataStore.TryGetRow(file.RelativeName);
                if (entry == null)
                {
                    // The old path of an item the client moved is not a new server item.
                    if (DropBoxMetadataStore.TryGetMovedRow(file.RelativeName) == null)
                        newRemoteFiles.Add(file);
                }
                else if (entry.Lmt != file.Lmt || entry.Length != file.Length)
                {
                    changedRemoteFiles.Add(file);
                }
            }
            // Whatever the store holds that the walk did not return is treated as deleted on the
            // server.
            oldRemoteFiles = DropBoxMetadataStore.GetDeletedEntry(remoteFiles);
        }

        void bgEnumeratorRemote_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Cancelled is true only after a login failure in DoWork, which has already reported
            // completion. Skipping execution here prevents a second report.
            if (stopRequested)
                executeChangesBgWorker_RunWorkerCompleted(null, null);
            else if (!e.Cancelled && !executeChangesBgWorker.IsBusy)
            {
                executeChangesBgWorker.RunWorkerAsync();
            }
        }
        #endregion

        #region Execute Change Background Worker

        void executeChangesBgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (providerBgEnumerator != null)
            {
                providerBgEnumerator.Dispose();
            }
            if (localFilesBgEnumerator != null)
            {
                localFilesBgEnumerator.Dispose();
            }

            // Settles paths changed on both sides by keeping the later Lmt, and a tie goes to the
            // local copy. For example, local 200 against remote 150 drops the remote entry, so the
            // upload wins. Local 150 against remote 200 drops the local entry, so the download
            // wins.
            if (changedLocalFiles != null && changedRemoteFiles != null)
            {
                for (int i = 0; i < changedLocalFiles.Count; i++)
                {
                    for (int j = 0; j < changedRemoteFiles.Count; j++)
                    {
                        if (changedLocalFiles[i].RelativeName != changedRemoteFiles[j].RelativeName)
                            continue;
                        if (changedLocalFiles[i].Lmt >= changedRemoteFiles[j].Lmt)
                        {
                            changedRemoteFiles.Remove(changedRemoteFiles[j]);
                            // After the removal, the next remote entry has slid into slot j.
                            // Stepping back keeps the loop's j++ from skipping it.
                            j--;
                            continue;
                        }
                        else
                        {
                            changedLocalFiles.Remove(changedLocalFiles[i]);
                            // The next local entry now sits at i. Stepping back and breaking lets
                            // the outer loop test it against the whole remote list.
                            i--;
                            break;
                        }
                    }
                }
            }

            // Runs in this fixed order on the worker thread. Each step returns at once when its
            // list is null or empty.
            deleteToSP();
            deleteToLF();
            insertToSP();
            insertToLF();
            updateToSP();
            updateToLF();
            renameToLF();
            moveToSP();
            moveToLF();
        }

        /// <summary>
        /// Also called directly with null arguments by the stop and failure paths. In that case it
        /// runs on whatever thread made the call, including a worker thread. Subscribers get the
        /// final error and notification lists with no UploadedSignal.
        /// </summary>
        void executeChangesBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (handler != null)
            {
                handler(this, ErrorList, NotificationList, null);
            }
        }

        #endregion
        #endregion

        #region Clear changplists
        /// <summary>
        /// Must run before each pass: the stages Add to these lists, and the execute steps set
        /// several of them to null after use. It also clears any earlier stop request.
        /// </summary>
        protected override void clearAllChangeList()
        {
            stopRequested = false;
            newRemoteFiles = new List<DropBoxMetadataEntry>();
            newLocalFiles = new List<DropBoxMetadataEntry>();
            oldRemoteFiles = new List<DropBoxMetadataEntry>();
            oldLocalFiles = new List<DropBoxMetadataEntry>();
            moveRemoteFiles = new List<DropBoxMetadataEntry>();
            moveLocalFiles = new List<DropBoxMetadataEntry>();
            renameRemoteFiles = new List<DropBoxMetadataEntry>();

            changedRemoteFiles = new List<DropBoxMetadataEntry>();
            changedLocalFiles = new List<DropBoxMetadataEntry>();
        }
        #endregion

        #region Query Methods (To be called by CLR)
        public override void QueryFilesAndFolders(SyncFolder folder, StorageProvider provider, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders)
        {
            if (folder != null)
            {
                // A folder that belongs to another account or provider yields empty lists and no
                // store query.
                if (folder.Provider.AccountName != CurrentProvider.AccountName || folder.Provider.Name != CurrentProvider.Name)
                {
                    files = new List<SyncFile>();
                    folders = new List<SyncFolder>();
                    return;
                }
            }
            // A null provider counts as this engine's provider. Otherwise the provider is compared
            // with ==.
            if (provider == CurrentProvider || provider == null)
            {
                DropBoxMetadataStore.QueryFilesAndFolders(folder, category, out files, out folders);
            }
            else
            {
                files = new List<SyncFile>();
                folders = new List<SyncFolder>();
            }
        }

        public override long GetStorageSize()
        {
            // Reads the size from the store only; no server call is made.
            return DropBoxMetadataStore.GetTotalStorageSize();
        }

        public override void SearchFileAndFolder(string keyword, SyncFolder syncFolder, out List<SyncFile> syncFiles, out List<SyncFolder> syncFolders)
        {
            // Searches the store only, optionally limited to syncFolder.
            DropBoxMetadataStore.SearchFileAndFolderEntry(keyword, syncFolder, out syncFiles, out syncFolders);
        }

        public override string OpenFile(SyncFile syncFile, bool openWith)
        {
            string localPath, guid;
            // needsDownload means a fresh download into a new guid folder is needed. selected
            // means the new guid must be a synced one.
            bool needsDownload=false, selected=false;

            // The guid names the folder holding the local copy: storagePath/<guid> for a synced
            // guid, Temp/<guid> otherwise. Empty means there is no copy yet.
            guid = GetFileSyncGuid(syncFile);
            if (String.IsNullOrEmpty(guid)) // Scenario 1: Non-Synced GUID
            {
                localPath = Path.Combine(storagePath, Constants.Temp); ;
                needsDownload = true;
            }
            else
            {
                if (GuidManager.IsSyncGuid(guid)) // Scenario 2: Synced GUID
                {
                    if (Directory.Exists(Path.Combine(storagePath, guid)))
                    {
                        localPath = Path.Combine(storagePath, guid);
                        // The result is checked with File.Exists below, so a guid folder without
                        // its file still leads to a download.
                        localPath = GetFileInGuidFolder(localPath);
                    }
                    else
                    {
                        localPath = storagePath;
                        needsDownload = true;
                    }
                    selected = true;
                }
                else // Scenario 3: Non-Synced GUID but guid is not empty
                {
                    string path = Path.Combine(Path.Combine(storagePath, Constants.Temp), guid);
                    if (Directory.Exists(path))
                    {
                        localPath = Path.Combine(Path.Combine(storagePath, Constants.Temp), guid);
                        localPath = GetFileInGuidFolder(localPath);
                    }
                    else
                    {
                        localPath = Path.Combine(storagePath, Constants.Temp);
                        needsDownload = true;
                    }
                }
            }

            // Covers every scenario: when no file is found at the resolved path, a download is
            // forced. The base folder follows the synced flag, storagePath for synced and Temp
            // otherwise.
            if (!File.Exists(localPath))
            {
                needsDownload = true;
                localPath = selected ? storagePath : Path.Combine(storagePath, Constants.Temp);
            }

            // Each download gets a newly generated guid and folder rather than reusing an old one.
            // The store maps the file's path to that guid, and client metadata is written for the
            // new copy.
            if (needsDownload)
            {
                if (selected)
                {
                    guid = GuidManager.GenSyncedGuid();
                    localPath = Path.Combine(localPath, guid);
                }
                else
                {
                    guid = GuidManager.GenNonSyncedGuid();
                    localPath = Path.Combine(localPath, guid);
                }

                JoukuuUtility.CreateLocalFolder(localPath, false);
                localPath = Path.Combine(localPath, syncFile.FileName);
                // DownloadFile is given the target directory, and the file is expected to land
                // there under syncFile.FileName.
                service.DownloadFile(syncFile.FilePath, Path.GetDirectoryName(localPath));
                DropBoxMetadataStore.SetGuid(guid, syncFile.FilePath);

                ClientFileMetadataManager.SetMetadata(localPath, guid);
            }

            if (File.Exists(localPath))
            {
                // With openWith, RUNDLL32 runs shell32's OpenAs_RunDLL, which shows the Windows
                // "Open with" dialog for the file. Otherwise Process.Start opens the file with its
                // associated program.
                if (openWith)
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo("RUNDLL32.EXE");
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = true;
                    startInfo.WindowStyle = ProcessWindowStyle.Normal;
                    startInfo.Arguments = "shell32.dll,OpenAs_RunDLL " + localPath;
                    Process.Start(startInfo);
                }
                else
                {
                    Process.Start(localPath);
                }
            }
            // The path is returned even when no file exists there and nothing was opened.
            return localPath;
        }

        public override SyncFolder GetSyncFolder(string relativeName)
        {
            // Looks the folder up by its relative path in the store.
            return DropBoxMetadataStore.GetSyncFolder(relativeName);
        }

        public override SyncFile GetSyncFile(string relativeName)
        {
            // Loads every file row and searches it linearly by FilePath. Returns null when nothing
            // matches.
            return GetSyncFiles().Find((SyncFile x) => { return x.FilePath == relativeName; });
        }

        /// <summary>
        /// The folder itself and every file and folder below it.
        /// </summary>
        public override void GetAllSubFilesAndFolders(string relativeName, out List<SyncFile> subFiles, out List<SyncFolder> subFolders)
        {
            // The children come from the store. The folder itself is then put at index 0, so it
            // comes before its contents; it is omitted when the store has no such folder.
            DropBoxMetadataStore.GetChildrenOf(relativeName, out subFiles, out subFolders);
            SyncFolder folder = GetSyncFolder(relativeName);
            if (folder != null)
                subFolders.Insert(0, folder);
        }

        /// <summary>
        /// The files that have a local copy (a synced or a temp guid folder).
        /// </summary>
        public override List<SyncFile> GetGuidFiles()
        {
            // A non-empty GuidFolder marks a file that has a local copy.
            return GetSyncFiles().FindAll((SyncFile x) => { return !string.IsNullOrEmpty(x.GuidFolder); });
        }

        /// <summary>
        /// The destination is the target folder plus the item's own name; for example, "/a/b.txt"
        /// moved into "/c" becomes "/c/b.txt". Only the store is changed, and moveToSP later
        /// replays the move on the server.
        /// </summary>
        public override void ClientMoveFileAndFolder(string oldRelativeName, string destRelativeName)
        {
            // oldRelativeName is the obj's relativeName
            string destPath = Path.Combine(destRelativeName, Path.GetFileName(oldRelativeName)).Replace('\\', '/');
            DropBoxMetadataStore.MoveDropBoxEntry(oldRelativeName, destPath);
        }

        public override void ClientDeleteFileAndFolder(object obj)
        {
            // Deletion is only marked in the store. For a folder, the folder and every child row
            // the store returns are marked, and the next pass's deleteToSP applies them. Objects
            // of other types are ignored.
            if (obj is DropBoxSyncFolder)
            {
                var folder = obj as DropBoxSyncFolder;
                DropBoxMetadataStore.MarkDeleteDropBoxEntry(folder.FolderPath);

                List<SyncFile> childFileList;
                List<SyncFolder> childFolderList;
                DropBoxMetadataStore.GetChildrenOf(folder.FolderPath, out childFileList, out childFolderList);
                foreach (DropBoxSyncFile file in childFileList)
                {
                    DropBoxMetadataStore.MarkDeleteDropBoxEntry(file.FilePath);
                }
                foreach (DropBoxSyncFolder subFolder in childFolderList)
                {
                    DropBoxMetadataStore.MarkDeleteDropBoxEntry(subFolder.FolderPath);
                }
            }
            else if (obj is DropBoxSyncFile)
            {
                var delFile = obj as DropBoxSyncFile;
                DropBoxMetadataStore.MarkDeleteDropBoxEntry(delFile.FilePath);
            }
        }

        public override void UnSynchronizeFile(SyncFile syncFile)
        {
            var dropboxFile = syncFile as DropBoxSyncFile;
            // The guid is read before RemoveGuid clears it, because it is needed to find the
            // folder.
            var guid = DropBoxMetadataStore.GetFileSyncGuid(dropboxFile.FilePath);
            DropBoxMetadataStore.RemoveGuid(dropboxFile.FilePath);
            if (string.IsNullOrEmpty(guid))
                return;
            // Only storagePath/<guid> is checked. Deletion errors are swallowed, so the store
            // change stands even if the folder remains.
            var path = Path.Combine(storagePath, guid);
            if (Directory.Exists(path))
            {
                try
                {
                    JoukuuUtility.DeleteDirectory(path);
                }
                catch (Exception)
                {
                }
            } 
        }

        public override void ClientInsertFolder(string folderName, SyncFolder syncFolderWithoutTitle)
        {
            // An existing local directory is imported as a whole tree, and hidden directories are
            // skipped. Without a parent, the row path is "/" plus the folder name; for example,
            // "C:\x\Photos" becomes "/Photos".
            if (Directory.Exists(folderName))
            {
                if (JoukuuUtility.IsHidden(folderName)) return;
                string childPath = string.Empty;
                if (syncFolderWithoutTitle == null)
                {
                    childPath = "\\" + Path.GetFileName(folderName);
                    childPath = childPath.Replace('\\', '/');
                }
                else
                {
                    childPath = Path.Combine(syncFolderWithoutTitle.FolderPath, Path.GetFileName(folderName));
                    childPath = childPath.Replace('\\', '/');
                }
                // Recorded with the same flag pair as ClientInsertFile, the reverse of the pair
                // insertToLF uses for server items. NewModFolderDepthFirst then adds everything
                // below it.
                DropBoxMetadataStore.InsertDropBoxEntry(childPath, DateTime.Now.Ticks, 0, true, false, string.Empty, true, false, folderName);
                NewModFolderDepthFirst(folderName, childPath);
            }
            else
            {   
                //Create a folder
                var folderPath = Path.Combine(syncFolderWithoutTitle == null ? "/" : syncFolderWithoutTitle.FolderPath, folderName).Replace('\\','/');
                // Here folderName is a new name rather than an existing path. Only a store row is
                // created, and no local directory.
                DropBoxMetadataStore.InsertDropBoxEntry(folderPath, DateTime.Now.Ticks, 0, true, false, string.Empty, true, false, string.Empty);
            }
        }

        public override System.IO.Stream GetServerStream(string key)
        {
            try
            {
                // The key is a server path. Its directory part, with slashes normalized, selects
                // the folder and its file name selects the entry.
                string filename = Path.GetFileName(key);
                ICloudDirectoryEntry folder = service.GetFolder((Path.GetDirectoryName(key)).Replace('\\', '/'));
                MemoryStream stream = new MemoryStream();
                service.DownloadFile(filename, folder, stream);
                // The whole file is held in memory. The position is rewound so the caller reads
                // from byte 0.
                stream.Position = 0;
                return stream;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public override void ClearTempFolder()
        {
            //Delete expired staging guid directories
            string tempPath = JoukuuUtility.Combine(storagePath, Constants.Temp);
            // Each subfolder of Temp is named by a guid.
            string[] dirArray = Directory.GetDirectories(tempPath);

            foreach (var dir in dirArray)
            {
                {
                    bool _deleteDir = false;
                    long dirLocalModTicks = 0;
                    long dirMetadataModTicks = 0;
                    long dirMetadataLenInt = 0;
                    string guid = Path.GetFileName(dir);
                    string[] localGuidFiles = Directory.GetFiles(dir);

                    // If there is no metadata file
                    if (!File.Exists(Path.Combine(dir, guid) + JoukuuUtility.MarkerSuffix))
                    {
                        // Without its hidden marker file the folder cannot be matched
                        // against recorded ticks, so it is removed.
                        _deleteDir = true;
                    }

                    foreach (string localFilePath in localGuidFiles)
                    {
                        // The last visible file enumerated sets the local ticks. A folder with no
                        // visible file keeps 0 and is therefore always deleted.
                        if (!JoukuuUtility.IsHidden(localFilePath))
                        {
                            FileInfo localGuidFile = new FileInfo(localFilePath);
                            dirLocalModTicks = localGuidFile.LastWriteTime.Ticks;
                        }

                        // The marker is the hidden file named guid plus MarkerSuffix. Its recorded
                        // ticks are what the local time is compared against.
                        if ((JoukuuUtility.IsHidden(localFilePath) &&
                            Path.GetFileName(localFilePath) == Path.GetFileName(dir) + JoukuuUtility.MarkerSuffix))
                        {
                            ClientFileMetadataManager.GetMetadata(localFilePath, out dirMetadataLenInt, out dirMetadataModTicks);
                        }
                    }

                    // A copy not written since its ticks were recorded is unedited and can go. For
                    // example, recorded 500 against local 500 deletes the folder, while local 600
                    // keeps it for the next upload.
                    if (dirLocalModTicks <= dirMetadataModTicks)
                    {
                        _deleteDir = true;
                    }

                    if (_deleteDir)
                    {
                        try
                        {
                            // The guid is removed from the store only after the folder is gone. An
                            // IOException leaves both the folder and the mapping in place.
                            JoukuuUtility.DeleteDirectory(dir);
                            var file = DropBoxMetadataStore.TryGetRowWithGuid(guid);
                            if (file != null)
                                DropBoxMetadataStore.RemoveGuid(file.RelativeName);
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }
        }
        #endregion

        #region IServiceFunctions

        public override void ClientInsertFile(string localAbsoluteName, string destAbsoluteName)
        {
            FileInfo fileInfo = new FileInfo(localAbsoluteName);
            // destAbsoluteName is the server folder. The row takes the local file's write ticks
            // and length and keeps the local path, which is what the later upload reads from.
            DropBoxMetadataStore.InsertDropBoxEntry(Path.Combine(destAbsoluteName, fileInfo.Name).Replace('\\', '/'),
                                                    fileInfo.LastWriteTime.Ticks,
                                                    fileInfo.Length,
                                                    false,
                                                    false,
                                                    string.Empty,
                                                    true,
                                                    false,
                                                    localAbsoluteName);
        }

        public override string GetFileSyncGuid(SyncFile syncFile)
        {
            // The cast throws for any SyncFile that is not a DropBoxSyncFile.
            return DropBoxMetadataStore.GetFileSyncGuid(((DropBoxSyncFile)syncFile).FilePath);
        }

        public override void SynchronizeFile(SyncFile syncFile)
        {
            BackgroundWorker worker = new BackgroundWorker();
            // Rescans the remote tree, then loads the content of the matching server entry into
            // syncFile.ServerStream. A login failure is reported, but the rest of the handler
            // still runs.
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
                {
                    try
                    {
                        // This local root is separate from the field, so the sync stages are
                        // unaffected. The walk does replace the shared remoteFiles list, though.
                        ICloudDirectoryEntry root = service.GetRoot();
                        if (root != null)
                        {
                            remoteFiles = new List<DropBoxMetadataEntry>();
                            GetRemoteFolderDepthFirst(root, true);
                        }
                    }
                    catch
                    {
                        ErrorList.Add(new SyncError(Constants.LoginError, CurrentProvider, Operation.Initialization, null));
                        executeChangesBgWorker_RunWorkerCompleted(null, null);
                    }
                    // When no server entry matches, ServerStream is left unchanged. The caller
                    // gets no completion signal from this worker.
                    foreach (var file in remoteFiles)
                    {
                        if (file.RelativeName == syncFile.FilePath)
                        {
                            ICloudDirectoryEntry folder = service.GetFolder(Path.GetDirectoryName(file.RelativeName).Replace('\\', '/'));
                            MemoryStream memoryStream = new MemoryStream();
                            service.DownloadFile(Path.GetFileName(file.RelativeName), folder, memoryStream);
                            memoryStream.Position = 0;
                            syncFile.ServerStream = memoryStream;
                            break;
                        }
                    }
                    // Reloads the store's full view.
                    DropBoxMetadataStore.LoadOldMetadataList();
                };
            worker.RunWorkerAsync();
        }

        public override List<SyncFolder> GetSyncFolders(SyncFolder selectedFolder)
        {
            if (selectedFolder == null)
            {
                // With no folder selected, the top layer under "/" is returned.
                return DropBoxMetadataStore.GetLayerSyncFolders("/");
            }
            else
            {
                return DropBoxMetadataStore.GetLayerSyncFolders(((DropBoxSyncFolder)selectedFolder).FolderPath);
            }
        }

        public override List<SyncFile> GetSyncFiles()
        {
            // Every file row in the store, used by GetSyncFile and GetGuidFiles.
            return DropBoxMetadataStore.GetAllSyncFiles();
        }
        #endregion

        #region IServiceInit
        protected override bool InitializeService()
        {
            bool isInitialized = false;
            service = new CloudStorage();
            credentials = new DropBoxCredentials();
            credentials.ConsumerKey = appKey;
            credentials.ConsumerSecret = appSecret;
            configuration = DropBoxConfiguration.GetStandardConfiguration();

            // Up to three attempts. An attempt without a cached token first logs in with the
            // password, or reads the token from the session stream, and then opens the service
            // with the token. For example, a bad session stream fails attempt 1, and attempt 2
            // logs in with the password.
            for (int attempt = 3; attempt > 0; attempt--)
            {
                try
                {
                    if (securityToken == null)
                    {
                        if (session == null)
                        {
                            credentials.UserName = CurrentProvider.AccountName;
                            credentials.Password = password;
                            securityToken = service.Open(configuration, credentials);

                            // A successful password login saves the account together with its
                            // serialized token through SecurityManager, in a folder under local
                            // application data.
                            if (securityToken != null)
                            {
                                SecurityManager secManager = new SecurityManager(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\NorvavexCloud");
                                secManager.UpdateAccount(CurrentProvider.AccountName, password, CurrentProvider, JoukuuUtility.GetByte(service.SerializeSecurityToken(securityToken)));
                            }
                        }
                        else
                        {
                            // The stream is flushed and rewound so deserialization starts at its
                            // first byte.
                            session.Flush();
                            session.Position = 0;
                            securityToken = service.DeserializeSecurityToken(session, configuration);
                        }
                    }
                    service.Open(configuration, securityToken);
                    isInitialized = true;
                }
                catch
                {
                    // Clearing both the token and the stream makes the next attempt fall back to a
                    // fresh password login.
                    securityToken = null;
                    session = null;
                    continue;
                }
                break;
            }
            // After three failures, a login error is recorded and SyncCompleted is raised before
            // returning false.
            if (!isInitialized)
            {
                ErrorList.Add(new SyncError(Constants.LoginError, CurrentProvider, Operation.Initialization, null));
                executeChangesBgWorker_RunWorkerCompleted(null, null);
                return false;
            }
            return true;
        }

        public override void UpdateCredential(string password)
        {
            // Used only at the next password login. A cached token stays in use until an attempt
            // fails.
            this.password = password;
        }
        #endregion

        #region IService

        public override void CloseMetadataConnection()
        {
            // Closes the store's connection.
            DropBoxMetadataStore.CloseStoreConnection();
        }

        #endregion

        #region Sync
        public override void StartSync()
        {
            // Starts only when no worker is busy. It resets the lists, errors and notifications;
            // with SoloStart false, the pass includes the remote scan.
            if (!GetBackgroundWorkerIsBusy())
            {
                clearAllChangeList();
                SoloStart = false;
                ErrorList = new List<SyncError>();
                NotificationList = new List<Notification>();
                initiateSyncWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Ends the running pass once its current stage is done; SyncCompleted fires with the
        /// errors so far and the changes not yet applied wait for the next pass.
        /// </summary>
        public override void StopSync()
        {
            // Read only by the completed handlers, so a stage that is running is never
            // interrupted.
            stopRequested = true;
        }

        protected override void enumerateLFDirectory(string directory)
        {
            Thread.Sleep(500);
            // Replaces the list on every scan. The store is reloaded so the guid lookups below see
            // current rows.
            changedLocalFiles = new List<DropBoxMetadataEntry>();
            DropBoxMetadataStore.LoadOldMetadataList();

            // Scans storagePath itself, not the directory argument. The Temp and Local folders are
            // skipped there because Temp is scanned separately below.
            string[] dirArray = Directory.GetDirectories(storagePath);

            foreach (var dir in dirArray)
            {
                if (string.Compare(Path.GetFileName(dir), Constants.Temp, true) != 0 &&
                   string.Compare(Path.GetFileName(dir), Constants.Local, true) != 0)
                {
                    var file = isFileUpdated(dir);
                    if (file != null)
                    {
                        // The guid is the name of the folder holding the edited file. Files whose
                        // guid or row is unknown are skipped.
                        string relativeName = DropBoxMetadataStore.GetRelativeNameByGuid(Path.GetFileName(Path.GetDirectoryName(file.FullName)));
                        if (relativeName != null)
                        {
                            var entry = DropBoxMetadataStore.TryGetRow(relativeName);
                            // The entry keeps the row's id and flags but takes the file's ticks,
                            // length and full path. The conflict check compares those ticks, and
                            // the upload reads that path.
                            if (entry != null)
                                changedLocalFiles.Add(new DropBoxMetadataEntry(entry.Id, relativeName, file.LastWriteTime.Ticks, file.Length, false, entry.IsShared, entry.IsDeleted, entry.OnServer, file.FullName, entry.IsMoved));
                        }
                    }
                }
            }

            string[] subdirArray = Directory.GetDirectories(Path.Combine(storagePath, Constants.Temp));

            foreach (var subdir in subdirArray)
            {
                var file = isFileUpdated(subdir);
                if (file != null)
                {
                    string relativeName = DropBoxMetadataStore.GetRelativeNameByGuid(Path.GetFileName(Path.GetDirectoryName(file.FullName)));
                    if (relativeName != null)
                    {
                        var entry = DropBoxMetadataStore.TryGetRow(relativeName);
                        if (entry != null)
                        {
                            changedLocalFiles.Add(new DropBoxMetadataEntry(entry.Id, relativeName, file.LastWriteTime.Ticks, file.Length, false, entry.IsShared, entry.IsDeleted, entry.OnServer, file.FullName, entry.IsMoved));
                        }
                    }
                }
            }
        }

        protected override void doLFMetadataComparison()
        {
            // Precedence is deleted, then not on server, then moved. For example, a folder added
            // and then deleted before any sync has IsDeleted set, so it goes to oldLocalFiles, and
            // deleteToSP drops its row without a server call.
            foreach (var entry in localChanges)
            {
                if (entry.IsDeleted)
                {
                    oldLocalFiles.Add(entry);
                }
                else if (!entry.OnServer)
                {
                    newLocalFiles.Add(entry);
                }
                else if (entry.IsMoved)
                {
                    moveLocalFiles.Add(entry);
                }
            }
        }
        #endregion

        #region Execute Changes
        protected override void insertToLF()
        {
            if (newRemoteFiles == null || newRemoteFiles.Count == 0)
            {
                return;
            }
            foreach (var file in newRemoteFiles)
            {
                // Only a row is recorded, with no download. Content is fetched later by OpenFile
                // or updateToLF.
                DropBoxMetadataStore.InsertDropBoxEntry(file.RelativeName, file.Lmt, file.Length, file.IsFolder, file.IsShared, string.Empty, false, true, string.Empty);
            }
            // Setting the list to null after use makes a second call in the same pass do nothing.
            newRemoteFiles = null;
        }

        protected override void insertToSP()
        {
            if (newLocalFiles == null || newLocalFiles.Count == 0)
            {
                return;
            }
            // Shortest paths first, and all folders are created in this first loop before any
            // upload, so each parent exists before anything goes into it.
            newLocalFiles.Sort(PathComparison);
            foreach (var file in newLocalFiles)
            {
                if (file.IsFolder)
                {
                    try
                    {
                        var remFolder = service.CreateFolder(file.RelativeName);
                        if (remFolder != null)
                        {
                            // Flags are reset and the server's ticks and length stored, so the
                            // next remote comparison sees no change. A failure leaves the row's
                            // flags as they were.
                            DropBoxMetadataStore.ResetFlags(file.RelativeName);
                            DropBoxMetadataStore.UpdateDropBoxEntry(file.RelativeName, remFolder.Modified.Ticks, remFolder.Length, true);
                        }
                        
                    }
                    catch (Exception)
                    {
                        ErrorList.Add(new SyncError(Constants.CreateFolder, CurrentProvider, Operation.Create, file.ClientPath));
                    }
                }
            }
            foreach (var file in newLocalFiles)
            {
                if (!file.IsFolder)
                {
                    try
                    {
                        // Backslashes from Path.GetDirectoryName are turned back into web slashes
                        // to name the server folder.
                        string parentPath = Path.GetDirectoryName(file.RelativeName).Replace(Constants.BackSlash, Constants.WEB_SLASH);
                        var remFile = service.UploadFile(file.ClientPath, service.GetFolder(parentPath));
                        if (remFile != null)
                        {
                            DropBoxMetadataStore.ResetFlags(file.RelativeName);
                            DropBoxMetadataStore.UpdateDropBoxEntry(file.RelativeName, remFile.Modified.Ticks, remFile.Length, true);
                            // One progress report per uploaded file, carrying its path.
                            executeChangesBgWorker.ReportProgress(0, new UploadedSignal(file.RelativeName, true));
                        }
                    }
                    catch (Exception e)
                    {
                        ErrorList.Add(new SyncError(Constants.UploadFailedError + e.Message, CurrentProvider, Operation.Create, file.RelativeName));
                    }
                }
            }
            newLocalFiles = null;
        }

        protected override void updateToLF()
        {
            if (changedRemoteFiles == null || changedRemoteFiles.Count == 0)
            {
                return;
            }

            // Sorting and then reversing puts deeper paths ahead of their parents.
            changedRemoteFiles.Sort(relativeNameComparison);
            changedRemoteFiles.Reverse();

            foreach (var file in changedRemoteFiles)
            {
                string guid = DropBoxMetadataStore.GetFileSyncGuid(file.RelativeName);
                // Only files with a local copy are downloaded, into the folder their guid names.
                // Files without a guid just get their row updated.
                if (!string.IsNullOrEmpty(guid))
                {
                    // A synced copy lives in storagePath/<guid>, a temp copy in Temp/<guid>.
                    string guidPath = GuidManager.IsSyncGuid(guid) ? Path.Combine(storagePath, guid) : Path.Combine(Path.Combine(storagePath, Constants.Temp), guid);
                    if (!Directory.Exists(guidPath))
                    {
                        Directory.CreateDirectory(guidPath);
                    }
                    string absolutePath = Path.Combine(guidPath, Path.GetFileName(file.RelativeName));
                    try
                    {
                        service.DownloadFile(file.RelativeName, Path.GetDirectoryName(absolutePath));
                        FileInfo tempfile = new FileInfo(absolutePath);
                        if (tempfile != null)
                        {
                            // The row takes the server Lmt and Length, so the next comparison sees
                            // no change. The client metadata for the guid is refreshed from the
                            // new file.
                            DropBoxMetadataStore.UpdateDropBoxEntry(file.RelativeName, file.Lmt, file.Length, true);
                            ClientFileMetadataManager.UpdateMetadata(guid, absolutePath);
                        }
                        else
                        {
                            ErrorList.Add(new SyncError(Constants.DownloadFailedError, CurrentProvider, Operation.InternalIOExceptionError, file.RelativeName));
                        }
                    }
                    catch (Exception)
                    {
                        ErrorList.Add(new SyncError(Constants.DownloadFailedError, CurrentProvider, Operation.InternalIOExceptionError, file.RelativeName));
                    }
                }
                else
                {
                    DropBoxMetadataStore.UpdateDropBoxEntry(file.RelativeName, file.Lmt, file.Length, true);
                }
            }
            changedRemoteFiles = null;
        }

        protected override void updateToSP()
        {
            if (changedLocalFiles == null || changedLocalFiles.Count == 0)
            {
                return;
            }
            foreach (var file in changedLocalFiles)
            {
                try
                {
                    // Uploads into the parent folder of the relative path.
                    var remFile = service.UploadFile(file.ClientPath, Path.GetDirectoryName(file.RelativeName).Replace('\\', '/'));
                    if (remFile != null)
                    {
                        // The stored Lmt and Length are read back from the server after the
                        // upload, not taken from the local file, so the next remote comparison
                        // sees no change.
                        var serverFile = service.GetFile(file.RelativeName, null);
                        ClientFileMetadataManager.UpdateMetadata(DropBoxMetadataStore.GetFileSyncGuid(file.RelativeName), file.ClientPath);
                        DropBoxMetadataStore.UpdateDropBoxEntry(file.RelativeName, serverFile.Modified.Ticks, serverFile.Length, true);
                    }
                }
                catch (Exception)
                {
                    ErrorList.Add(new SyncError(Constants.ServerUploadFailError, CurrentProvider, Operation.Update, file.RelativeName));
                }
            }
            changedLocalFiles = null;
        }

        protected override void deleteToLF()
        {
            if (oldRemoteFiles == null || oldRemoteFiles.Count == 0)
            {
                return;
            }

            // Reversed name order removes children before their parent folder.
            oldRemoteFiles.Sort(relativeNameComparison);
            oldRemoteFiles.Reverse();

            foreach (var file in oldRemoteFiles)
            {
                try
                {
                    // Only the store row is removed; local guid folders are left in place.
                    DropBoxMetadataStore.DeleteDropBoxEntry(file.RelativeName);
                }
                catch (Exception ex)
                {
                    ErrorList.Add(new SyncError(ex.Message, CurrentProvider, Operation.Delete, file.RelativeName));
                }
            }
        }

        protected override void deleteToSP()
        {
            if (oldLocalFiles == null || oldLocalFiles.Count == 0)
            {
                return;
            }

            oldLocalFiles.Sort(relativeNameComparison);
            oldLocalFiles.Reverse();
            foreach (var file in oldLocalFiles)
            {
                bool deleted;
                try
                {
                    // Rows that never reached the server need no server call and are simply
                    // dropped.
                    if (!file.OnServer)
                    {
                        deleted = true;
                    }
                    else
                    {
                        // When the server reports false, the row is kept.
                        deleted = service.DeleteFileSystemEntry(file.RelativeName);
                    }
                    if (deleted)
                    {
                        DropBoxMetadataStore.DeleteDropBoxEntry(file.RelativeName);
                    }
                }
                catch (Exception ex)
                {
                    ErrorList.Add(new SyncError(ex.Message, CurrentProvider, Operation.Server, file.RelativeName));
                }
            }
        }

        protected override void renameToLF()
        {
            if (renameRemoteFiles == null || renameRemoteFiles.Count == 0)
            {
                return;
            }
        }

        protected override void renameToSP()
        {
        }

        protected override void moveToLF()
        {
            if (moveRemoteFiles == null || moveRemoteFiles.Count == 0)
            {
                return;
            }
        }

        protected override void moveToSP()
        {
            if (moveLocalFiles == null || moveLocalFiles.Count == 0)
            {
                return;
            }
            // Sorted by name in ascending order.
            moveLocalFiles.Sort(relativeNameComparison);
            bool success;
            foreach (var file in moveLocalFiles)
            {
                try
                {
                    // The item is moved from its original path into the parent folder of its new
                    // path, keeping its name; for example, "/a/x.txt" recorded as "/b/x.txt" is
                    // moved into "/b".
                    success = service.MoveFileSystemEntry(file.OriRelativeName, Path.GetDirectoryName(file.RelativeName).Replace('\\', '/'));
                    if (success)
                    {
                        // After a successful move, the flags and the stored original name are
                        // cleared, so the move is not replayed.
                        DropBoxMetadataStore.ResetFlags(file.RelativeName);
                        DropBoxMetadataStore.RemoveOriRelativeName(file.RelativeName, file.IsFolder);
                    }
                }
                catch (Exception)
                {
                    ErrorList.Add(new SyncError(Constants.RenameFailError, CurrentProvider, Operation.Move, file.RelativeName));
                }
            }
        }

        protected override void SetProxySetting(System.Net.WebProxy webProxy)
        {
            // The host and port come from the proxy's Uri and are joined, then split again at ':'.
            var proxyUri = webProxy.Address.Host + ":" + webProxy.Address.Port;
            var proxyArgs = proxyUri.Split(':');

            if (proxyArgs.Length < 2)
                throw new System.Exception("Invalid uri for proxy server");

            int proxyPort;
            // A port that does not parse leaves the proxy unset and raises no error.
            // SetProxySettings is applied to the SharpBox WebRequestManager singleton, so it
            // covers every request that manager makes.
            if (Int32.TryParse(proxyArgs[1], out proxyPort))
            {
                AppLimit.CloudComputing.SharpBox.Common.Net.Web.WebRequestManager.Instance.SetProxySettings(proxyArgs[0], proxyPort, webProxy.Credentials);
            }
        }

        private void GetRemoteFolderDepthFirst(ICloudDirectoryEntry folder, bool isShared) //Depth first search
        {
            // Each folder is added before the walk recurses into it, so parents precede their
            // children in remoteFiles.
            foreach (var file in folder)
            {
                if (file is ICloudDirectoryEntry)
                {
                    // A folder counts as shared when its parent is shared or when its JSON type
                    // equals one of the two root constants. The flag is then passed down to
                    // everything below it.
                    var type = file.GetPropertyValue(Constants.JSON_TYPE) as String;
                    var isSharedFolder = false;
                    if (isShared)
                    {
                        isSharedFolder = true;
                    }
                    else if (type == Constants.ROOT_String || type == Constants.ROOT_SANDBOX)
                    {
                        isSharedFolder = true;
                    }

                    remoteFiles.Add(new DropBoxMetadataEntry(null, Convert(file.GetPropertyValue(Constants.JSON_PATH)), file.Modified.Ticks, file.Length, true, isSharedFolder, false, true, string.Empty, false));
                    GetRemoteFolderDepthFirst((file as ICloudDirectoryEntry), isSharedFolder);
                }
                else
                {
                    // Files take their parent folder's shared flag. Every walked entry is marked
                    // as on the server, with no id and no client path.
                    remoteFiles.Add(new DropBoxMetadataEntry(null, Convert(file.GetPropertyValue(Constants.JSON_PATH)), file.Modified.Ticks, file.Length, false, isShared, false, true, string.Empty, false));
                }
            }
        }

        // Rebuilds a remote path with illegal characters removed from each segment
        private string Convert(string path)
        {
            // Each segment between '/' separators is cleaned with RemoveIllegalChar and written
            // through PathSegmentFormat. The final character of the joined result is then removed.
            string[] segments = path.Split('/');
            StringBuilder builder = new StringBuilder();
            foreach (string segment in segments)
            {
                builder.AppendFormat(Constants.PathSegmentFormat, JoukuuUtility.RemoveIllegalChar(segment));
            }
            builder.Remove(builder.Length - 1, 1);
            return builder.ToString();
        }

        // Depth-first insertion of a local folder tree into the metadata store
        private void NewModFolderDepthFirst(string dir, string prefixPath)
        {
            // Subfolders are imported recursively before this folder's files, and hidden entries
            // are skipped.
            string[] dirArray = Directory.GetDirectories(dir);

            foreach (var d in dirArray)
            {
                if (!JoukuuUtility.IsHidden(d))
                {
                    string tempPath = Path.Combine(prefixPath, Path.GetFileName(d)).Replace('\\', '/');
                    // Folders get the current time and length 0; files get their write time and
                    // length. Every row keeps its local path for the later upload.
                    DropBoxMetadataStore.InsertDropBoxEntry(tempPath, DateTime.Now.Ticks, 0, true, false, string.Empty, true, false, d);
                    NewModFolderDepthFirst(d, tempPath);
                }
            }

            string[] fileArray = Directory.GetFiles(dir);

            foreach (var f in fileArray)
            {
                if (!JoukuuUtility.IsHidden(f))
                {
                    string tempPath = Path.Combine(prefixPath, Path.GetFileName(f)).Replace('\\', '/');
                    FileInfo info = new FileInfo(f);
                    DropBoxMetadataStore.InsertDropBoxEntry(tempPath, info.LastWriteTime.Ticks, info.Length, false, false, string.Empty, true, false, f);
                }
            }
        }
        #endregion
        #endregion

    }
}
