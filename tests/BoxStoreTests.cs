/*
 * Checks the metadata store of a Box account without running a sync: each test adds rows with
 * BoxTestAccount.Row and then reads them back through the engine's browse, lookup and search
 * methods or the store's helpers. Tree builds the one fixed hierarchy that most tests share, and
 * the Names overloads turn results into a sorted, comma-joined string so that assertions do not
 * depend on the order of results. The client-edit tests call the engine's ClientInsert, ClientMove
 * and ClientDelete methods and then check GetChangedMetadataEntry, which is expected to hold every
 * edit not yet sent, with its parent id and its flags.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace FenbeRio.Tests
{
    /// <summary>
    /// Opening a Box account, browsing, search and the client's edits, on rows as a pull writes
    /// them.
    /// </summary>
    public class BoxStoreTests
    {
        // Docs(f1){a.txt, pic.jpg, Sub(f2){b.doc}}, c.mp3
        private static BoxTestAccount Tree()
        {
            // Row takes an id, a parent id, a name, a folder flag and, for files, a length; a
            // parent of "0" puts an item at the root, and the lengths 10+20+30+40 add up to the
            // 100 that GetStorageSize is expected to report.
            BoxTestAccount account = new BoxTestAccount(false);
            account.Row("f1", "0", "Docs", true);
            account.Row("f2", "f1", "Sub", true);
            account.Row("a", "f1", "a.txt", false, 10);
            account.Row("p", "f1", "pic.jpg", false, 20);
            account.Row("b", "f2", "b.doc", false, 30);
            account.Row("c", "0", "c.mp3", false, 40);
            return account;
        }

        private static string Names(IEnumerable<SyncFile> files)
        {
            // The ordinal sort gives the same string whatever order the engine returns, so
            // "a.txt,b.doc,c.mp3,pic.jpg" compares exactly.
            return string.Join(",", files.Select(f => f.FileName).OrderBy(n => n, System.StringComparer.Ordinal));
        }

        private static string Names(IEnumerable<SyncFolder> folders)
        {
            return string.Join(",", folders.Select(f => f.FolderName).OrderBy(n => n, System.StringComparer.Ordinal));
        }

        private static BoxNetMetadataEntry Changed(BoxTestAccount account, string name)
        {
            // Single throws when no entry or more than one entry has the name, so this helper also
            // asserts that the name is unique among the pending changes.
            return account.Store.GetChangedMetadataEntry().Single(e => e.Name == name);
        }

        [Fact]
        public void OpenAccountAgainKeepsRows()
        {
            BoxTestAccount account = new BoxTestAccount(false);
            // The tmp folder under storagePath is expected to exist as soon as the account is
            // built, before any row is written.
            Assert.True(Directory.Exists(Path.Combine(account.Engine.storagePath, "tmp")));
            account.Row("f1", "0", "Docs", true);
            // The store is closed and opened again; the folder row written before the close must
            // still be readable afterwards.
            account.Engine.CloseMetadataConnection();

            account.Open(null);
            Assert.Equal("Docs", account.Engine.GetSyncFolder("f1").FolderName);
            account.Engine.CloseMetadataConnection();
        }

        [Fact]
        public void BrowseListsRootFoldersFilesAndCategories()
        {
            BoxTestAccount account = Tree();
            BoxNetSyncEngine engine = account.Engine;
            List<SyncFile> files;
            List<SyncFolder> folders;

            // A null folder means the root, so only the top level comes back: Docs and c.mp3, and
            // none of the nested items.
            engine.QueryFilesAndFolders(null, null, null, out files, out folders);
            Assert.Equal("Docs", Names(folders));
            Assert.Equal("c.mp3", Names(files));
            // Filtering the root by the Document category leaves no files, since c.mp3 is the only
            // file at that level.
            engine.QueryFilesAndFolders(null, null, CategoryObjects.Document, out files, out folders);
            Assert.Empty(files);

            SyncFolder docs = engine.GetSyncFolder("f1");
            engine.QueryFilesAndFolders(docs, engine.CurrentProvider, null, out files, out folders);
            Assert.Equal("a.txt,pic.jpg", Names(files));
            Assert.Equal("Sub", Names(folders));
            // FilePath is built from the folder names down from the root; backslashes are turned
            // into slashes so that the check holds whichever separator is used.
            Assert.Equal("Docs/a.txt", files.Single(f => f.FileName == "a.txt").FilePath.Replace('\\', '/'));
            engine.QueryFilesAndFolders(docs, null, CategoryObjects.Image, out files, out folders);
            Assert.Equal("pic.jpg", Names(files));

            // A folder with the same id but a different provider account lists nothing, so a
            // listing is tied to the provider as well as to the folder id.
            BoxNetSyncFolder other = new BoxNetSyncFolder("f1", "0", "Docs", new StorageProvider("Box", "someone-else"), 0, false);
            engine.QueryFilesAndFolders(other, null, null, out files, out folders);
            Assert.Empty(files);
            Assert.Empty(folders);

            Assert.Equal("Docs", Names(engine.GetSyncFolders(null)));
            Assert.Equal("Sub", Names(engine.GetSyncFolders(docs)));
            // Unlike QueryFilesAndFolders, GetSyncFiles and GetAllSyncFolders return items at
            // every depth.
            Assert.Equal("a.txt,b.doc,c.mp3,pic.jpg", Names(engine.GetSyncFiles()));
            Assert.Equal("Docs,Sub", Names(engine.GetAllSyncFolders()));

            Assert.Equal(30, engine.GetSyncFile("b").Length);
            // Lookups are typed: the id of a folder gives null from GetSyncFile, and the id of a
            // file gives null from GetSyncFolder.
            Assert.Null(engine.GetSyncFile("f1"));
            Assert.Null(engine.GetSyncFolder("a"));
            Assert.Null(engine.GetSyncFolder("unknown"));
        }

        [Fact]
        public void SubtreeAndGuidFilesAreListedOnce()
        {
            BoxTestAccount account = Tree();
            List<SyncFile> files;
            List<SyncFolder> folders;
            // The subtree of f1 includes f1 itself (Docs) as well as every folder and file below
            // it, each listed once.
            account.Engine.GetAllSubFilesAndFolders("f1", out files, out folders);
            Assert.Equal("Docs,Sub", Names(folders));
            Assert.Equal("a.txt,b.doc,pic.jpg", Names(files));

            Assert.Empty(account.Engine.GetGuidFiles());
            // Once SetGuid binds a guid to file b, that file, and only that file, comes back from
            // GetGuidFiles with IsSync set and the same guid.
            account.Store.SetGuid("Sabc", "b");
            SyncFile guidFile = account.Engine.GetGuidFiles().Single();
            Assert.Equal("Sabc", guidFile.GuidFolder);
            Assert.True(guidFile.IsSync);
            Assert.Equal("Sabc", account.Engine.GetFileSyncGuid(guidFile));
        }

        [Fact]
        public void SearchWithAndWithoutParentAndStorageSize()
        {
            BoxTestAccount account = Tree();
            BoxNetSyncEngine engine = account.Engine;
            List<SyncFile> files;
            List<SyncFolder> folders;

            // "." matches every file name here; only the files are checked, and no folder name
            // contains a dot.
            engine.SearchFileAndFolder(".", null, out files, out folders);
            Assert.Equal("a.txt,b.doc,c.mp3,pic.jpg", Names(files));
            engine.SearchFileAndFolder("u", null, out files, out folders);
            Assert.Equal("Sub", Names(folders));
            // A search under Docs reaches b.doc inside Sub, so a parent folder limits the search
            // to its whole subtree.
            engine.SearchFileAndFolder(".", engine.GetSyncFolder("f1"), out files, out folders);
            Assert.Equal("a.txt,b.doc,pic.jpg", Names(files));
            engine.SearchFileAndFolder(".", engine.GetSyncFolder("f2"), out files, out folders);
            Assert.Equal("b.doc", Names(files));
            // Empty search text finds nothing rather than everything.
            engine.SearchFileAndFolder("", null, out files, out folders);
            Assert.Empty(files);
            Assert.Empty(folders);

            // IsChildOf looks at ancestors at any depth (b sits in Sub, which sits in Docs); with
            // StorageProvider.DefaultFolderId it is expected to be false.
            Assert.True(account.Store.IsChildOf(engine.GetSyncFile("b"), "f1"));
            Assert.False(account.Store.IsChildOf(engine.GetSyncFile("c"), "f1"));
            Assert.False(account.Store.IsChildOf(engine.GetSyncFile("b"), StorageProvider.DefaultFolderId));

            Assert.Equal(100, engine.GetStorageSize());
        }

        [Fact]
        public void ClientInsertFolderRecordsTheLocalTreeAndANewFolder()
        {
            BoxTestAccount account = Tree();
            string photos = Path.Combine(account.Work, "Photos");
            Directory.CreateDirectory(Path.Combine(photos, "Trip"));
            File.WriteAllText(Path.Combine(photos, "x.jpg"), "x");
            File.WriteAllText(Path.Combine(photos, ".secret"), "s");
            File.WriteAllText(Path.Combine(photos, "Trip", "y.png"), "yy");

            account.Engine.ClientInsertFolder(photos, null);
            // The "New" path is never created on disk, yet it is still recorded as a folder under
            // f1.
            account.Engine.ClientInsertFolder(Path.Combine(account.Work, "New"), account.Engine.GetSyncFolder("f1"));
            account.Engine.ClientInsertFile(Path.Combine(photos, "x.jpg"), "f2");

            List<BoxNetMetadataEntry> changed = account.Store.GetChangedMetadataEntry();
            // Six entries are expected: Photos, Trip, x.jpg and y.png from walking the folder,
            // New, and the second x.jpg added under f2; .secret is left out, and none of them is
            // flagged OnServer or IsDeleted.
            Assert.Equal(6, changed.Count);
            Assert.DoesNotContain(changed, e => e.Name == ".secret" || e.OnServer || e.IsDeleted);
            BoxNetMetadataEntry root = changed.Single(e => e.Name == "Photos");
            BoxNetMetadataEntry trip = changed.Single(e => e.Name == "Trip");
            // A local folder inserted with a null parent gets DirId "0", and its children point at
            // the ids the store gave to their parents.
            Assert.Equal("0", root.DirId);
            Assert.Equal(root.Id, trip.DirId);
            Assert.Equal(trip.Id, Changed(account, "y.png").DirId);
            Assert.Contains(changed, e => e.Name == "x.jpg" && e.DirId == root.Id);
            Assert.Contains(changed, e => e.Name == "x.jpg" && e.DirId == "f2");
            Assert.Equal("f1", Changed(account, "New").DirId);
            Assert.True(Changed(account, "New").IsDir);
        }

        [Fact]
        public void ClientMoveDeleteAndShareAreRecorded()
        {
            BoxTestAccount account = Tree();
            BoxNetSyncEngine engine = account.Engine;

            // Moving c.mp3 into Sub is recorded as a pending move to f2, not as a delete.
            engine.ClientMoveFileAndFolder("c", "f2");
            BoxNetMetadataEntry moved = Changed(account, "c.mp3");
            Assert.Equal("f2", moved.DirId);
            Assert.True(moved.IsMoved);
            Assert.False(moved.IsDeleted);

            // Deleting Docs marks Docs and everything below it as deleted, including c.mp3, which
            // was just moved into Sub; the root listing is then empty.
            engine.ClientDeleteFileAndFolder(engine.GetSyncFolder("f1"));
            Assert.Equal("Docs,Sub,a.txt,b.doc,c.mp3,pic.jpg", string.Join(",", account.Store.GetChangedMetadataEntry()
                .Where(e => e.IsDeleted && e.OnServer).Select(e => e.Name).OrderBy(n => n, System.StringComparer.Ordinal)));
            Assert.Empty(engine.GetSyncFolders(null));

            // MarkIsShared sets the shared flag on the stored row, and the flag is read back
            // through GetSyncFile.
            engine.MarkIsShared("c", true);
            Assert.True(engine.GetSyncFile("c").IsShared);
        }
    }
}
