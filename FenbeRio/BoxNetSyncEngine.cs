/*
 * Keeps a local folder tree and a per-account metadata store (a .sdf file) in step with a Box
 * account through the BoxSync client. A pass runs as a chain of BackgroundWorkers. The local
 * worker reads changed store rows and scans guid folders on disk. The provider worker reads the
 * server tree and compares it with the store, and it is skipped when SoloStart is set. The execute
 * worker applies the nine change lists in a fixed order, then SyncCompleted is raised. The lf
 * lists hold server changes to bring into the store and local copies, the sp lists hold local
 * changes for the server, and clearAllChangeList must refill them before each pass because each
 * apply step sets its list to null.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Data.SqlServerCe;
using System.Data;

namespace FenbeRio
{
    public class BoxNetSyncEngine : BaseSyncEngine
    {
        /// <summary>
        /// Set by subInsertCompleted after each counted insert; insertToSP resets it before a
        /// batch.
        /// </summary>
        AutoResetEvent m_ChangesCommittedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by subInsertCompleted once itemsInsertedSoFar reaches insertsCount, meaning every
        /// counted insert has finished; insertToSP resets it before a batch.
        /// </summary>
        AutoResetEvent m_AllChangesCommittedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Built by InitializeService; every server call in this class goes through it, so none of
        /// them works before initialization has succeeded.
        /// </summary>
        private BoxSync.Core.BoxManager boxClient;
        /// <summary>
        /// Auth token used by the Box client and in download URLs; InitializeService fetches a new
        /// one when it is empty and clears it after a TimestampInvalid reply.
        /// </summary>
        private string token;
        public BoxNetMetadataStore BoxNetMetadataStore;
        /// <summary>
        /// Flat list of every server folder and file, rebuilt by getSPMetadata in each pass;
        /// doSPMetadataComparison and GetDeletedEntry read it.
        /// </summary>
        List<BoxNetMetadataEntry> dataEntry;
        /// <summary>
        /// Store rows reported as changed locally, read at the start of the local scan and split
        /// into sp lists by doLFMetadataComparison.
        /// </summary>
        List<BoxNetMetadataEntry> changedEntries;
        /// <summary>
        /// The lf lists carry server-side changes to apply to the store and local copies; the sp
        /// lists carry local changes to send to the server. Each apply method sets its list to null
        /// when done, and clearAllChangeList recreates all nine.
        /// </summary>
        private List<BoxNetMetadataEntry> lfInserts;
        List<BoxNetMetadataEntry> lfChanges;
        List<BoxNetMetadataEntry> lfDeletes;
        List<BoxNetMetadataEntry> lfRenameChanges;
        List<BoxNetMetadataEntry> lfMoveChanges;
        List<BoxNetMetadataEntry> spInserts;
        List<BoxNetMetadataEntry> spChanges;
        List<BoxNetMetadataEntry> spDeletes;
        List<BoxNetMetadataEntry> spMoveChanges;
        /// <summary>
        /// insertCount, itemsInsertedSoFar and insertsCount are the counters subInsertCompleted
        /// works with; insertToSP seeds them before uploading.
        /// </summary>
        private int insertCount;
        private int itemsInsertedSoFar = 0;
        private int insertsCount = 0;
        private IWebProxy webProxy;
        /// <summary>
        /// Set by StopSync and checked by the local and provider completion handlers before they
        /// start the next worker; cleared again by clearAllChangeList.
        /// </summary>
        private bool stopRequested;
        /// <summary>
        /// Only paths, the store and the worker wiring are set up here; no server call is made
        /// until InitializeService builds boxClient. For localPath "C:\d", provider name "P" and
        /// account "a", storagePath becomes "C:/d/Sync/P/a" because backslashes are turned into
        /// forward slashes, while metadataPath keeps the platform separators.
        /// </summary>
        public BoxNetSyncEngine(string localPath, StorageProvider provider, string password, string token)
        {
            this.token = token;
            CurrentProvider = provider;
            storagePath = Path.Combine(Path.Combine(localPath, "Sync"), Path.Combine(CurrentProvider.Name, CurrentProvider.AccountName)).Replace('\\', '/');
            this.password = password;

            // open store object instance
            metadataPath = Path.Combine(Path.Combine(localPath, "Jounndr"), provider.Name + "." + provider.AccountName + ".sdf");
            // The store is opened on a file named from provider name and account, so each account
            // keeps its own metadata.
            BoxNetMetadataStore = new BoxNetMetadataStore(metadataPath, CurrentProvider);

            // Three workers form a pass: local scan, server scan, then execute; each completion
            // handler decides whether the next one starts.
            localFilesBgEnumerator = new BackgroundWorker();
            localFilesBgEnumerator.DoWork +=
                new DoWorkEventHandler(localFilesBgEnumerator_DoWork);
            localFilesBgEnumerator.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(localFilesBgEnumerator_RunWorkerCompleted);

            providerBgEnumerator = new BackgroundWorker();
            providerBgEnumerator.DoWork +=
                new DoWorkEventHandler(providerBgEnumerator_DoWork);
            providerBgEnumerator.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(providerBgEnumerator_RunWorkerCompleted);

            executeChangesBgWorker = new BackgroundWorker();
            executeChangesBgWorker.DoWork +=
                new DoWorkEventHandler(executeChangesBgWorker_DoWork);
            executeChangesBgWorker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(executeChangesBgWorker_RunWorkerCompleted);
            // ProgressChanged goes to the handler that raises SyncCompleted. Each ReportProgress
            // from insertToSP therefore reaches listeners early, carrying the UploadedSignal as
            // UserState.
            executeChangesBgWorker.ProgressChanged +=
                new ProgressChangedEventHandler(executeChangesBgWorker_ProgressChanged);
            // Without this flag ReportProgress throws InvalidOperationException, so every upload
            // signal sent from insertToSP depends on it.
            executeChangesBgWorker.WorkerReportsProgress = true;
            // The "tmp" folder must exist up front. The local scan and ClearTempFolder list it, and
            // OpenFile downloads non-synced files into it.
            JoukuuUtility.CreateLocalFolder(Path.Combine(storagePath, "tmp"), false);
        }

        /// <summary>
        /// Raised at the end of a pass with a null signal, on the failure and stop paths, and once
        /// per successful insert from insertToSP through ProgressChanged.
        /// </summary>
        public override event BaseSyncEngine.SyncCompletedHandler SyncCompleted;

        void executeChangesBgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // e.UserState is the UploadedSignal handed to ReportProgress; the as-cast yields null
            // for anything else.
            this.SyncCompleted(this, base.ErrorList, base.NotificationList, e.UserState as UploadedSignal);
        }

        /// <summary>
        /// The order matters: changedEntries must be read before doLFMetadataComparison splits it,
        /// and the disk scan adds to spChanges, which clearAllChangeList must already have created
        /// or the Add throws NullReferenceException.
        /// </summary>
        void localFilesBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            changedEntries = BoxNetMetadataStore.GetChangedMetadataEntry();
            enumerateLFDirectory(storagePath);
            doLFMetadataComparison();
        }

        void localFilesBgEnumerator_RunWorkerCompleted(
            object sender, RunWorkerCompletedEventArgs e)
        {
            // A stop ends the pass here: SyncCompleted is raised directly and neither the server
            // scan nor the execute worker runs, so the collected changes are not applied.
            if (stopRequested)
            {
                executeChangesBgWorker_RunWorkerCompleted(null, null);
                return;
            }
            // With SoloStart the server tree is not read, so the lf lists stay empty and only
            // local changes are sent; otherwise the server scan runs and its own completion
            // handler starts the execute worker.
            if (!SoloStart)
            {
                // IsBusy guards against RunWorkerAsync throwing InvalidOperationException while
                // the worker is still running.
                if (!providerBgEnumerator.IsBusy)
                {
                    providerBgEnumerator.RunWorkerAsync();
                }
            }
            else
            {
                if (!executeChangesBgWorker.IsBusy)
                {
                    executeChangesBgWorker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// The scan starts from storagePath and then covers its tmp folder too. Each subfolder is a
        /// guid folder holding a local copy, and the guid folder name maps back to a server id
        /// through the store.
        /// </summary>
        protected override void enumerateLFDirectory(string directory)
        {
            System.Threading.Thread.Sleep(500);
            string[] directories = Directory.GetDirectories(storagePath);

            foreach (string dir in directories)
            {
                // tmp is handled by the second loop below; the comparison ignores case, so "TMP"
                // or "Temp" are skipped as well.
                if (String.Compare(Path.GetFileName(dir), "tmp", true) == 0 || String.Compare(Path.GetFileName(dir), "temp", true) == 0)
                    continue;

                // A non-null result is a local copy that counts as edited and is queued for
                // upload.
                System.IO.FileInfo file = isFileUpdated(dir);
                if (file != null)
                {
                    // The guid is the name of the file's parent folder; with no matching id, or no
                    // store row, the file is skipped rather than uploaded.
                    string id = BoxNetMetadataStore.GetIdByGuid(Path.GetFileName(Path.GetDirectoryName(file.FullName)));
                    if (id == null)
                        continue;
                    BoxNetMetadataEntry entry = BoxNetMetadataStore.TryGetRow(id);
                    if (entry == null)
                        continue;
                    // The queued entry takes parent, shared, deleted, on-server and moved state
                    // from the store row and the time, name and full path from disk; updateToSP
                    // overwrites the server file with this id.
                    spChanges.Add(new BoxNetMetadataEntry(id, entry.DirId, file.LastWriteTime.Ticks, file.Name, false, entry.IsShared, entry.IsDeleted, entry.OnServer, file.FullName, entry.IsMoved));
                }

            }

            string[] files = System.IO.Directory.GetDirectories(
                Path.Combine(storagePath, "tmp"));

            // Temporary copies in tmp are checked the same way, so an edited non-synced copy is
            // uploaded too.
            foreach (string file in files)
            {
                System.IO.FileInfo fileinfo = isFileUpdated(file);
                if (fileinfo != null)
                {
                    string id = BoxNetMetadataStore.GetIdByGuid(Path.GetFileName(Path.GetDirectoryName(fileinfo.FullName)));
                    if (id == null)
                        continue;
                    BoxNetMetadataEntry entry = BoxNetMetadataStore.TryGetRow(id);
                    spChanges.Add(new BoxNetMetadataEntry(id, entry.DirId, fileinfo.LastWriteTime.Ticks, fileinfo.Name, false, entry.IsShared, entry.IsDeleted, entry.OnServer, fileinfo.FullName, entry.IsMoved));
                }
            }
        }

        /// <summary>
        /// Each changed entry lands in at most one list, checked in priority order: deleted, then
        /// not yet on the server, then moved. For example an entry both deleted and moved only goes
        /// to spDeletes, and a row that is none of these is not queued here.
        /// </summary>
        protected override void doLFMetadataComparison()
        {
            foreach (BoxNetMetadataEntry lfEntry in changedEntries)
            {
                if (lfEntry.IsDeleted)
                {
                    spDeletes.Add(lfEntry);
                }
                else if (!lfEntry.OnServer)
                {
                    spInserts.Add(lfEntry);
                }
                else if (lfEntry.IsMoved)
                {
                    spMoveChanges.Add(lfEntry);
                }
            }
        }

        /// <summary>
        /// Server folders are read one level at a time, with their files. For a failed listing,
        /// SyncCompleted is raised here directly.
        /// </summary>
        void providerBgEnumerator_DoWork(object sender, DoWorkEventArgs e)
        {
            // Only the root's first level comes back here; getSPMetadata requests each subfolder
            // in turn.
            BoxSync.Core.Primitives.GetFolderStructureResponse response =
                boxClient.GetRootFolderStructure(BoxSync.Core.Primitives.RetrieveFolderStructureOptions.OneLevel);
            if (response.Status == BoxSync.Core.Statuses.GetAccountTreeStatus.Ok)
            {
                // A fresh list each pass, so server entries from an earlier pass do not linger.
                dataEntry = new List<BoxNetMetadataEntry>();

                getSPMetadata(response.Folder, false);

                // This runs after the local worker has finished, so spMoveChanges is already
                // filled and the comparison can drop local moves that the server overrides.
                doSPMetadataComparison();
            }
            else
            {
                ErrorList.Add(new SyncError("Failed to get the server metadata.", CurrentProvider, Operation.GetProviderMetadata, null));
                // The pass ends here: the execute worker does not start and report a second time.
                e.Cancel = true;
                executeChangesBgWorker_RunWorkerCompleted(null, null);
            }

        }

        /// <summary>
        /// After a failed listing Cancelled is true because DoWork set e.Cancel, so the execute
        /// worker is not started.
        /// </summary>
        void providerBgEnumerator_RunWorkerCompleted(
            object sender, RunWorkerCompletedEventArgs e)
        {
            if (stopRequested)
            {
                executeChangesBgWorker_RunWorkerCompleted(null, null);
                return;
            }
            if (!e.Cancelled && !executeChangesBgWorker.IsBusy)
            {
                executeChangesBgWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Walks the server tree depth first, one GetFolderStructure request per folder, adding
        /// each folder before its contents. Shared state flows down: once a folder is shared every
        /// descendant is recorded as shared whatever its own flag. For example root/A (shared)/B
        /// (not shared)/f records A, B and f all as shared.
        /// </summary>
        private void getSPMetadata(BoxSync.Core.Primitives.Folder folder, bool isAncestorShared)
        {
            bool shared;
            foreach (BoxSync.Core.Primitives.Folder childFolder in folder.Folders)
            {
                shared = false;
                if (isAncestorShared)
                    shared = true;
                else
                    shared = (bool)childFolder.IsShared;
                // Folder entries carry the parent id, the update ticks, isDir true, not deleted,
                // on server, no client path and not moved.
                dataEntry.Add(
                    new BoxNetMetadataEntry(childFolder.ID.ToString(),
                        folder.ID.ToString(),
                        childFolder.Updated.Ticks,
                        childFolder.Name,
                        true,
                        shared,
                        false,
                        true,
                        null,
                        false
                    )
                );

                // The child's own contents come from a separate one-level request, which the
                // recursive call then walks.
                BoxSync.Core.Primitives.GetFolderStructureResponse response =
                    boxClient.GetFolderStructure(childFolder.ID, BoxSync.Core.Primitives.RetrieveFolderStructureOptions.OneLevel);

                getSPMetadata(response.Folder, shared);
            }

            foreach (BoxSync.Core.Primitives.File file in folder.Files)
            {
                // A file counts as shared when it or any ancestor folder is shared.
                dataEntry.Add(
                    new BoxNetMetadataEntry(file.ID.ToString(),
                        folder.ID.ToString(),
                        file.Updated.Value.Ticks,
                        file.Name,
                        false,
                        isAncestorShared || file.IsShared.Value,
                        false,
                        true,
                        null,
                        false,
                        file.Size
                    )
                );
            }
        }

        /// <summary>
        /// Classifies every server entry against the stored row with the same id. The cases are
        /// exclusive and checked in this order, so a renamed entry is not also checked for a move
        /// or a content change in the same pass.
        /// </summary>
        private void doSPMetadataComparison()
        {
            BoxNetMetadataEntry oldEntry = null;
            this.BoxNetMetadataStore.LoadOldMetadataList();

            foreach (BoxNetMetadataEntry newEntry in dataEntry)
            {
                oldEntry = this.BoxNetMetadataStore.TryGetRow(newEntry.Id);

                // An id unknown to the store is new on the server; insertToLF only records it, it
                // is not downloaded.
                if (oldEntry == null)
                {
                    lfInserts.Add(newEntry);
                    continue;
                }

                // A name difference is applied only when the server time is newer. For example
                // stored Lmt 100, server Lmt 100 and a new name: nothing is queued for this entry.
                if (oldEntry.Name != newEntry.Name)
                {
                    if (newEntry.Lmt > oldEntry.Lmt)
                        lfRenameChanges.Add(newEntry);
                    continue;
                }

                if (oldEntry.DirId != newEntry.DirId)
                {
                    // When the parent changed and the server time is newer, or equal with no pending
                    // local move, the server location wins. Any pending local move of the same
                    // entry is dropped, so the two moves do not fight.
                    if (newEntry.Lmt > oldEntry.Lmt || (newEntry.Lmt == oldEntry.Lmt && !oldEntry.IsMoved))
                    {
                        lfMoveChanges.Add(newEntry);
                        spMoveChanges.RemoveAll(move => move.Id == newEntry.Id);
                    }
                    continue;
                }

                // Same name and same parent: a different time or shared flag means the content or
                // the sharing changed on the server.
                if (oldEntry.Lmt != newEntry.Lmt || oldEntry.IsShared != newEntry.IsShared)
                    lfChanges.Add(newEntry);
            }

            // The store works out deletions from the complete server list, so dataEntry must be
            // finished before this call; the result replaces the lfDeletes list.
            lfDeletes = BoxNetMetadataStore.GetDeletedEntry(dataEntry);
        }

        /// <summary>
        /// Each step returns at once when its list is null or empty, so after a SoloStart pass the
        /// lf steps do nothing. An exception escaping a step ends DoWork and skips the remaining
        /// steps, but RunWorkerCompleted still raises SyncCompleted.
        /// </summary>
        void executeChangesBgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            deleteToLF();
            deleteToSP();
            insertToLF();
            insertToSP();
            updateToLF();
            updateToSP();
            renameToLF();
            moveToLF();
            moveToSP();
        }

        void executeChangesBgWorker_RunWorkerCompleted(
            object sender, RunWorkerCompletedEventArgs e)
        {
            // Also called with null arguments from the stop and failure paths; the arguments are
            // not read here.
            if (this.SyncCompleted != null)
            {
                this.SyncCompleted(this, base.ErrorList, base.NotificationList, null);
            }
        }

        /// <summary>
        /// Counts one finished insert and signals the waiting side; when itemsInsertedSoFar reaches
        /// insertsCount the all-committed event fires as well. For example with insertsCount 3 the
        /// third call sets both events.
        /// </summary>
        void subInsertCompleted(
            object sender, RunWorkerCompletedEventArgs e)
        {
            itemsInsertedSoFar++;
            insertCount++;

            // notify the checking thread to increase the inserted count variable
            m_ChangesCommittedEvent.Set();

            // all items have been inserted, signal the thread that is waiting
            if (insertsCount == itemsInsertedSoFar)
            {
                m_AllChangesCommittedEvent.Set();
            }
        }

        /// <summary>
        /// Only store rows are created for new server entries, with an empty guid and client path,
        /// so no local copy exists until the user opens or synchronizes the file.
        /// </summary>
        protected override void insertToLF()
        {
            if (lfInserts == null || lfInserts.Count == 0)
                return;

            foreach (BoxNetMetadataEntry entry in lfInserts)
            {

                this.BoxNetMetadataStore.InsertBoxNetEntry(entry.Id,
                        entry.DirId,
                        entry.Lmt,
                        entry.Length,
                        entry.IsDir,
                        entry.Name,
                        entry.IsShared,
                        string.Empty,
                        false, true, string.Empty);
            }
            lfInserts = null;
        }

        /// <summary>
        /// Sorting by ClientPath length, shortest first, puts parent folders before their children,
        /// for example "C:/s/a" before "C:/s/a/b". Folders are created in the first loop and files
        /// uploaded in the second, so each new folder has its server id before any file is sent
        /// into it.
        /// </summary>
        protected override void insertToSP()
        {
            if (spInserts == null || spInserts.Count == 0)
                return;
            spInserts.Sort(
                delegate(BoxNetMetadataEntry node1, BoxNetMetadataEntry node2) { return getSPDepth(node1, node2); }
                );
            m_ChangesCommittedEvent.Reset();
            m_AllChangesCommittedEvent.Reset();
            insertCount = 10;
            itemsInsertedSoFar = 0;
            // insertsCount starts at the batch size and drops by one per folder, so it ends as the
            // number of files; 5 entries with 2 folders leave 3.
            insertsCount = spInserts.Count;

            foreach (BoxNetMetadataEntry entry in spInserts)
            {
                if (!entry.IsDir)
                    continue;
                insertsCount--;
                try
                {
                    // The name comes from the local path and the parent from entry.DirId, which
                    // findChildFileAndFolder has already rewritten to a server id when the parent
                    // was created earlier in this loop; long.Parse throws for a parent still
                    // holding a GUID, and the catch records that as an upload error.
                    BoxSync.Core.Primitives.CreateFolderResponse response = boxClient.CreateFolder(Path.GetFileName(entry.ClientPath), long.Parse(entry.DirId), false);
                    if (response.Status == BoxSync.Core.Statuses.CreateFolderStatus.Created)
                    {
                        // CommitId puts the server id in place of the local GUID id;
                        // findChildFileAndFolder then repoints pending children in spInserts, and
                        // ResetFlags is called with the new id.
                        BoxNetMetadataStore.CommitId(entry.Id, response.Folder.ID.ToString());
                        findChildFileAndFolder(entry.Id, response.Folder.ID.ToString());

                        BoxNetMetadataStore.ResetFlags(response.Folder.ID.ToString());
                        this.executeChangesBgWorker.ReportProgress(0, new UploadedSignal(entry.Id, true, response.Folder.ID.ToString()));
                    }
                    else
                    {
                        // A status other than Created is turned into an exception so it shares the
                        // catch's error record.
                        throw new Exception();
                    }

                }
                catch (Exception)
                {
                    ErrorList.Add(new SyncError("Failed to upload the item to the server.", CurrentProvider, Operation.Insert, entry.Path));
                }
            }


            foreach (BoxNetMetadataEntry entry in spInserts)
            {
                if (entry.IsDir)
                    continue;
                try
                {
                    BoxSync.Core.Primitives.UploadFileResponse response = null;
                    // The parent comes from the store row, not from entry.DirId, so it reflects
                    // any CommitId made for a parent folder in the first loop.
                    BoxNetMetadataEntry row = this.BoxNetMetadataStore.TryGetRow(entry.Id);
                    // The stream is closed before the status is checked; a missing or locked file
                    // throws and is recorded as an upload error.
                    using (Stream stream = File.OpenRead(entry.ClientPath))
                    {
                        response = boxClient.AddFile(entry.ClientPath,long.Parse(row.DirId), false, stream);
                    }
                    if (response.Status == BoxSync.Core.Statuses.UploadFileStatus.Uploaded)
                    {
                        // The first uploaded file's record carries the server id that is committed
                        // in place of the local GUID.
                        BoxSync.Core.Primitives.File file = response.UploadedFileStatus.First().Key;
                        BoxNetMetadataStore.CommitId(entry.Id, file.ID.ToString());

                        BoxNetMetadataStore.ResetFlags(file.ID.ToString());
                        this.executeChangesBgWorker.ReportProgress(0, new UploadedSignal(entry.Id, true));
                    }
                    else
                    {
                        ErrorList.Add(new SyncError("Failed to upload the item to the server.", CurrentProvider, Operation.Insert, entry.Path));
                    }

                }
                catch (Exception)
                {
                    ErrorList.Add(new SyncError("Failed to upload the item to the server.", CurrentProvider, Operation.Insert, entry.Path));
                }

            }
            spInserts = null;
        }

        /// <summary>
        /// Uploads a file as a new add, with the same steps as the file loop in insertToSP; folders
        /// return at once. Errors go to ErrorList under the Insert operation.
        /// </summary>
        void subUpdateWork(object sender, DoWorkEventArgs e)
        {
            BoxNetMetadataEntry entry = e.Argument as BoxNetMetadataEntry;
            if (entry.IsDir)
            {
                return;
            }

            try
            {
                BoxSync.Core.Primitives.UploadFileResponse response = null;
                BoxNetMetadataEntry row = this.BoxNetMetadataStore.TryGetRow(entry.Id);
                using (Stream stream = File.OpenRead(entry.ClientPath))
                {
                    response = boxClient.AddFile(entry.ClientPath, long.Parse(row.DirId), false, stream);
                }
                if (response.Status == BoxSync.Core.Statuses.UploadFileStatus.Uploaded)
                {
                    BoxSync.Core.Primitives.File file = response.UploadedFileStatus.First().Key;
                    BoxNetMetadataStore.CommitId(entry.Id, file.ID.ToString());
                    BoxNetMetadataStore.ResetFlags(file.ID.ToString());
                }
                else
                {
                    ErrorList.Add(new SyncError("Failed to upload the item to the server.", CurrentProvider, Operation.Insert, entry.Path));
                }

            }
            catch (Exception)
            {
                ErrorList.Add(new SyncError("Failed to upload the item to the server.", CurrentProvider, Operation.Insert, entry.Path));
            }

        }

        /// <summary>
        /// Server content changes reach disk only for files that have a local guid folder; for the
        /// rest only the store row is updated.
        /// </summary>
        protected override void updateToLF()
        {
            if (lfChanges == null || lfChanges.Count == 0)
                return;

            foreach (BoxNetMetadataEntry entry in lfChanges)
            {
                string folderName = this.BoxNetMetadataStore.GetFileSyncGuid(entry.Id);
                if (!string.IsNullOrEmpty(folderName))
                {
                    // A temp copy's guid folder is in tmp.
                    string guidPath = GuidManager.IsSyncGuid(folderName) ? storagePath : Path.Combine(storagePath, "tmp");
                    // A removed guid folder is recreated so the download has a target.
                    if (!Directory.Exists(JoukuuUtility.Combine(guidPath, folderName)))
                    {
                        Directory.CreateDirectory(Path.Combine(guidPath, folderName));
                    }
                    try
                    {
                        string path = combineChildPath(Path.Combine(guidPath, folderName), entry.Name);
                        FileInfo fileResult = DownloadFile(entry.Id, path, new DateTime(entry.Lmt));

                        // The store row changes only after a successful download; on failure it
                        // keeps the old Lmt, so the next server comparison finds the same
                        // difference again.
                        if (fileResult != null)
                        {
                            //Update DB
                            this.BoxNetMetadataStore.UpdateBoxNetEntry(entry.Id, entry.Lmt, entry.Length, entry.Name, entry.IsShared);
                            // Rewrites the guid folder's marker metadata for the new file;
                            // ClearTempFolder compares a copy's write time against these values.
                            ClientFileMetadataManager.UpdateMetadata(folderName, path);
                        }
                        else
                        {
                            ErrorList.Add(new SyncError("Failed to download the latest file from the server.", CurrentProvider, Operation.Download, entry.Name));
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        ErrorList.Add(new SyncError("Failed to download the latest file from the server.", CurrentProvider, Operation.Download, entry.Name));
                    }
                }
                else
                {
                    //Update DB
                    this.BoxNetMetadataStore.UpdateBoxNetEntry(entry.Id, entry.Lmt, entry.Length, entry.Name, entry.IsShared);
                }
            }

            lfChanges = null;

        }

        /// <summary>
        /// Each upload overwrites the server file by id. The file is first copied to a hidden
        /// "._#tmp" file beside it and that copy is uploaded, so the bytes sent stay fixed during
        /// the upload; an old copy is deleted before copying and the new one remains afterwards.
        /// </summary>
        protected override void updateToSP()
        {
            if (spChanges == null || spChanges.Count == 0)
                return;

            BoxSync.Core.Primitives.OverwriteFileResponse response = null;
            foreach (BoxNetMetadataEntry entry in spChanges)
            {
                response = null;
                try
                {
                    string tempfilepath = JoukuuUtility.Combine(Path.GetDirectoryName(entry.ClientPath), Path.GetFileNameWithoutExtension(entry.ClientPath) + "._#tmp");
                    if (File.Exists(tempfilepath))
                    {
                        File.Delete(tempfilepath);
                    }
                    File.Copy(entry.ClientPath, tempfilepath, true);
                    File.SetAttributes(tempfilepath, FileAttributes.Hidden);
                    using (Stream localFileStream = File.OpenRead(tempfilepath))
                    {
                        response = boxClient.OverwriteFile(entry.ClientPath, long.Parse(entry.Id), localFileStream);
                    }
                }
                catch (Exception e)
                {
                    ErrorList.Add(new SyncError("Failed to upload the lastest file to the server.", CurrentProvider, Operation.Update, Path.GetFileName(entry.ClientPath)));
                }

                // On success the server's own time, size, name and shared flag are saved, so the
                // next server comparison does not take this upload for a server change and
                // download it back.
                if (response != null && response.Status == BoxSync.Core.Statuses.OverwriteFileStatus.Overwritten)
                {
                    BoxNetMetadataStore.ResetFlags(entry.Id);
                    ClientFileMetadataManager.UpdateMetadata(BoxNetMetadataStore.GetFileSyncGuid(entry.Id), entry.ClientPath);
                    BoxSync.Core.Primitives.File file = boxClient.GetFileInfo(long.Parse(entry.Id)).File;
                    BoxNetMetadataStore.UpdateBoxNetEntry(file.ID.ToString(), file.Updated.Value.Ticks, file.Size, file.Name, (bool)file.IsShared);
                }
                else
                {
                    ErrorList.Add(new SyncError("Failed to upload the lastest file to the server.", CurrentProvider, Operation.Update, Path.GetFileName(entry.ClientPath)));
                }
            }

            spChanges = null;
        }

        /// <summary>
        /// Server deletions remove store rows only; local guid folders are not touched here.
        /// </summary>
        protected override void deleteToLF()
        {
            if (lfDeletes == null || lfDeletes.Count == 0)
                return;

            foreach (BoxNetMetadataEntry entry in lfDeletes)
            {
                this.BoxNetMetadataStore.DeleteBoxNetEntry(entry.Id);
            }

            lfDeletes = null;
        }

        /// <summary>
        /// Longest ClientPath first, the reverse of insertToSP, so children are deleted before
        /// their parent folder, for example "C:/s/a/b" before "C:/s/a".
        /// </summary>
        protected override void deleteToSP()
        {
            if (spDeletes == null || spDeletes.Count == 0)
                return;
            spDeletes.Sort(
                delegate(BoxNetMetadataEntry node1, BoxNetMetadataEntry node2) { return compareTwoItems(node1, node2); }
                );

            bool deleteResult;
            foreach (BoxNetMetadataEntry entry in spDeletes)
            {
                // An entry never uploaded has no server object, so only its store row is removed.
                if (!entry.OnServer)
                {
                    deleteResult = true;
                }
                else
                {
                    deleteResult = deleteObjectFromServer(entry.Id, entry.Name, entry.IsDir);
                }
                // On failure the store row is kept and an error is recorded.
                if (deleteResult)
                {
                    BoxNetMetadataStore.DeleteBoxNetEntry(entry.Id);
                }
                else
                {
                    ErrorList.Add(new SyncError("Failed to delete the object.", CurrentProvider, Operation.Delete, entry.Name));
                }

            }
            spDeletes = null;
        }

        /// <summary>
        /// The new name and time are written to the store; nothing on disk is renamed.
        /// </summary>
        protected override void renameToLF()
        {
            if (lfRenameChanges == null || lfRenameChanges.Count == 0)
                return;
            foreach (BoxNetMetadataEntry entry in lfRenameChanges)
            {
                this.BoxNetMetadataStore.RenameBoxNetEntry(entry.Id, entry.Lmt
                    , entry.Name, false, false);
            }

            lfRenameChanges = null;
        }

        protected override void renameToSP()
        {
        }

        /// <summary>
        /// Server moves change only the parent id in the store.
        /// </summary>
        protected override void moveToLF()
        {
            if (lfMoveChanges == null || lfMoveChanges.Count == 0)
                return;

            foreach (BoxNetMetadataEntry entry in lfMoveChanges)
            {
                this.BoxNetMetadataStore.MoveBoxNetEntry(entry.Id,
                entry.DirId, false, false);
            }
            lfMoveChanges = null;
        }

        protected override void moveToSP()
        {
            if (spMoveChanges == null || spMoveChanges.Count == 0)
                return;

            foreach (BoxNetMetadataEntry entry in spMoveChanges)
            {
                BoxSync.Core.Primitives.ObjectType type;
                if (entry.IsDir)
                    type = BoxSync.Core.Primitives.ObjectType.Folder;
                else
                    type = BoxSync.Core.Primitives.ObjectType.File;
                // The parent ID is read from the store row: a folder created earlier in this pass
                // has its server ID there by now.
                BoxSync.Core.Statuses.MoveObjectStatus response = boxClient.MoveObject(long.Parse(entry.Id), type, long.Parse(BoxNetMetadataStore.TryGetRow(entry.Id).DirId));
                if (response == BoxSync.Core.Statuses.MoveObjectStatus.Ok)
                {
                    BoxNetMetadataStore.ResetFlags(entry.Id);
                }
                else
                {
                    ErrorList.Add(new SyncError("Failed to relocate the " + type.ToString(), CurrentProvider, Operation.Move, entry.Name));
                }

            }
            spMoveChanges = null;
        }

        /// <summary>
        /// Must run before each pass: the apply methods leave their lists null and the scans call
        /// Add on them. It also clears stopRequested, so a stop requested before StartSync reaches
        /// this call is dropped.
        /// </summary>
        protected override void clearAllChangeList()
        {
            stopRequested = false;
            spInserts = new List<BoxNetMetadataEntry>();
            spChanges = new List<BoxNetMetadataEntry>();
            spDeletes = new List<BoxNetMetadataEntry>();
            spMoveChanges = new List<BoxNetMetadataEntry>();

            lfInserts = new List<BoxNetMetadataEntry>();
            lfChanges = new List<BoxNetMetadataEntry>();
            lfDeletes = new List<BoxNetMetadataEntry>();
            lfRenameChanges = new List<BoxNetMetadataEntry>();
            lfMoveChanges = new List<BoxNetMetadataEntry>();
        }

        /// <summary>
        /// A folder belonging to another account or provider gives empty lists, as does a provider
        /// other than this one (compared by reference); a null provider means this one.
        /// </summary>
        public override void QueryFilesAndFolders(SyncFolder folder, StorageProvider provider, CategoryObject category, out List<SyncFile> files, out List<SyncFolder> folders)
        {
            if (folder != null)
            {
                if (folder.Provider.AccountName != CurrentProvider.AccountName || folder.Provider.Name != CurrentProvider.Name)
                {
                    files = new List<SyncFile>();
                    folders = new List<SyncFolder>();
                    return;
                }
            }
            if (provider == CurrentProvider || provider == null)
            {
                this.BoxNetMetadataStore.QueryFilesAndFolders(folder, category, out files, out folders);
            }
            else
            {
                files = new List<SyncFile>();
                folders = new List<SyncFolder>();
            }
        }

        public override long GetStorageSize()
        {
            return this.BoxNetMetadataStore.GetTotalStorageSize();
        }

        public override void SearchFileAndFolder(string keyword, SyncFolder folder, out List<SyncFile> syncFiles, out List<SyncFolder> syncFolders)
        {
            this.BoxNetMetadataStore.SearchFileAndFolderEntry(keyword, folder, out syncFiles, out syncFolders);
        }

        /// <summary>
        /// Finds the file's local copy or downloads one, then opens it. A synced guid folder sits
        /// in storagePath and a temporary one in tmp; a file with no guid, or whose folder or file
        /// is missing, is downloaded into a new guid folder that is synced only when the old guid
        /// was synced. Example: no guid gives path tmp, File.Exists is false for that folder, and
        /// the file lands in tmp/&lt;new non-synced guid&gt;/&lt;name&gt;.
        /// </summary>
        public override string OpenFile(SyncFile syncFile, bool openWith)
        {
            string path = null;

            string folderGuid = GetFileSyncGuid(syncFile);

            bool selected = false;
            bool needsDownload = false;

            if (string.IsNullOrEmpty(folderGuid))
            {
                //not synchronized
                path = Path.Combine(storagePath, "tmp");
                needsDownload = true;
            }
            else if (GuidManager.IsSyncGuid(folderGuid))
            {
                if (Directory.Exists(Path.Combine(storagePath, folderGuid)))
                {
                    path = Path.Combine(storagePath, folderGuid);
                    path = GetFileInGuidFolder(path);
                }
                else
                {
                    path = storagePath;
                    needsDownload = true;
                }
                selected = true;
            }
            else
            {
                if (Directory.Exists(Path.Combine(Path.Combine(storagePath, "tmp"), folderGuid)))
                {
                    path = Path.Combine(Path.Combine(storagePath, "tmp"), folderGuid);
                    path = GetFileInGuidFolder(path);
                }
                else
                {
                    path = Path.Combine(storagePath, "tmp");
                    needsDownload = true;
                }
            }

            if (!File.Exists(path))
            {
                needsDownload = true;
                // A guid folder whose file is gone gives no path: download under the base again.
                path = selected ? storagePath : Path.Combine(storagePath, "tmp");
            }

            if (needsDownload)
            {
                if (selected)
                {
                    folderGuid = GuidManager.GenSyncedGuid();
                    path = Path.Combine(path, folderGuid);
                }
                else
                {
                    folderGuid = GuidManager.GenNonSyncedGuid();
                    path = Path.Combine(path, folderGuid);
                }
                JoukuuUtility.CreateLocalFolder(path, false);
                path = combineChildPath(path, syncFile.FileName);
                // The server stream is copied in 8 KB chunks, and both streams are closed even if
                // the copy throws.
                using (Stream stream = this.GetServerStream(((BoxNetSyncFile)syncFile).Id))
                {
                    using (Stream output = File.Create(path))
                    {
                        byte[] buffer = new byte[8192];
                        int bytesRead;
                        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, bytesRead);
                        }
                    }
                }
                // The new guid is bound to the file in the store and a marker is written next to
                // it, which ClearTempFolder reads later.
                BoxNetMetadataStore.SetGuid(folderGuid, ((BoxNetSyncFile)syncFile).Id);
                ClientFileMetadataManager.SetMetadata(path, folderGuid);
            }

            if (File.Exists(path))
            {
                if (openWith)
                {
                    // openWith shows the Windows "Open with" dialog through rundll32 instead of
                    // launching the default handler.
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("rundll32.exe");
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = true;
                    psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
                    psi.Arguments = "shell32.dll,OpenAs_RunDLL " + path;
                    System.Diagnostics.Process.Start(psi);
                }
                else
                {
                    System.Diagnostics.Process.Start(path);
                }
            }

            return path;
        }

        /// <summary>
        /// Records the move in the store only; no server call is made here.
        /// </summary>
        public override void ClientMoveFileAndFolder(string sourceId, string destId)
        {
            this.BoxNetMetadataStore.MoveBoxNetEntry(sourceId, destId, true, true);
        }

        /// <summary>
        /// Entries are only marked deleted, not removed; doLFMetadataComparison sends rows flagged
        /// IsDeleted to spDeletes. A folder marks itself and each child returned by GetChildrenOf,
        /// and any other object type is ignored.
        /// </summary>
        public override void ClientDeleteFileAndFolder(object obj)
        {
            if (obj is BoxNetSyncFolder)
            {
                BoxNetSyncFolder folder = obj as BoxNetSyncFolder;
                this.BoxNetMetadataStore.MarkDeleteBoxNetEntry(folder.Id);
                List<object> children = new List<object>();
                this.BoxNetMetadataStore.GetChildrenOf(ref children, folder.Id);
                BoxNetSyncFile file = null;
                BoxNetSyncFolder fol = null;
                foreach (object child in children)
                {
                    if (child is BoxNetSyncFile)
                    {
                        file = child as BoxNetSyncFile;
                        this.BoxNetMetadataStore.MarkDeleteBoxNetEntry(file.Id);
                    }
                    else
                    {
                        fol = child as BoxNetSyncFolder;
                        this.BoxNetMetadataStore.MarkDeleteBoxNetEntry(fol.Id);
                    }
                }
            }
            else if (obj is BoxNetSyncFile)
            {
                BoxNetSyncFile file = obj as BoxNetSyncFile;
                this.BoxNetMetadataStore.MarkDeleteBoxNetEntry(file.Id);
            }
        }

        /// <summary>
        /// The guid binding is removed first, then the synced folder under storagePath is deleted;
        /// a failed delete is ignored, so the binding is gone even if files remain on disk.
        /// </summary>
        public override void UnSynchronizeFile(SyncFile syncFile)
        {

            BoxNetSyncFile file = syncFile as BoxNetSyncFile;

            string folderName = this.BoxNetMetadataStore.GetFileSyncGuid(file.Id);
            this.BoxNetMetadataStore.RemoveGuid(file.Id);
            string path = Path.Combine(storagePath, folderName);
            if (!string.IsNullOrEmpty(folderName) && Directory.Exists(path))
            {
                try
                {
                    JoukuuUtility.DeleteDirectory(path);
                }
                catch (Exception e)
                {

                }
            }
        }

        /// <summary>
        /// A new local folder gets a random GUID as its id until insertToSP replaces it with the
        /// server ID. With no parent folder, StorageProvider.DefaultFolderId is the parent, the value
        /// GetSyncFolders uses for the top level.
        /// </summary>
        public override void ClientInsertFolder(string folderPath, SyncFolder syncFolder)
        {


            // A folder present on disk is recorded together with its visible content through
            // recursivelyInsert; a path that does not exist gets only its own folder row. A hidden
            // folder is skipped entirely.
            if (Directory.Exists(folderPath))
            {
                if (JoukuuUtility.IsHidden(folderPath))
                    return;
                BoxNetSyncFolder folder = syncFolder as BoxNetSyncFolder;
                string parentId = syncFolder == null ? StorageProvider.DefaultFolderId : folder.Id;
                string id = System.Guid.NewGuid().ToString();

                this.BoxNetMetadataStore.InsertBoxNetEntry(id,
                        parentId,
                        0L,
                        0L,
                        true,
                        Path.GetFileName(folderPath),
                        false,
                        string.Empty,
                        true, false, folderPath);

                recursivelyInsert(folderPath, id);

            }
            else
            {
                BoxNetSyncFolder folder = syncFolder as BoxNetSyncFolder;
                this.BoxNetMetadataStore.InsertBoxNetEntry(System.Guid.NewGuid().ToString(),
                        syncFolder == null ? StorageProvider.DefaultFolderId : folder.Id,
                        0L,
                        0L,
                        true,
                        Path.GetFileName(folderPath),
                        false,
                        string.Empty,
                        true, false, folderPath);
            }
        }

        public override SyncFile GetSyncFile(string key)
        {
            return this.BoxNetMetadataStore.GetSyncFile(key);
        }

        public override SyncFolder GetSyncFolder(string key)
        {
            return this.BoxNetMetadataStore.GetSyncFolder(key);
        }

        /// <summary>
        /// Builds the URL from the BoxDownloadUrl setting with the token and id; the caller owns
        /// the returned stream and must dispose it, and an HTTP error status makes GetResponse
        /// throw WebException.
        /// </summary>
        public override Stream GetServerStream(string id)
        {
            WebRequest webRequest = WebRequest.Create(string.Format(Properties.Settings.Default.BoxDownloadUrl, token, id));
            HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse;
            return (webResponse.GetResponseStream());
        }

        /// <summary>
        /// Deletes temporary guid folders in tmp that hold no unsent edit. A folder is garbage when
        /// its "&lt;name&gt;._#hidden" marker is missing, or when its visible file's write time is
        /// not newer than the time stored in the marker. Example: file ticks 100 against marker 100
        /// is garbage; file 150 against marker 100 is kept.
        /// </summary>
        public override void ClearTempFolder()
        {
            string tempfolder = JoukuuUtility.Combine(storagePath, "tmp");

            string[] folders = Directory.GetDirectories(tempfolder);
            bool isGarbage;
            long localLastModificationTime, lastModificationTimeInMetadata, lengthInMetadata;
            string folderName;
            string[] files;
            FileInfo file;
            foreach (string folder in folders)
            {
                isGarbage = false;
                localLastModificationTime = 0;
                lastModificationTimeInMetadata = 0;
                lengthInMetadata = 0;
                folderName = Path.GetFileName(folder);
                files = Directory.GetFiles(folder);
                if (!File.Exists(Path.Combine(folder, folderName) + "._#hidden"))
                {
                    isGarbage = true;
                }
                // With several visible files, the last one listed sets localLastModificationTime.
                foreach (string clientFile in files)
                {
                    if (!JoukuuUtility.IsHidden(clientFile))
                    {
                        file = new FileInfo(clientFile);
                        localLastModificationTime = file.LastWriteTime.Ticks;
                    }
                    else if (JoukuuUtility.IsHidden(clientFile) && Path.GetFileName(clientFile) == Path.GetFileName(folder) + "._#hidden")
                    {
                        ClientFileMetadataManager.GetMetadata(clientFile, out lengthInMetadata, out lastModificationTimeInMetadata);
                    }
                }
                // With no visible file, localLastModificationTime stays 0 and the folder always
                // counts as garbage.
                if (localLastModificationTime <= lastModificationTimeInMetadata)
                {
                    isGarbage = true;
                }

                if (isGarbage)
                {
                    try
                    {
                        // The folder is deleted before the guid is unbound; a file in use throws
                        // IOException, which keeps both the folder and the binding for a later
                        // call.
                        JoukuuUtility.DeleteDirectory(folder);
                        BoxNetMetadataEntry entry = this.BoxNetMetadataStore.TryGetRowWithGuid(folderName);
                        if (entry != null)
                            this.BoxNetMetadataStore.RemoveGuid(entry.Id);
                    }
                    catch (System.IO.IOException e)
                    {
                        //File cannot be deleted becuase it is in use.
                    }

                }
            }
        }

        /// <summary>
        /// Each visible subfolder gets a fresh GUID id and becomes the parent of its own contents,
        /// depth first; files get their write time and length. Hidden items, and everything below a
        /// hidden folder, are skipped.
        /// </summary>
        private void recursivelyInsert(string folderPath, string id)
        {
            string[] folders = Directory.GetDirectories(folderPath);
            foreach (string folder in folders)
            {
                if (JoukuuUtility.IsHidden(folder))
                    continue;

                string pid = System.Guid.NewGuid().ToString();

                this.BoxNetMetadataStore.InsertBoxNetEntry(pid,
                            id,
                            0L,
                            0L,
                            true,
                            Path.GetFileName(folder),
                            false,
                            string.Empty,
                            true, false, folder);
                recursivelyInsert(folder, pid);
            }

            string[] files = Directory.GetFiles(folderPath);
            foreach (string file in files)
            {
                if (JoukuuUtility.IsHidden(file))
                    continue;
                FileInfo fileInfo = new FileInfo(file);
                this.BoxNetMetadataStore.InsertBoxNetEntry(System.Guid.NewGuid().ToString(),
                            id,
                            fileInfo.LastWriteTime.Ticks,
                            fileInfo.Length,
                            false,
                            fileInfo.Name,
                            false,
                            string.Empty,
                            true, false, file);
            }
        }

        /// <summary>
        /// Returns true when the object is gone from the server or can be treated as gone. A
        /// refused delete still counts as success when ParentExist is false for the id. Otherwise a
        /// folder returns false after a listing call, and a file returns true only if GetFileInfo
        /// throws.
        /// </summary>
        private bool deleteObjectFromServer(string id, string name, bool isDir)
        {
            BoxSync.Core.Primitives.ObjectType type;
            if (isDir)
                type = BoxSync.Core.Primitives.ObjectType.Folder;
            else
                type = BoxSync.Core.Primitives.ObjectType.File;
            BoxSync.Core.Statuses.DeleteObjectStatus response = boxClient.DeleteObject(long.Parse(id), type);
            if (response == BoxSync.Core.Statuses.DeleteObjectStatus.Ok)
                return true;
            else
            {
                if (!this.BoxNetMetadataStore.ParentExist(id))
                    return true;
                else
                {
                    if (isDir)
                    {
                        // The listing result is not checked; the folder is reported as not deleted
                        // either way.
                        boxClient.GetFolderStructure(long.Parse(id), BoxSync.Core.Primitives.RetrieveFolderStructureOptions.OneLevel);
                    }
                    else
                    {
                        try
                        {
                            // An exception here is taken to mean the file no longer exists on the
                            // server, so the delete counts as done.
                            boxClient.GetFileInfo(long.Parse(id));
                        }
                        catch (Exception e)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Maps the directory flag to a Box object type and reports whether the rename returned Ok.
        /// </summary>
        private bool renameObjectFromServer(long id, string name, bool isDir)
        {
            BoxSync.Core.Primitives.ObjectType type;
            if (isDir)
                type = BoxSync.Core.Primitives.ObjectType.Folder;
            else
                type = BoxSync.Core.Primitives.ObjectType.File;
            BoxSync.Core.Statuses.RenameObjectStatus response = boxClient.RenameObject(id, type, name);
            if (response == BoxSync.Core.Statuses.RenameObjectStatus.Ok)
                return true;
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Records a new local file under dirId with a GUID id, its write time and length; no
        /// server call is made here.
        /// </summary>
        public override void ClientInsertFile(string sourceAbsoluteName, string dirId)
        {
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(sourceAbsoluteName);
            this.BoxNetMetadataStore.InsertBoxNetEntry(System.Guid.NewGuid().ToString(),
                        dirId,
                        fileInfo.LastWriteTime.Ticks,
                        fileInfo.Length,
                        false,
                        fileInfo.Name,
                        false, string.Empty, true, false, sourceAbsoluteName);

        }

        public override string GetFileSyncGuid(SyncFile syncFile)
        {
            return this.BoxNetMetadataStore.GetFileSyncGuid(((BoxNetSyncFile)syncFile).Id);
        }

        /// <summary>
        /// Runs on its own worker. A file already synced is left as it is. A temp copy in tmp is
        /// moved into a new synced guid folder with its marker; otherwise the file is downloaded
        /// there.
        /// </summary>
        public override void SynchronizeFile(SyncFile syncFile)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(Object sender, DoWorkEventArgs e)
            {
                string folderName = GuidManager.GenSyncedGuid();
                string parentGuid = GetFileSyncGuid(syncFile);
                string folder = Path.Combine(storagePath, folderName);
                // A file whose synced guid folder already exists needs no work.
                if (GuidManager.IsSyncGuid(parentGuid) && Directory.Exists(Path.Combine(storagePath, parentGuid)))
                    return;
                if (!string.IsNullOrEmpty(parentGuid) && Directory.Exists(Path.Combine(Path.Combine(storagePath, "tmp"), parentGuid)))
                {
                    JoukuuUtility.MoveLocalFolder(Path.Combine(Path.Combine(storagePath, "tmp"), parentGuid), folder);
                    // The marker keeps the recorded values, so an unsent edit of the copy still shows.
                    File.Move(Path.Combine(folder, parentGuid + JoukuuUtility.MarkerSuffix), Path.Combine(folder, folderName + JoukuuUtility.MarkerSuffix));
                    this.BoxNetMetadataStore.SetGuid(folderName, ((BoxNetSyncFile)syncFile).Id);
                    return;
                }
                JoukuuUtility.CreateLocalFolder(folder, false);
                string path = combineChildPath(folder, syncFile.FileName);
                // A failed download leaves the new empty folder behind with no guid bound to the
                // file.
                if (DownloadFile(((BoxNetSyncFile)syncFile).Id, path, syncFile.LastModifiedDateTime) != null)
                {
                    ClientFileMetadataManager.SetMetadata(path, folderName);
                    this.BoxNetMetadataStore.SetGuid(folderName, ((BoxNetSyncFile)syncFile).Id);
                }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// A null selection returns the top level, whose parent id is
        /// StorageProvider.DefaultFolderId.
        /// </summary>
        public override List<SyncFolder> GetSyncFolders(SyncFolder selectedFolder)
        {
            if (selectedFolder == null)
                return this.BoxNetMetadataStore.GetLayerSyncFolders(StorageProvider.DefaultFolderId);
            return this.BoxNetMetadataStore.GetLayerSyncFolders(((BoxNetSyncFolder)selectedFolder).Id);
        }

        public override List<SyncFile> GetSyncFiles()
        {
            return this.BoxNetMetadataStore.GetAllSyncFiles();
        }

        /// <summary>
        /// The files that have a local guid folder, synced or temporary.
        /// </summary>
        public override List<SyncFile> GetGuidFiles()
        {
            return GetSyncFiles().FindAll(file => !string.IsNullOrEmpty(file.GuidFolder));
        }

        public List<SyncFolder> GetAllSyncFolders()
        {
            return this.BoxNetMetadataStore.GetAllSyncFolders();
        }

        /// <summary>
        /// Downloads the whole file into memory, then InsertFile writes it with the given time. Any
        /// exception, from network or disk, yields null, as does a false result from InsertFile.
        /// </summary>
        private FileInfo DownloadFile(string id, string path, DateTime lastModified)
        {
            string destPathFileName = JoukuuUtility.Combine(storagePath, path);
            bool success = false;
            try
            {
                WebClient webClient = new WebClient();

                byte[] fileData = webClient.DownloadData(string.Format(Properties.Settings.Default.BoxDownloadUrl, token, id));
                using (var stream = new MemoryStream(fileData))
                {
                    success = InsertFile(stream, destPathFileName, false, lastModified);
                }
            }
            catch (Exception e)
            {
                return null;
            }

            if (success)
                return new FileInfo(destPathFileName);
            return null;
        }

        /// <summary>
        /// Sends the share to each user's email. A body still equal to the prompt text "Please add
        /// message..." becomes empty, and a footer line is appended. Option 0 makes a public share
        /// and any other value a private one; a non-success status throws so the caller can show
        /// the message.
        /// </summary>
        public void ShareWith(IEnumerable<ShareUser> shareUsers, string id, int shareOption, string body, BoxSync.Core.Primitives.ObjectType type)
        {
            string[] emails = new string[shareUsers.Count()];
            for (int i = 0; i < shareUsers.Count(); i++)
            {
                emails[i] = shareUsers.ElementAt(i).Email;
            }
            if (body == "Please add message...")
                body = string.Empty;
            body = body + "\n*This email was sent via JoukuuDrive Sync Client.";
            if (shareOption == 0)//public
            {
                BoxSync.Core.Primitives.PublicShareResponse response = this.boxClient.PublicShare(long.Parse(id), type, null, body, emails);
                if (response.Status != BoxSync.Core.Statuses.PublicShareStatus.Shared)
                    throw new Exception("Box.net said that the operation cannot be completed. This could be due to network unavailable or the service is unavailable at the moment.");
            }
            else//email
            {
                BoxSync.Core.Statuses.PrivateShareStatus response = this.boxClient.PrivateShare(long.Parse(id), type, null, body, emails, true);
                if (response != BoxSync.Core.Statuses.PrivateShareStatus.Ok)
                    throw new Exception("Box.net said that the operation cannot be completed. This could be due to network unavailable or the service is unavailable at the moment.");
            }
        }

        /// <summary>
        /// Collects the folder with this id plus all its descendant folders from the store, then
        /// each file whose DirId is one of them. Example: A contains B and B contains C; asking for
        /// A gives A, B, C and the files directly in each.
        /// </summary>
        public override void GetAllSubFilesAndFolders(string id, out List<SyncFile> subFiles, out List<SyncFolder> subFolders)
        {
            subFiles = new List<SyncFile>();
            subFolders = new List<SyncFolder>();
            List<SyncFolder> dbFolders = GetAllSyncFolders();
            List<SyncFile> dbFiles = GetSyncFiles();
            GetFolders(id, dbFolders, ref subFolders);

            string[] ids = new string[subFolders.Count];
            for (int i = 0; i < subFolders.Count; i++)
                ids[i] = ((BoxNetSyncFolder)subFolders[i]).Id;
            foreach (BoxNetSyncFile dbFile in dbFiles)
            {
                if (ids.Contains(dbFile.DirId))
                    subFiles.Add(dbFile);
            }
        }

        /// <summary>
        /// Adds the folder whose Id equals id, and recurses into children whose DirId equals id,
        /// each of which adds itself.
        /// The folder list is scanned in full at each level.
        /// </summary>
        private void GetFolders(string id, List<SyncFolder> dbFolders, ref List<SyncFolder> subFolders)
        {
            foreach (BoxNetSyncFolder dbFold in dbFolders)
            {
                if (dbFold.DirId == id)
                {
                    GetFolders(dbFold.Id, dbFolders, ref subFolders);
                }
                if (dbFold.Id == id)
                {
                    subFolders.Add(dbFold);
                }
            }
        }

        /// <summary>
        /// Repoints pending inserts whose parent is the just-created folder's GUID to its server
        /// id, so folders later in insertToSP's loop are created under it.
        /// </summary>
        private void findChildFileAndFolder(string folderId, string newFolderId)
        {
            foreach (BoxNetMetadataEntry entry in spInserts)
            {
                if (entry.DirId == folderId)
                {
                    entry.DirId = newFolderId;
                }
            }
        }


        public void MarkIsShared(string id, bool isShared)
        {
            this.BoxNetMetadataStore.MarkIsSharedBoxNetEntry(id, isShared);
        }

        /// <summary>
        /// Rejects names that would leave folder: name "..\x" under "C:\s\g" resolves to "C:\s\x",
        /// which does not start with "C:\s\g\", so IOException is thrown. The trailing separator
        /// keeps "C:\s\gx" from passing as inside "C:\s\g".
        /// </summary>
        private static string combineChildPath(string folder, string name)
        {
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string combined = Path.Combine(folder, name);
            if (!Path.GetFullPath(combined).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Invalid file name: " + name);
            return combined;
        }

        /// <summary>
        /// Compares ClientPath lengths only, ascending, with equal lengths treated as equal;
        /// insertToSP uses it so shorter paths, the parents, come first.
        /// </summary>
        private static int getSPDepth(BoxNetMetadataEntry node1, BoxNetMetadataEntry node2)
        {
            if (node1.ClientPath.Length == node2.ClientPath.Length)
                return 0;
            if (node1.ClientPath.Length < node2.ClientPath.Length)
                return -1;
            return 1;
        }
        /// <summary>
        /// The same comparison descending, so deleteToSP handles longer paths, the children, first.
        /// </summary>
        private static int compareTwoItems(BoxNetMetadataEntry node1, BoxNetMetadataEntry node2)
        {
            if (node1.ClientPath.Length == node2.ClientPath.Length)
                return 0;
            if (node1.ClientPath.Length < node2.ClientPath.Length)
                return 1;
            return -1;
        }

        public override void CloseMetadataConnection()
        {
            this.BoxNetMetadataStore.CloseStoreConnection();
        }

        /// <summary>
        /// Tries up to three times. When the token is missing, a new one is fetched and saved with
        /// the account. A TimestampInvalid reply clears the token, so the next attempt fetches a
        /// fresh one. When no attempt gets an Ok reply, the failure is reported as for an error.
        /// </summary>
        protected override bool InitializeService()
        {
            try
            {
                // i counts attempts left, 3, 2, 1. A status other than Ok or TimestampInvalid
                // retries with the same token.
                for (int i = 3; i > 0; i--)
                {
                    if (string.IsNullOrEmpty(token))
                    {
                        token = JoukuuUtility.GetNewBNToken(CurrentProvider.AccountName, password);
                        SecurityManager securityManager = new SecurityManager(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\JoukuuC");
                        // The fresh token is saved as bytes with the account record kept under the
                        // local application data folder.
                        securityManager.UpdateAccount(CurrentProvider.AccountName, password, CurrentProvider, JoukuuUtility.GetByte(token));
                    }
                    // A new client is built on each attempt so it uses the current token and
                    // webProxy.
                    boxClient = new BoxSync.Core.BoxManager("YOUR_BOX_API_KEY", "YOUR_BOX_API_SECRET", webProxy, token);
                    // The root listing without files serves as the test that the token works.
                    BoxSync.Core.Primitives.GetFolderStructureResponse response = boxClient.GetRootFolderStructure(BoxSync.Core.Primitives.RetrieveFolderStructureOptions.NoFiles);
                    if (response.Status == BoxSync.Core.Statuses.GetAccountTreeStatus.Ok)
                    {
                        return true;
                    }
                    else if (response.Status == BoxSync.Core.Statuses.GetAccountTreeStatus.TimestampInvalid)
                    {
                        token = null;
                    }
                }

                throw new InvalidOperationException("The server refused all three attempts.");
            }
            catch (Exception e)
            {
                // Any failure, the token fetch included, records one error and raises
                // SyncCompleted directly, ending the pass.
                ErrorList.Add(new SyncError("Failed to get the server metadata.", CurrentProvider, Operation.GetProviderMetadata, null));
                this.executeChangesBgWorker_RunWorkerCompleted(null, null);
                return false;
            }
        }

        /// <summary>
        /// A pass begins only when no worker is busy; a call meanwhile does nothing. The change
        /// lists and the error and notification lists are reset before initiateSyncWorker starts,
        /// so errors from an earlier pass are not reported again.
        /// </summary>
        public override void StartSync()
        {
            if (this.GetBackgroundWorkerIsBusy())
            {
                // a sync is already running
                return;
            }
            else
            {
                clearAllChangeList();
                SoloStart = false;

                ErrorList = new List<SyncError>();
                NotificationList = new List<Notification>();
                {
                    initiateSyncWorker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// The pass stops before its next worker starts and reports through SyncCompleted; the
        /// changes not yet applied stay recorded for the next pass.
        /// </summary>
        public override void StopSync()
        {
            stopRequested = true;
        }

        /// <summary>
        /// The proxy is handed to the Box client created by the next InitializeService.
        /// </summary>
        protected override void SetProxySetting(WebProxy webProxy)
        {
            this.webProxy = webProxy;
        }

        /// <summary>
        /// The new password is used the next time InitializeService has to fetch a token.
        /// </summary>
        public override void UpdateCredential(string password)
        {
            this.password = password;
        }
    }
}
