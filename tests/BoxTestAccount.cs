/*
 * Sets up one Box account for a test. The first instance creates a BoxService over one server
 * folder, and every later instance reuses it; each account then gets its own subfolder named after
 * Name, a BoxManager signed in to it, and a BoxNetSyncEngine over a fresh work folder. Open wires
 * SyncCompleted so that upload signals collect in Signals and other completions increment
 * Completions, while Sync adds a temporary handler to wait for a single pass. Root, Child and
 * AddFile act on the server through BoxManager, and Row writes straight into the engine's metadata
 * store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BoxSync.Core;
using Xunit;

namespace FenbeRio.Tests
{
    /// <summary>
    /// A Box account on the Box stand-in and an engine opened on a fresh local folder for it.
    /// </summary>
    internal sealed class BoxTestAccount
    {
        /// <summary>
        /// Static, so all accounts share one service; accounts are kept apart only by their Name
        /// subfolders.
        /// </summary>
        private static BoxService service;
        private static string serverFolder;

        public readonly string Work = TestFolder.Create();
        /// <summary>
        /// "box" plus the first 8 hex digits of a new GUID, so two accounts on the shared service
        /// get different folders.
        /// </summary>
        public readonly string Name = "box" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public BoxNetSyncEngine Engine;
        public BoxManager Server;
        public List<UploadedSignal> Signals = new List<UploadedSignal>();
        /// <summary>
        /// Updated with Interlocked.Increment because SyncCompleted is raised off the test thread.
        /// </summary>
        public int Completions;

        public BoxTestAccount(bool onServer = true, string token = null)
        {
            if (service == null)
            {
                serverFolder = TestFolder.Create();
                service = new BoxService(serverFolder, Properties.Settings.Default.BoxDownloadUrl);
            }
            // With onServer false no folder is made and Server stays null, so Root, Child and
            // AddFile cannot be used on that account.
            if (onServer)
            {
                Directory.CreateDirectory(Path.Combine(serverFolder, Name));
                Server = new BoxManager("key", "secret", null, service.SignIn(Name));
            }
            Engine = Open(token);
        }

        public static BoxService Service { get { return service; } }

        public BoxNetMetadataStore Store { get { return Engine.BoxNetMetadataStore; } }

        public BoxNetSyncEngine Open(string token)
        {
            // Replaces Engine on each call; the handler below is attached only to the new engine.
            Engine = new BoxNetSyncEngine(Work, new StorageProvider("Box", Name), "pw", token);
            Engine.SyncCompleted += delegate(object sender, List<SyncError> errors, List<Notification> notes, UploadedSignal signal)
            {
                // A non-null signal reports one upload, and a null signal marks the end of a pass;
                // Signals is locked because handlers run off the test thread.
                if (signal != null)
                    lock (Signals) Signals.Add(signal);
                else
                    Interlocked.Increment(ref Completions);
            };
            return Engine;
        }

        public string SignIn()
        {
            return service.SignIn(Name);
        }

        /// <summary>
        /// Runs a pass (StartSync, or ApplyChanges when pushOnly) to its end and gives its errors.
        /// </summary>
        public List<SyncError> Sync(bool pushOnly = false, Action whileRunning = null)
        {
            List<SyncError> result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            BaseSyncEngine.SyncCompletedHandler handler = delegate(object sender, List<SyncError> errors, List<Notification> notes, UploadedSignal signal)
            {
                // Upload signals are ignored here; only the end-of-pass event carries the error
                // list.
                if (signal == null)
                {
                    result = errors;
                    done.Set();
                }
            };
            Engine.SyncCompleted += handler;
            // Started off the test thread, so the workers report on the thread pool.
            Task.Run(() => { if (pushOnly) Engine.ApplyChanges(); else Engine.StartSync(); if (whileRunning != null) whileRunning(); }).Wait();
            Assert.True(done.WaitOne(30000), "the pass did not end");
            // Removing the handler keeps later passes from writing into this call's result.
            Engine.SyncCompleted -= handler;
            return result;
        }

        public string ServerPath(string relative)
        {
            // For example, "a/b.txt" gives serverFolder/Name/a/b.txt, the account's folder as the
            // service sees it.
            return System.IO.Path.Combine(System.IO.Path.Combine(serverFolder, Name), relative);
        }

        public long Root(string name, bool isFolder)
        {
            return Child(0, name, isFolder);
        }

        /// <summary>
        /// The id of the named child of a server folder, or -1.
        /// </summary>
        public long Child(long folderId, string name, bool isFolder)
        {
            // Only one level is read, so only direct children of folderId are matched, by exact
            // name.
            BoxSync.Core.Primitives.Folder folder = Server.GetFolderStructure(folderId, BoxSync.Core.Primitives.RetrieveFolderStructureOptions.OneLevel).Folder;
            if (isFolder)
                return folder.Folders.Find(f => f.Name == name) == null ? -1 : folder.Folders.Find(f => f.Name == name).ID;
            return folder.Files.Find(f => f.Name == name) == null ? -1 : folder.Files.Find(f => f.Name == name).ID;
        }

        public long AddFile(long folderId, string name, string text)
        {
            // The text is uploaded as UTF-8 bytes, and the id is taken from the first key of the
            // returned UploadedFileStatus map.
            using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)))
                return new List<BoxSync.Core.Primitives.File>(Server.AddFile(name, folderId, false, stream).UploadedFileStatus.Keys)[0].ID;
        }

        /// <summary>
        /// Writes a row as a pull from the server would.
        /// </summary>
        public void Row(string id, string dirId, string name, bool isDir, long length = 0)
        {
            // The entry's time is the current time in ticks; the remaining flags are passed as
            // fixed values.
            Store.InsertBoxNetEntry(id, dirId, DateTime.Now.Ticks, length, isDir, name, false, string.Empty, false, true, string.Empty);
        }
    }
}
