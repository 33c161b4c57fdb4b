/*
 * DropBoxAccount sets up one account: it points the static StandInServer.Folder at Work/server,
 * adds the account there and opens a DropBoxSyncEngine over Work/local. Its Sync runs a pass and
 * waits for both the completion event and the workers to settle. DropBoxTests then checks the
 * engine's local metadata view without running a pass: a tree built by Imported is queried,
 * browsed, searched and edited, and the recorded changes are read back from the store. The Paths
 * helpers turn results into ordinal-sorted path arrays for Assert.Equal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AppLimit.CloudComputing.SharpBox;
using AppLimit.CloudComputing.SharpBox.Common.Net.Web;
using Xunit;

namespace FenbeRio.Tests
{
    /// <summary>
    /// One Dropbox account on the stand-in server (work/server/ann) and its engine over work/local.
    /// </summary>
    internal sealed class DropBoxAccount
    {
        public readonly string Work = TestFolder.Create();
        public readonly string Server;
        public readonly StorageProvider Provider = new StorageProvider("DropBox", "ann");
        public readonly List<UploadedSignal> Signals = new List<UploadedSignal>();
        public DropBoxSyncEngine Engine;

        public DropBoxAccount(string password = "pw", Stream token = null, string proxy = null)
        {
            // StandInServer.Folder is static, so each new account repoints it at its own Work
            // folder.
            StandInServer.Folder = Path.Combine(Work, "server");
            // Returns the account's server root, which Remote builds on.
            Server = StandInServer.AddAccount("ann", "pw");
            Engine = Open(password, token, proxy);
        }

        public DropBoxSyncEngine Open(string password = "pw", Stream token = null, string proxy = null)
        {
            // Each call builds a new engine over the same Work/local folder; the caller replaces
            // Engine and closes the old engine's store.
            return new DropBoxSyncEngine(Path.Combine(Work, "local"), Provider, password, token, proxy);
        }

        /// <summary>
        /// Holds the store and the guid-folder copies, with Temp under it.
        /// </summary>
        public string Storage { get { return Engine.storagePath; } }

        /// <summary>
        /// Relative to Work, not to the engine's local folder, so files written here serve as
        /// import sources.
        /// </summary>
        public string Local(string relative) { return Path.Combine(Work, relative); }

        public string Remote(string relative) { return Path.Combine(Server, relative); }

        public string Write(string path, string text)
        {
            // Creates missing parent folders so a nested path can be written in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Runs a full pass (or the push half) and gives the error list SyncCompleted reported.
        /// </summary>
        public List<SyncError> Sync(bool pushOnly = false)
        {
            List<SyncError> errors = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            BaseSyncEngine.SyncCompletedHandler handler = (sender, errorList, notes, signal) =>
            {
                // Upload signals accumulate across passes; a null signal ends this pass.
                if (signal != null)
                    lock (Signals) Signals.Add(signal);
                else { errors = errorList; done.Set(); }
            };
            Engine.SyncCompleted += handler;
            if (pushOnly) Engine.ApplyChanges(); else Engine.StartSync();
            Assert.True(done.Wait(30000), "SyncCompleted did not fire");
            // Workers can still run after SyncCompleted. The counter restarts whenever a worker is
            // busy, so the loop ends after three idle checks 30 ms apart if none is ever busy, or
            // two checks after the last busy one.
            for (int idle = 0; idle < 3; idle++)
            {
                if (Engine.GetBackgroundWorkerIsBusy()) idle = 0;
                Thread.Sleep(30);
            }
            Engine.SyncCompleted -= handler;
            return errors;
        }

        /// <summary>
        /// Ordinal order puts uppercase before lowercase, so /Trip/Sub/... sorts before
        /// /Trip/a.txt.
        /// </summary>
        public static string[] Paths(IEnumerable<SyncFile> files) { return files.Select(f => f.FilePath).OrderBy(p => p, StringComparer.Ordinal).ToArray(); }

        public static string[] Paths(IEnumerable<SyncFolder> folders) { return folders.Select(f => f.FolderPath).OrderBy(p => p, StringComparer.Ordinal).ToArray(); }
    }

    public class DropBoxTests
    {
        private readonly DropBoxAccount account = new DropBoxAccount();

        // A local tree Trip/{a.txt, b.jpg, Sub/{c.txt, Deep/d.txt}} imported at the root, and x.pdf added at the root.
        private DropBoxSyncEngine Imported()
        {
            account.Write(account.Local("in/Trip/a.txt"), "aaa");
            account.Write(account.Local("in/Trip/b.jpg"), "bbbb");
            account.Write(account.Local("in/Trip/Sub/c.txt"), "c");
            account.Write(account.Local("in/Trip/Sub/Deep/d.txt"), "dd");
            account.Write(account.Local("in/x.pdf"), "xxxxx");
            // The folder goes in with a null parent, at the root, and the file with "/" as its
            // target folder.
            account.Engine.ClientInsertFolder(account.Local("in/Trip"), null);
            account.Engine.ClientInsertFile(account.Local("in/x.pdf"), "/");
            return account.Engine;
        }

        [Fact]
        public void AccountOpensOnAFreshFolderAndReopensWithItsRows()
        {
            DropBoxSyncEngine engine = account.Engine;
            // The engine creates Storage/Temp as soon as it opens.
            Assert.True(Directory.Exists(Path.Combine(account.Storage, "Temp")));
            engine.ClientInsertFolder("Docs", null);
            // Closing the store lets a second engine open the same folder and find the Docs row.
            engine.CloseMetadataConnection();

            // The proxy setting is a list of key=value pairs joined by "&".
            DropBoxSyncEngine again = account.Open("pw", null, "type=http://proxy.test&port=8123&username=u&password=p");
            Assert.Equal("/Docs", again.GetSyncFolder("/Docs").FolderPath);
            // The proxy is set on the process-wide WebRequestManager.Instance, with an address
            // built from type and port and credentials from username and password.
            Assert.Equal(new Uri("http://proxy.test:8123/"), WebRequestManager.Instance.Proxy.Address);
            Assert.Equal("u", ((System.Net.NetworkCredential)WebRequestManager.Instance.Proxy.Credentials).UserName);
            again.CloseMetadataConnection();
        }

        [Fact]
        public void QueryListsDirectChildrenWithCategoryFilterAndOnlyForThisAccount()
        {
            DropBoxSyncEngine engine = Imported();
            List<SyncFile> files;
            List<SyncFolder> folders;

            // A null folder means the root: only its direct children are listed, not Trip's
            // contents.
            engine.QueryFilesAndFolders(null, null, null, out files, out folders);
            Assert.Equal(new[] { "/x.pdf" }, DropBoxAccount.Paths(files));
            Assert.Equal(new[] { "/Trip" }, DropBoxAccount.Paths(folders));

            SyncFolder trip = engine.GetSyncFolder("/Trip");
            // Passing the account's own provider gives the same view as passing null.
            engine.QueryFilesAndFolders(trip, account.Provider, null, out files, out folders);
            Assert.Equal(new[] { "/Trip/a.txt", "/Trip/b.jpg" }, DropBoxAccount.Paths(files));
            Assert.Equal(new[] { "/Trip/Sub" }, DropBoxAccount.Paths(folders));
            SyncFile a = files.Single(f => f.FileName == "a.txt");
            Assert.Equal(3, a.Length);
            // Imported rows take the source file's length and write time.
            Assert.Equal(File.GetLastWriteTime(account.Local("in/Trip/a.txt")), a.LastModifiedDateTime);

            // The category filters files only: Image leaves b.jpg, and Document below still
            // returns the Deep folder.
            engine.QueryFilesAndFolders(trip, account.Provider, CategoryObjects.Image, out files, out folders);
            Assert.Equal(new[] { "/Trip/b.jpg" }, DropBoxAccount.Paths(files));
            engine.QueryFilesAndFolders(engine.GetSyncFolder("/Trip/Sub"), null, CategoryObjects.Document, out files, out folders);
            Assert.Equal(new[] { "/Trip/Sub/c.txt" }, DropBoxAccount.Paths(files));
            Assert.Equal(new[] { "/Trip/Sub/Deep" }, DropBoxAccount.Paths(folders));

            // A folder with the same path under another account's provider lists nothing.
            SyncFolder others = new DropBoxSyncFolder("/Trip", new StorageProvider("DropBox", "bob"), false, 0, false);
            engine.QueryFilesAndFolders(others, null, null, out files, out folders);
            Assert.Empty(files);
            Assert.Empty(folders);
        }

        [Fact]
        public void BrowsingGivesFoldersFilesAndSubtrees()
        {
            DropBoxSyncEngine engine = Imported();
            Assert.Equal(new[] { "/Trip" }, DropBoxAccount.Paths(engine.GetSyncFolders(null)));
            Assert.Equal(new[] { "/Trip/Sub" }, DropBoxAccount.Paths(engine.GetSyncFolders(engine.GetSyncFolder("/Trip"))));
            // Unlike GetSyncFolders, GetSyncFiles covers every depth.
            Assert.Equal(new[] { "/Trip/Sub/Deep/d.txt", "/Trip/Sub/c.txt", "/Trip/a.txt", "/Trip/b.jpg", "/x.pdf" }, DropBoxAccount.Paths(engine.GetSyncFiles()));
            Assert.Equal(5, engine.GetSyncFile("/x.pdf").Length);
            // A file path does not resolve as a folder.
            Assert.Null(engine.GetSyncFolder("/x.pdf"));
            // No copies have been opened yet.
            Assert.Empty(engine.GetGuidFiles());

            List<SyncFile> files;
            List<SyncFolder> folders;
            // The result includes the starting folder itself.
            engine.GetAllSubFilesAndFolders("/Trip/Sub", out files, out folders);
            Assert.Equal(new[] { "/Trip/Sub/Deep/d.txt", "/Trip/Sub/c.txt" }, DropBoxAccount.Paths(files));
            Assert.Equal(new[] { "/Trip/Sub", "/Trip/Sub/Deep" }, DropBoxAccount.Paths(folders));
            // The sum of the five imported contents: aaa, bbbb, c, dd and xxxxx.
            Assert.Equal(3 + 4 + 1 + 2 + 5, engine.GetStorageSize());

            SyncFolder trip = engine.GetSyncFolder("/Trip");
            ((SyncFolder)trip.Clone()).FolderPath = "/Elsewhere";
            Assert.Equal("/Trip", trip.FolderPath);
            SyncFile x = engine.GetSyncFile("/x.pdf");
            ((SyncFile)x.Clone()).FileIsChecked = true;
            Assert.False(x.FileIsChecked);
        }

        [Fact]
        public void SearchMatchesNamesInTheWholeTreeOrUnderAFolder()
        {
            DropBoxSyncEngine engine = Imported();
            List<SyncFile> files;
            List<SyncFolder> folders;
            // Matching ignores case: ".TXT" finds the three .txt files at any depth, but not b.jpg
            // or x.pdf.
            engine.SearchFileAndFolder(".TXT", null, out files, out folders);
            Assert.Equal(new[] { "/Trip/Sub/Deep/d.txt", "/Trip/Sub/c.txt", "/Trip/a.txt" }, DropBoxAccount.Paths(files));
            // Under /Trip/Sub only names below it are searched; Deep contains an "e", while c.txt
            // and d.txt do not.
            engine.SearchFileAndFolder("e", engine.GetSyncFolder("/Trip/Sub"), out files, out folders);
            Assert.Empty(files);
            Assert.Equal(new[] { "/Trip/Sub/Deep" }, DropBoxAccount.Paths(folders));
            // An empty search term matches nothing.
            engine.SearchFileAndFolder("", null, out files, out folders);
            Assert.Empty(files);
            Assert.Empty(folders);
        }

        [Fact]
        public void ClientEditsAreRecordedForTheNextPass()
        {
            DropBoxSyncEngine engine = Imported();
            engine.ClientInsertFolder("New", engine.GetSyncFolder("/Trip"));
            // The move runs before the delete, so Sub and its subtree are not deleted with Trip.
            engine.ClientMoveFileAndFolder("/Trip/Sub", "/");
            engine.ClientDeleteFileAndFolder(engine.GetSyncFolder("/Trip"));

            List<DropBoxMetadataEntry> changed = engine.DropBoxMetadataStore.GetChangedMetadataEntry();
            DropBoxMetadataEntry x = changed.Single(e => e.RelativeName == "/x.pdf");
            // x.pdf is recorded as a new file not yet on the server.
            Assert.True(!x.OnServer && !x.IsDeleted && !x.IsMoved && x.Length == 5 && !x.IsFolder);
            DropBoxMetadataEntry moved = changed.Single(e => e.RelativeName == "/Sub");
            // The moved folder keeps its old path in OriRelativeName.
            Assert.True(moved.IsMoved && !moved.IsDeleted && moved.OriRelativeName == "/Trip/Sub");
            // Paths under a moved folder follow it to the new location.
            Assert.Equal("/Sub/Deep/d.txt", engine.GetSyncFile("/Sub/Deep/d.txt").FilePath);
            Assert.Null(engine.GetSyncFile("/Trip/Sub/c.txt"));

            string[] deleted = changed.Where(e => e.IsDeleted).Select(e => e.RelativeName).OrderBy(p => p, StringComparer.Ordinal).ToArray();
            // Only what was still under Trip is marked deleted, New included.
            Assert.Equal(new[] { "/Trip", "/Trip/New", "/Trip/a.txt", "/Trip/b.jpg" }, deleted);
            List<SyncFile> files;
            List<SyncFolder> folders;
            engine.QueryFilesAndFolders(null, null, null, out files, out folders);
            // Deleted entries are hidden from queries.
            Assert.Equal(new[] { "/Sub" }, DropBoxAccount.Paths(folders));

            // Renaming rewrites the paths of changed entries below /Trip but keeps their
            // OriRelativeName.
            engine.DropBoxMetadataStore.RenameDropBoxEntry("/Trip", "/Tour");
            Assert.Equal("/Trip/a.txt", engine.DropBoxMetadataStore.GetChangedMetadataEntry().Single(e => e.RelativeName == "/Tour/a.txt").OriRelativeName);
        }
    }
}
