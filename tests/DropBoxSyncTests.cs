/*
 * Exercises DropBoxSyncEngine end to end against a server folder on disk. Each test writes or
 * deletes server files directly, calls the engine's client methods, runs a pass through
 * DropBoxAccount.Sync, and then checks the server tree, the metadata rows, the upload signals and
 * the guid-folder copies. xUnit builds a new class instance for each test, so every test starts
 * with its own DropBoxAccount and folders. ServerTree and Rows return sorted string snapshots, so
 * a whole state can be compared in one Assert.Equal, including the check that an idle pass changes
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FenbeRio.Tests
{
    public class DropBoxSyncTests
    {
        private readonly DropBoxAccount account = new DropBoxAccount();

        /// <summary>
        /// Paths are cut to start at the account's server root, use '/' separators and are sorted
        /// ordinally; for example, &lt;Server&gt;\Docs\a.txt becomes /Docs/a.txt.
        /// </summary>
        private string[] ServerTree()
        {
            return Directory.GetFileSystemEntries(account.Server, "*", SearchOption.AllDirectories)
                .Select(p => p.Substring(account.Server.Length).Replace('\\', '/')).OrderBy(p => p, StringComparer.Ordinal).ToArray();
        }

        private string[] Rows()
        {
            DropBoxSyncEngine engine = account.Engine;
            List<SyncFile> files;
            List<SyncFolder> folders;
            // The asserts show that the "" query returns the whole tree, nested entries included.
            engine.DropBoxMetadataStore.GetChildrenOf("", out files, out folders);
            // Files render as path:length:ticks:guid-folder and folders as bare paths, so a change
            // to any size, time or copy shows up when two snapshots are compared.
            return files.Select(f => f.FilePath + ":" + f.Length + ":" + f.LastModifiedDateTime.Ticks + ":" + f.GuidFolder)
                .Concat(folders.Select(f => f.FolderPath)).OrderBy(p => p, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void StartSyncPullsAndPushesBothWays()
        {
            DropBoxSyncEngine engine = account.Engine;
            account.Write(account.Remote("Docs/a.txt"), "a");
            account.Write(account.Remote("b.txt"), "bb");
            account.Write(account.Remote("q?.txt"), "q");
            // The first pass pulls the three server files; the row for q?.txt is asserted as
            // /q.txt, while the server file keeps its name.
            Assert.Empty(account.Sync());
            Assert.Equal(new[] { "/Docs", "/Docs/a.txt", "/b.txt", "/q.txt" }, Rows().Select(r => r.Split(':')[0]).ToArray());
            // The pulled row carries the server file's own write time.
            Assert.Equal(File.GetLastWriteTime(account.Remote("b.txt")), engine.GetSyncFile("/b.txt").LastModifiedDateTime);

            // client side: an imported tree and a file; server side: a change, a delete and a new file
            account.Write(account.Local("in/Up/Inner/u.txt"), "uuu");
            account.Write(account.Local("in/f.txt"), "ffff");
            // A local folder path with a null parent imports the whole subtree at the root,
            // Up/Inner/u.txt included.
            engine.ClientInsertFolder(account.Local("in/Up"), null);
            engine.ClientInsertFile(account.Local("in/f.txt"), "/Docs");
            account.Write(account.Remote("b.txt"), "changed");
            File.Delete(account.Remote("Docs/a.txt"));
            account.Write(account.Remote("n.txt"), "n");
            // A single pass both uploads the client additions and pulls the server change, the
            // delete and the new file.
            Assert.Empty(account.Sync());
            Assert.Equal("uuu", File.ReadAllText(account.Remote("Up/Inner/u.txt")));
            Assert.Equal("ffff", File.ReadAllText(account.Remote("Docs/f.txt")));
            // Only the two uploaded files report successful signals, each with the file's path as
            // its Id.
            Assert.Equal(new[] { "/Docs/f.txt", "/Up/Inner/u.txt" }, account.Signals.Where(s => s.Success).Select(s => s.Id).OrderBy(p => p).ToArray());
            // 7 is the length of "changed", so the row took the new server size.
            Assert.Equal(7, engine.GetSyncFile("/b.txt").Length);
            Assert.Null(engine.GetSyncFile("/Docs/a.txt"));
            Assert.NotNull(engine.GetSyncFile("/n.txt"));

            // client move and delete (a folder with its file: children go first)
            engine.ClientMoveFileAndFolder("/b.txt", "/Docs");
            // Deleting /Up also removes Inner and u.txt from the server, as the tree check below
            // shows.
            engine.ClientDeleteFileAndFolder(engine.GetSyncFolder("/Up"));
            engine.ClientDeleteFileAndFolder(engine.GetSyncFile("/n.txt"));
            Assert.Empty(account.Sync());
            Assert.Equal(new[] { "/Docs", "/Docs/b.txt", "/Docs/f.txt", "/q?.txt" }, ServerTree());
            Assert.Equal(new[] { "/Docs", "/Docs/b.txt", "/Docs/f.txt", "/q.txt" }, Rows().Select(r => r.Split(':')[0]).ToArray());

            // A further pass with nothing changed must leave the rows, the server tree and the
            // signal count exactly as they were.
            string[] rows = Rows();
            int signals = account.Signals.Count;
            Assert.Empty(account.Sync());
            Assert.Equal(rows, Rows());
            Assert.Equal(new[] { "/Docs", "/Docs/b.txt", "/Docs/f.txt", "/q?.txt" }, ServerTree());
            Assert.Equal(signals, account.Signals.Count);
        }
    

        [Fact]
        public void ApplyChangesPushesWithoutPulling()
        {
            DropBoxSyncEngine engine = account.Engine;
            account.Write(account.Remote("server.txt"), "s");
            // A bare name with a null parent makes a root folder /Empty; Inside is then created
            // under it.
            engine.ClientInsertFolder("Empty", null);
            engine.ClientInsertFolder("Inside", engine.GetSyncFolder("/Empty"));
            // Push-only: the new folders reach the server, but server.txt gets no row because
            // nothing is pulled.
            Assert.Empty(account.Sync(true));
            Assert.Equal(new[] { "/Empty", "/Empty/Inside", "/server.txt" }, ServerTree());
            Assert.Null(engine.GetSyncFile("/server.txt"));
            // After the push, no entry is left marked as changed.
            Assert.Empty(engine.DropBoxMetadataStore.GetChangedMetadataEntry());
        }

        [Fact]
        public void SignInWithPasswordSavedTokenOrUpdatedCredential()
        {
            // the engine saves the account under the user's data folder: this test's own one
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Points the account file at this test's Work folder; the finally block restores the
            // old value even if the pass fails.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", account.Work);
            string[] lines;
            try
            {
                Assert.Empty(account.Sync());
                lines = File.ReadAllLines(Path.Combine(account.Work, "NorvavexCloud", "DropBox_ann.account"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            }
            // The third line of the account file holds the password, and the fourth, read below,
            // holds a Base64 token.
            Assert.Equal("pw", lines[2]);

            // a later start hands the saved token in; the wrong password is not needed then
            MemoryStream token = new MemoryStream();
            byte[] bytes = Convert.FromBase64String(lines[3]);
            token.Write(bytes, 0, bytes.Length);
            // Closes the old engine's store before a new engine is opened on the same folder.
            account.Engine.CloseMetadataConnection();
            // With the saved token handed in, the pass succeeds even though the password is wrong.
            account.Engine = account.Open("wrong", token);
            Assert.Empty(account.Sync());

            account.Engine.CloseMetadataConnection();
            account.Engine = account.Open("wrong");
            // Without a token, the wrong password makes the pass end with exactly one error,
            // raised at initialization.
            SyncError error = account.Sync().Single();
            Assert.Equal(Constants.LoginError, error.Message);
            Assert.Equal(Operation.Initialization, error.Operation);
            // Updating the credential on the same engine lets the next pass sign in.
            account.Engine.UpdateCredential("pw");
            Assert.Empty(account.Sync());
        }

        [Fact]
        public void OpenFileDownloadsIntoTempOrSyncedGuidFolderAndReusesTheCopy()
        {
            DropBoxSyncEngine engine = account.Engine;
            account.Write(account.Remote("t.txt"), "temp");
            account.Write(account.Remote("Docs/s.txt"), "synced");
            account.Sync();

            SyncFile temp = engine.GetSyncFile("/t.txt");
            // OpenFile throws Win32Exception here, but the asserts that follow show that the
            // download into the guid folder happened first.
            Assert.Throws<Win32Exception>(() => engine.OpenFile(temp, false));
            string guid = engine.GetFileSyncGuid(temp);
            // Temp copies get a guid starting with "T" and live in Storage/Temp/<guid>.
            Assert.StartsWith("T", guid);
            string folder = Path.Combine(account.Storage, "Temp", guid);
            Assert.Equal("temp", File.ReadAllText(Path.Combine(folder, "t.txt")));
            // A marker file named after the guid sits beside the copy.
            Assert.True(File.Exists(Path.Combine(folder, guid + "._#hidden")));
            Assert.Equal(Path.Combine(folder, "t.txt"), engine.GetFileInGuidFolder(folder));
            // A second open reuses the existing copy and keeps the same guid.
            Assert.Throws<Win32Exception>(() => engine.OpenFile(temp, false));
            Assert.Equal(guid, engine.GetFileSyncGuid(temp));

            // a synced guid whose folder is gone, then one whose folder lost its file: fresh downloads beside the store
            SyncFile synced = engine.GetSyncFile("/Docs/s.txt");
            // A fresh synced guid has no folder yet, so the next open creates Storage/<guid> for
            // it.
            engine.DropBoxMetadataStore.SetGuid(GuidManager.GenSyncedGuid(), "/Docs/s.txt");
            Assert.Throws<Win32Exception>(() => engine.OpenFile(synced, false));
            string sguid = engine.GetFileSyncGuid(synced);
            Assert.Equal("synced", File.ReadAllText(Path.Combine(account.Storage, sguid, "s.txt")));
            // With the copy removed, the next open downloads again under a new synced guid.
            File.Delete(Path.Combine(account.Storage, sguid, "s.txt"));
            Assert.Throws<Win32Exception>(() => engine.OpenFile(synced, false));
            Assert.True(GuidManager.IsSyncGuid(engine.GetFileSyncGuid(synced)));
            Assert.NotEqual(sguid, engine.GetFileSyncGuid(synced));
            // Both files now have a copy, so both are listed.
            Assert.Equal(new[] { "/Docs/s.txt", "/t.txt" }, DropBoxAccount.Paths(engine.GetGuidFiles()));
        }

        // Opens path with a copy in a guid folder (synced or temp) and gives the copy's path.
        private string Copy(string path, bool synced)
        {
            DropBoxSyncEngine engine = account.Engine;
            // A synced copy needs its guid set first; otherwise OpenFile makes a temp copy.
            if (synced)
                engine.DropBoxMetadataStore.SetGuid(GuidManager.GenSyncedGuid(), path);
            Assert.Throws<Win32Exception>(() => engine.OpenFile(engine.GetSyncFile(path), false));
            string guid = engine.GetFileSyncGuid(engine.GetSyncFile(path));
            // For example, "/s.txt" synced gives Storage/<guid>/s.txt, and temp gives
            // Storage/Temp/<guid>/s.txt.
            return Path.Combine(synced ? account.Storage : Path.Combine(account.Storage, "Temp"), guid, Path.GetFileName(path));
        }

        [Fact]
        public void CopiesFollowServerChangesAndEditsAreUploadedLaterTimeWinning()
        {
            account.Write(account.Remote("first.txt"), "pulled a pass earlier than the others");
            account.Sync();
            foreach (string name in new[] { "s.txt", "t.txt", "local.txt", "remote.txt" })
                account.Write(account.Remote(name), "old " + name);
            account.Sync();
            // Each file now has a copy: s, local and remote under synced guids, and t under a temp
            // guid.
            string s = Copy("/s.txt", true), t = Copy("/t.txt", false), local = Copy("/local.txt", true), remote = Copy("/remote.txt", true);

            account.Write(account.Remote("s.txt"), "server edit s");
            account.Write(account.Remote("t.txt"), "server edit t");
            // local's copy is newer than its server file, which is backdated five minutes, so the
            // client edit should win.
            account.Write(local, "client edit wins");
            account.Write(account.Remote("local.txt"), "server edit loses");
            File.SetLastWriteTime(account.Remote("local.txt"), DateTime.Now.AddMinutes(-5));
            // remote is the reverse case: the copy is backdated and the server file is written
            // after it.
            account.Write(remote, "client edit loses");
            File.SetLastWriteTime(remote, DateTime.Now.AddMinutes(-5));
            account.Write(account.Remote("remote.txt"), "server edit wins");
            // One pass settles all four files: the server edits reach the s and t copies, and for
            // local and remote the newer side wins on both server and copy.
            Assert.Empty(account.Sync());
            Assert.Equal("server edit s", File.ReadAllText(s));
            Assert.Equal("server edit t", File.ReadAllText(t));
            Assert.Equal("client edit wins", File.ReadAllText(account.Remote("local.txt")));
            Assert.Equal("client edit wins", File.ReadAllText(local));
            Assert.Equal("server edit wins", File.ReadAllText(account.Remote("remote.txt")));
            Assert.Equal("server edit wins", File.ReadAllText(remote));

            // Editing a copy with no server change uploads it on the next pass.
            account.Write(s, "client edit s");
            Assert.Empty(account.Sync());
            Assert.Equal("client edit s", File.ReadAllText(account.Remote("s.txt")));
            // 13 is the length of "client edit s".
            Assert.Equal(13, account.Engine.GetSyncFile("/s.txt").Length);

            // The losing local edit is the last one, and a server change follows its own.
            account.Write(remote, "older client edit");
            File.SetLastWriteTime(remote, DateTime.Now.AddMinutes(-5));
            account.Write(account.Remote("remote.txt"), "newer server edit");
            account.Write(account.Remote("s.txt"), "server edit after it");
            Assert.Empty(account.Sync());
            Assert.Equal("newer server edit", File.ReadAllText(remote));
            Assert.Equal("server edit after it", File.ReadAllText(s));
        }
    

        [Fact]
        public void ServerStreamsAndKeepingOrDroppingCopies()
        {
            DropBoxSyncEngine engine = account.Engine;
            account.Write(account.Remote("Docs/s.txt"), "server bytes");
            account.Write(account.Remote("u.txt"), "u");
            account.Sync();
            Assert.Equal("server bytes", new StreamReader(engine.GetServerStream("/Docs/s.txt")).ReadToEnd());

            SyncFile file = engine.GetSyncFile("/Docs/s.txt");
            // SynchronizeFile fills file.ServerStream in the background; the loop waits up to 200
            // × 20 ms = 4 s for it.
            engine.SynchronizeFile(file);
            for (int i = 0; i < 200 && file.ServerStream == null; i++)
                Thread.Sleep(20);
            Assert.Equal("server bytes", new StreamReader(file.ServerStream).ReadToEnd());

            string copy = Copy("/Docs/s.txt", true);
            // Unsynchronizing removes the copy's guid folder and clears the file's guid.
            engine.UnSynchronizeFile(engine.GetSyncFile("/Docs/s.txt"));
            Assert.False(Directory.Exists(Path.GetDirectoryName(copy)));
            Assert.True(string.IsNullOrEmpty(engine.GetFileSyncGuid(file)));
            // For a file that has no copy, the call leaves the storage folder in place.
            engine.UnSynchronizeFile(engine.GetSyncFile("/u.txt"));
            Assert.True(Directory.Exists(account.Storage));
        }

        [Fact]
        public void ClearTempFolderDropsUneditedCopiesOnly()
        {
            DropBoxSyncEngine engine = account.Engine;
            account.Write(account.Remote("kept.txt"), "k");
            account.Write(account.Remote("dropped.txt"), "d");
            account.Sync();
            string kept = Copy("/kept.txt", false), dropped = Copy("/dropped.txt", false);
            account.Write(kept, "edited");
            // Set one minute ahead, so kept counts as edited after its download.
            File.SetLastWriteTime(kept, DateTime.Now.AddMinutes(1));
            // Two folders under Temp with no row behind them.
            Directory.CreateDirectory(Path.Combine(account.Storage, "Temp", "Aorphan"));
            Directory.CreateDirectory(Path.Combine(account.Storage, "Temp", "Zorphan"));

            // Only kept's folder survives: dropped's unedited copy and both row-less folders are
            // removed, and dropped's guid is cleared.
            engine.ClearTempFolder();
            Assert.Equal(new[] { Path.GetDirectoryName(kept) }, Directory.GetDirectories(Path.Combine(account.Storage, "Temp")));
            Assert.True(string.IsNullOrEmpty(engine.GetFileSyncGuid(engine.GetSyncFile("/dropped.txt"))));
            Assert.False(string.IsNullOrEmpty(engine.GetFileSyncGuid(engine.GetSyncFile("/kept.txt"))));
        }

        [Fact]
        public void InsertFileWritesTheStreamWithItsTimeAndReadOnlyFlag()
        {
            string path = Path.Combine(account.Work, "copy.txt");
            DateTime time = new DateTime(2020, 5, 6, 7, 8, 9);
            File.WriteAllText(path, "a much longer old content");
            // The bytes 65 and 66 are ASCII "A" and "B"; the longer old content must be gone
            // entirely, not partly overwritten.
            Assert.True(account.Engine.InsertFile(new MemoryStream(new byte[] { 65, 66 }), path, true, time));
            Assert.Equal("AB", File.ReadAllText(path));
            Assert.Equal(time, File.GetLastWriteTime(path));
            Assert.True((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0);
            // The target lies under a file and cannot be created, so InsertFile returns false
            // instead of throwing.
            Assert.False(account.Engine.InsertFile(new MemoryStream(), Path.Combine(path, "x.txt"), false, time));
        }

        [Fact]
        public void StopSyncEndsThePassBeforeItPulls()
        {
            account.Write(account.Remote("a.txt"), "a");
            List<SyncError> errors = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            account.Engine.SyncCompleted += (sender, errorList, notes, signal) => { errors = errorList; done.Set(); };
            // Stops right after starting, before the pass reaches the pull.
            account.Engine.StartSync();
            account.Engine.StopSync();
            Assert.True(done.Wait(10000));
            // A stopped pass still reports completion, with an empty error list.
            Assert.Empty(errors);
            // Waits for the workers to go idle so the check below sees the final state.
            while (account.Engine.GetBackgroundWorkerIsBusy())
                Thread.Sleep(20);
            Assert.Null(account.Engine.GetSyncFile("/a.txt"));
            // A later full pass still pulls a.txt.
            Assert.Empty(account.Sync());
            Assert.NotNull(account.Engine.GetSyncFile("/a.txt"));
        }
    }
}
