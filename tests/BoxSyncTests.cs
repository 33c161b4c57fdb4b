/*
 * Runs whole sync passes of a Box account: each test changes the server through account.Server, or
 * the local side through the engine's Client methods and through files under account.Work or
 * storagePath, then calls account.Sync and checks both the server and the engine's rows. Sync
 * returns the errors reported in that pass, so Assert.Empty means a clean pass, while Completions
 * and Signals hold the pass completions and the per-item results the engine reported. Snapshot
 * turns every file and folder row into one sorted string so that two passes can be compared, and
 * File looks up a file row by its numeric server id. Temp copies under storagePath/tmp and synced
 * copies under storagePath are checked by path and by their guid folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using BoxSync.Core.Primitives;
using Xunit;

namespace FenbeRio.Tests
{
    /// <summary>
    /// Sign-in, both sync directions, local copies and sharing of a Box account against the Box
    /// stand-in.
    /// </summary>
    public class BoxSyncTests
    {
        private static string Snapshot(BoxTestAccount account)
        {
            // Each file contributes its id, parent, name, modified ticks, length and shared flag,
            // and each folder its id, parent, name and Lmt; the ordinal sort makes the result
            // independent of row order, so any rewrite of a row shows up as a difference.
            return string.Join(";", account.Engine.GetSyncFiles().Cast<BoxNetSyncFile>().Select(f => f.Id + "," + f.DirId + "," + f.FileName + "," + f.LastModifiedDateTime.Ticks + "," + f.Length + "," + f.IsShared)
                .Concat(account.Engine.GetAllSyncFolders().Cast<BoxNetSyncFolder>().Select(f => f.Id + "," + f.DirId + "," + f.FolderName + "," + f.Lmt))
                .OrderBy(s => s, StringComparer.Ordinal));
        }

        private static BoxNetSyncFile File(BoxTestAccount account, long id)
        {
            // Returns null when no row has that id, as it does for a file deleted on the server.
            return (BoxNetSyncFile)account.Engine.GetSyncFile(id.ToString());
        }

        private static void Overwrite(BoxTestAccount account, long id, string text)
        {
            // The new server length is the UTF-8 byte count of text; for example, "changed" gives
            // 7.
            using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)))
                account.Server.OverwriteFile("ignored", id, stream);
        }

        private static string AccountFile(BoxTestAccount account)
        {
            // Path of the saved-account file for this account; the sign-in test expects line index
            // 2 of the file to hold the password.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\JoukuuC", "Box_" + account.Name + ".account");
        }

        [Fact]
        public void StartSyncPullsNewChangedMovedSharedAndDeletedItems()
        {
            BoxTestAccount account = new BoxTestAccount();
            long docs = account.Server.CreateFolder("Docs", 0, false).Folder.ID;
            long other = account.Server.CreateFolder("Other", 0, false).Folder.ID;
            long d = account.AddFile(docs, "d.txt", "d");
            long a = account.AddFile(docs, "a.txt", "a");
            long b = account.AddFile(0, "b.txt", "b");
            long c = account.AddFile(docs, "c.txt", "cc");
            long e = account.AddFile(0, "e.txt", "e");

            // The first pass pulls all five files; the storage size is 1+1+1+2+1 = 6 bytes,
            // counting c.txt as 2.
            Assert.Empty(account.Sync());
            Assert.Equal(1, account.Completions);
            Assert.Equal(5, account.Engine.GetSyncFiles().Count);
            Assert.Equal(docs.ToString(), File(account, c).DirId);
            Assert.Equal(2, File(account, c).Length);
            Assert.Equal(6, account.Engine.GetStorageSize());
            string pulled = Snapshot(account);
            // A second pass with no server change must leave every row exactly as it was, modified
            // ticks included.
            Assert.Empty(account.Sync());
            Assert.Equal(pulled, Snapshot(account));

            // Each kind of server change is made once: a rename, a move, an overwrite, a public
            // share, a delete, and a new folder holding a new file.
            account.Server.RenameObject(a, ObjectType.File, "a2.txt");
            account.Server.MoveObject(b, ObjectType.File, other);
            Overwrite(account, c, "changed");
            account.Server.PublicShare(d, ObjectType.File, null, "", new string[0]);
            account.Server.DeleteObject(e, ObjectType.File);
            long added = account.Server.CreateFolder("New", docs, false).Folder.ID;
            long n = account.AddFile(added, "n.txt", "n");

            Assert.Empty(account.Sync());
            Assert.Equal("a2.txt", File(account, a).FileName);
            Assert.Equal(other.ToString(), File(account, b).DirId);
            Assert.Equal(7, File(account, c).Length);
            Assert.True(File(account, d).IsShared);
            Assert.False(File(account, c).IsShared);
            Assert.Null(File(account, e));
            // The new folder and the file inside it arrive in the same pass, with the folder under
            // Docs and the file under the new folder.
            Assert.Equal(docs.ToString(), ((BoxNetSyncFolder)account.Engine.GetSyncFolder(added.ToString())).DirId);
            Assert.Equal(added.ToString(), File(account, n).DirId);
        }

        [Fact]
        public void ClientInsertsMovesAndDeletesReachTheServer()
        {
            BoxTestAccount account = new BoxTestAccount();
            long docs = account.Server.CreateFolder("Docs", 0, false).Folder.ID;
            long keep = account.AddFile(docs, "k.txt", "k");
            long gone = account.AddFile(0, "gone.txt", "g");
            Assert.Empty(account.Sync());

            string photos = Path.Combine(account.Work, "Photos");
            Directory.CreateDirectory(Path.Combine(photos, "Trip"));
            System.IO.File.WriteAllText(Path.Combine(photos, "x.jpg"), "x");
            System.IO.File.WriteAllText(Path.Combine(photos, "Trip", "y.png"), "yy");
            System.IO.File.WriteAllText(Path.Combine(account.Work, "z.txt"), "zzz");
            // Three client inserts are queued: the Photos tree, z.txt into Docs, and "Empty",
            // which exists only as a path and is never created on disk.
            account.Engine.ClientInsertFolder(photos, null);
            account.Engine.ClientInsertFile(Path.Combine(account.Work, "z.txt"), docs.ToString());
            account.Engine.ClientInsertFolder(Path.Combine(account.Work, "Empty"), account.Engine.GetSyncFolder(docs.ToString()));

            Assert.Empty(account.Sync());
            // Root and Child find a server id by name at the root or under a folder, giving -1
            // when nothing matches.
            long photosId = account.Root("Photos", true);
            long trip = account.Child(photosId, "Trip", true);
            long y = account.Child(trip, "y.png", false);
            Assert.Equal("yy", System.IO.File.ReadAllText(account.ServerPath("Photos/Trip/y.png")));
            Assert.NotEqual(-1, account.Child(photosId, "x.jpg", false));
            Assert.NotEqual(-1, account.Child(docs, "z.txt", false));
            Assert.NotEqual(-1, account.Child(docs, "Empty", true));
            // After the upload no change stays pending, and the row for y.png is keyed by its
            // server id, sits under Trip's server id and is marked OnServer.
            Assert.Empty(account.Store.GetChangedMetadataEntry());
            Assert.Equal(trip.ToString(), File(account, y).DirId);
            Assert.True(account.Store.TryGetRow(y.ToString()).OnServer);
            // Signals must hold a successful result for the Photos folder under the id the server
            // gave it; Completions is now 2, one for each pass.
            Assert.Contains(account.Signals, s => s.Success && s.CommittedId == photosId.ToString());
            Assert.Equal(2, account.Completions);

            account.Engine.ClientMoveFileAndFolder(keep.ToString(), photosId.ToString());
            account.Engine.ClientDeleteFileAndFolder(account.Engine.GetSyncFile(gone.ToString()));
            account.Engine.ClientDeleteFileAndFolder(account.Engine.GetSyncFolder(trip.ToString()));
            // All three client edits go up in one pass: k.txt keeps its id under Photos, while
            // gone.txt and Trip, with y.png inside it, disappear from the server and from the
            // rows.
            Assert.Empty(account.Sync(true));
            Assert.Equal(keep, account.Child(photosId, "k.txt", false));
            Assert.Equal(-1, account.Root("gone.txt", false));
            Assert.Equal(-1, account.Child(photosId, "Trip", true));
            Assert.Equal(photosId.ToString(), File(account, keep).DirId);
            Assert.Null(File(account, gone));
            Assert.Null(File(account, y));
            Assert.Empty(account.Store.GetChangedMetadataEntry());

            account.Engine.ClientInsertFolder(Path.Combine(account.Work, "Later"), null);
            // The move target is the pending id of "Later", which the server does not have yet;
            // after the pass k.txt must sit inside the Later folder the server created.
            account.Engine.ClientMoveFileAndFolder(keep.ToString(), account.Store.GetChangedMetadataEntry().Single().Id);
            Assert.Empty(account.Sync(true));
            Assert.Equal(keep, account.Child(account.Root("Later", true), "k.txt", false));
        }

        [Fact]
        public void ServerOrderAndMoveConflicts()
        {
            BoxTestAccount account = new BoxTestAccount();
            long folderA = account.Server.CreateFolder("A", 0, false).Folder.ID;
            long folderB = account.Server.CreateFolder("B", 0, false).Folder.ID;
            long x = account.AddFile(0, "x.txt", "x");
            long y = account.AddFile(0, "y.txt", "y");
            long z = account.AddFile(0, "z.txt", "z");
            Assert.Empty(account.Sync());

            // x is renamed and moved on the server, y is moved by the client to A and by the
            // server to B, and z is moved only by the client.
            account.Server.RenameObject(x, ObjectType.File, "x2.txt");
            account.Server.MoveObject(x, ObjectType.File, folderA);
            account.Engine.ClientMoveFileAndFolder(y.ToString(), folderA.ToString());
            account.Server.MoveObject(y, ObjectType.File, folderB);
            account.Engine.ClientMoveFileAndFolder(z.ToString(), folderA.ToString());

            Assert.Empty(account.Sync());
            // A rename hides a move made in the same pass; the server's move beats the client's;
            // a client move of an unchanged server item is applied there.
            Assert.Equal("x2.txt", File(account, x).FileName);
            Assert.Equal("0", File(account, x).DirId);
            Assert.Equal(folderB.ToString(), File(account, y).DirId);
            Assert.Equal(y, account.Child(folderB, "y.txt", false));
            Assert.Equal(folderA.ToString(), File(account, z).DirId);
            Assert.Equal(z, account.Child(folderA, "z.txt", false));

            Assert.Empty(account.Sync());
            // The server move of x that the rename hid arrives on the following pass.
            Assert.Equal(folderA.ToString(), File(account, x).DirId);
        }

        [Fact]
        public void OpenFileReusesItsCopyAndClearTempFolderKeepsOnlyEdits()
        {
            BoxTestAccount account = new BoxTestAccount();
            long t = account.AddFile(0, "t.txt", "temp copy");
            long v = account.AddFile(0, "v.txt", "v");
            Assert.Empty(account.Sync());
            string tmp = Path.Combine(account.Engine.storagePath, "tmp");

            // Under Mono on Linux the system opener is not found, so OpenFile ends in Win32Exception.
            Assert.Throws<Win32Exception>(() => account.Engine.OpenFile(File(account, t), false));
            // A file that was only opened gets a guid that IsSyncGuid rejects; its copy lies in
            // tmp/guid next to a marker file named guid + "._#hidden".
            string guid = account.Engine.GetFileSyncGuid(File(account, t));
            Assert.False(GuidManager.IsSyncGuid(guid));
            string copy = Path.Combine(tmp, guid, "t.txt");
            Assert.Equal("temp copy", System.IO.File.ReadAllText(copy));
            Assert.True(System.IO.File.Exists(Path.Combine(tmp, guid, guid + "._#hidden")));
            // GetFileInGuidFolder returns the downloaded copy, not the marker file beside it.
            Assert.Equal(copy, account.Engine.GetFileInGuidFolder(Path.Combine(tmp, guid)));
            // Opening the file again reuses the same guid folder instead of downloading a new
            // copy.
            Assert.Throws<Win32Exception>(() => account.Engine.OpenFile(File(account, t), false));
            Assert.Equal(guid, File(account, t).GuidFolder);
            // A guid folder whose copy is gone gets a fresh download into a new folder.
            System.IO.File.Delete(copy);
            Assert.Throws<Win32Exception>(() => account.Engine.OpenFile(File(account, t), false));
            guid = File(account, t).GuidFolder;
            copy = Path.Combine(tmp, guid, "t.txt");
            Assert.Equal("temp copy", System.IO.File.ReadAllText(copy));
            Assert.Throws<Win32Exception>(() => account.Engine.OpenFile(File(account, v), false));
            // Three folders remain: t's first folder, now without its copy, t's new folder and v's
            // folder.
            Assert.Equal(3, Directory.GetDirectories(tmp).Length);

            // GetServerStream reads the content on the server, not the local copy.
            using (Stream stream = account.Engine.GetServerStream(t.ToString()))
                Assert.Equal("temp copy", new StreamReader(stream).ReadToEnd());

            System.IO.File.WriteAllText(copy, "edited");
            Directory.CreateDirectory(Path.Combine(tmp, "Tstray"));
            // ClearTempFolder keeps only the folder whose copy was edited; v's unedited copy, t's
            // emptied first folder and the stray folder are removed, and v's GuidFolder is reset
            // to empty.
            account.Engine.ClearTempFolder();
            Assert.True(System.IO.File.Exists(copy));
            Assert.Equal(new[] { Path.Combine(tmp, guid) }, Directory.GetDirectories(tmp));
            Assert.Equal(string.Empty, File(account, v).GuidFolder);
        }

        [Fact]
        public void SyncedAndTempCopiesAreKeptUploadedAndRefreshed()
        {
            BoxTestAccount account = new BoxTestAccount();
            long s = account.AddFile(0, "s.txt", "synced copy");
            long t = account.AddFile(0, "t.txt", "temp copy");
            long u = account.AddFile(0, "u.txt", "u");
            long w = account.AddFile(0, "w.txt", "w");
            Assert.Empty(account.Sync());
            string storage = account.Engine.storagePath;

            Assert.Throws<Win32Exception>(() => account.Engine.OpenFile(File(account, t), false));
            Assert.Throws<Win32Exception>(() => account.Engine.OpenFile(File(account, u), false));
            string uTemp = File(account, u).GuidFolder;
            account.Engine.SynchronizeFile(File(account, s));
            account.Engine.SynchronizeFile(File(account, u));
            // Both flags are polled for up to 100 × 100 ms, about 10 seconds, before the copies
            // are checked.
            for (int i = 0; i < 100 && !(File(account, s).IsSync && File(account, u).IsSync); i++)
                Thread.Sleep(100);
            string sGuid = File(account, s).GuidFolder, uGuid = File(account, u).GuidFolder;
            string synced = Path.Combine(storage, sGuid, "s.txt");
            Assert.Equal("synced copy", System.IO.File.ReadAllText(synced));
            Assert.True(System.IO.File.Exists(Path.Combine(storage, sGuid, sGuid + "._#hidden")));
            Assert.Equal("u", System.IO.File.ReadAllText(Path.Combine(storage, uGuid, "u.txt")));
            Assert.True(System.IO.File.Exists(Path.Combine(storage, uGuid, uGuid + "._#hidden")));
            // Synchronizing u, which already had a temp copy, moves it out of tmp: the old tmp
            // folder is gone and the copy sits in storagePath/uGuid with its marker file.
            Assert.False(Directory.Exists(Path.Combine(storage, "tmp", uTemp)));

            System.IO.File.WriteAllText(synced, "synced edit");
            System.IO.File.WriteAllText(Path.Combine(storage, "tmp", File(account, t).GuidFolder, "t.txt"), "temp edit");
            // One pass uploads both the edited synced copy and the edited temp copy; s.txt then
            // has a length of 11, the byte count of "synced edit".
            Assert.Empty(account.Sync());
            Assert.Equal("synced edit", System.IO.File.ReadAllText(account.ServerPath("s.txt")));
            Assert.Equal("temp edit", System.IO.File.ReadAllText(account.ServerPath("t.txt")));
            Assert.Equal(11, File(account, s).Length);

            // A server overwrite of a synced file is written into its local copy on the next pass.
            Overwrite(account, s, "new");
            Assert.Empty(account.Sync());
            Assert.Equal("new", System.IO.File.ReadAllText(synced));
            Assert.Equal("new", System.IO.File.ReadAllText(account.ServerPath("s.txt")));

            // Unsynchronizing s deletes its guid folder and clears GuidFolder; w was never
            // synchronized, and u's folder must stay as it was.
            account.Engine.UnSynchronizeFile(File(account, s));
            account.Engine.UnSynchronizeFile(File(account, w));
            Assert.False(Directory.Exists(Path.Combine(storage, sGuid)));
            Assert.Equal(string.Empty, File(account, s).GuidFolder);
            Assert.True(Directory.Exists(Path.Combine(storage, uGuid)));

            // A refused upload reports its error; the other edits still go up.
            System.IO.File.WriteAllText(Path.Combine(storage, uGuid, "u.txt"), "u edit");
            System.IO.File.WriteAllText(Path.Combine(storage, "tmp", File(account, t).GuidFolder, "t.txt"), "lost edit");
            // t is deleted on the server after its temp copy was edited, so its upload is refused:
            // the pass reports exactly one error, of Operation.Update, while u's edit still
            // reaches the server.
            account.Server.DeleteObject(t, ObjectType.File);
            Assert.Equal(Operation.Update, Assert.Single(account.Sync()).Operation);
            Assert.Equal("u edit", System.IO.File.ReadAllText(account.ServerPath("u.txt")));

            // A copy deleted by hand from its guid folder does not stop the local pass.
            System.IO.File.Delete(Path.Combine(storage, uGuid, "u.txt"));
            System.IO.File.WriteAllText(Path.Combine(account.Work, "n.txt"), "n");
            account.Engine.ClientInsertFile(Path.Combine(account.Work, "n.txt"), "0");
            // Even with u.txt missing from its guid folder, the pass succeeds and the new n.txt is
            // uploaded to the root.
            Assert.Empty(account.Sync());
            Assert.NotEqual(-1, account.Root("n.txt", false));
        }

        [Fact]
        public void SignInWithSavedNoneOrStaleTokenAndUnknownAccount()
        {
            BoxTestAccount saved = new BoxTestAccount();
            // Signing in first and opening with the token syncs without writing the account file.
            saved.Open(saved.SignIn());
            saved.AddFile(0, "f.txt", "f");
            Assert.Empty(saved.Sync());
            Assert.Single(saved.Engine.GetSyncFiles());
            Assert.False(System.IO.File.Exists(AccountFile(saved)));

            BoxTestAccount fresh = new BoxTestAccount();
            fresh.AddFile(0, "f.txt", "f");
            // Without a prior sign-in the pass still succeeds and writes the account file, whose
            // line index 2 holds "pw".
            Assert.Empty(fresh.Sync());
            Assert.Single(fresh.Engine.GetSyncFiles());
            Assert.Equal("pw", System.IO.File.ReadAllLines(AccountFile(fresh))[2]);

            // A stale token followed by UpdateCredential still gives a clean pass, and the account
            // file's password line becomes "new-pw".
            fresh.Open("stale-token").UpdateCredential("new-pw");
            fresh.AddFile(0, "g.txt", "g");
            Assert.Empty(fresh.Sync());
            Assert.Equal(2, fresh.Engine.GetSyncFiles().Count);
            Assert.Equal("new-pw", System.IO.File.ReadAllLines(AccountFile(fresh))[2]);

            BoxTestAccount unknown = new BoxTestAccount(false);
            // An account built with false fails at GetProviderMetadata with a single error, yet
            // the pass still counts one completion.
            SyncError error = Assert.Single(unknown.Sync());
            Assert.Equal(Operation.GetProviderMetadata, error.Operation);
            Assert.Equal(1, unknown.Completions);
        }

        [Fact]
        public void ShareWithSendsTheMessageAndStopSyncEndsThePass()
        {
            BoxTestAccount account = new BoxTestAccount();
            long f = account.AddFile(0, "f.txt", "f");
            account.Engine.ClientInsertFolder(Path.Combine(account.Work, "Later"), null);
            // StopSync, called from the delegate passed to Sync, ends the pass before anything
            // moves: Later stays pending, off the server, and no file is pulled.
            Assert.Empty(account.Sync(false, () => account.Engine.StopSync()));
            Assert.Equal(-1, account.Root("Later", true));
            Assert.Single(account.Store.GetChangedMetadataEntry());
            Assert.Empty(account.Engine.GetSyncFiles());

            Assert.Empty(account.Sync());
            Assert.NotEqual(-1, account.Root("Later", true));

            ShareUser[] users = { new ShareUser { Email = "a@example.org" }, new ShareUser { Email = "b@example.org" } };
            // The first call, with 0 and the placeholder text, is expected to send an empty body;
            // the second, with 1 and "hi", sends "hi"; each body is followed by the fixed footer
            // line.
            account.Engine.ShareWith(users, f.ToString(), 0, "Please add message...", ObjectType.File);
            account.Engine.ShareWith(users.Take(1), f.ToString(), 1, "hi", ObjectType.File);
            Assert.Contains("b@example.org: \n*This email was sent via JoukuuDrive Sync Client.", BoxTestAccount.Service.SentMessages);
            Assert.Contains("a@example.org: hi\n*This email was sent via JoukuuDrive Sync Client.", BoxTestAccount.Service.SentMessages);
            // An unknown id makes ShareWith throw a plain Exception whether the third argument is
            // 0 or 1.
            Assert.Throws<Exception>(() => account.Engine.ShareWith(users, "424242", 1, "hi", ObjectType.File));
            Assert.Throws<Exception>(() => account.Engine.ShareWith(users, "424242", 0, "hi", ObjectType.File));

            // The share made through ShareWith shows up as IsShared only after the next pull.
            Assert.Empty(account.Sync());
            Assert.True(File(account, f).IsShared);
        }
    }
}
