/*
 * Exercises a metadata store that keeps a tree of folders and files by resource id in a database
 * file. Each test builds the same tree through Filled, calls the store's edit, listing, search,
 * guid or deletion methods, and asserts on what comes back. Each test ends by closing the store's
 * connection. The first test also closes and reopens the store to show that rows persist in the
 * file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace FenbeRio.Tests
{
    public class GoogleDocsStoreTests
    {
        /// <summary>
        /// One provider value is passed to every store opened here, including the reopened one in
        /// the persistence test.
        /// </summary>
        private readonly StorageProvider provider = new StorageProvider("GoogleDocs", "user@example.org");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temp folder; the
        /// meta subfolder is not created here, so the store is opened on a folder that does not yet
        /// exist.
        /// </summary>
        private readonly string storePath = Path.Combine(TestFolder.Create(), "meta", "google.sdf");

        // A folder tree: docs (shared) / sub / deep.txt, docs / a.txt, pic.jpg at the root, and an orphan folder.
        private GoogleDocsMetadataStore Filled()
        {
            GoogleDocsMetadataStore store = new GoogleDocsMetadataStore(storePath, provider);
            // Argument order as the assertions read it back: id, parent id (empty at the root),
            // last-modified value, name, folder flag, an empty string, length, shared flag, two
            // flags, then a path; the flag before the path is true for every server row.
            store.InsertGoogleDocEntry("f1", "", 10, "docs", true, "", 0, true, false, true, null);
            store.InsertGoogleDocEntry("f2", "f1", 11, "sub", true, "", 0, false, false, true, null);
            store.InsertGoogleDocEntry("d1", "f1", 12, "a.txt", false, "", 5, false, false, true, null);
            store.InsertGoogleDocEntry("d2", "f2", 13, "deep.txt", false, "", 7, false, false, true, null);
            store.InsertGoogleDocEntry("d3", "", 14, "pic.jpg", false, "", 11, false, false, true, null);
            // o1 points at a parent id that has no row, which is what makes it an orphan in the
            // listing tests.
            store.InsertGoogleDocEntry("o1", "gone", 15, "orphan", true, "", 0, false, false, true, null);
            return store;
        }

        [Fact]
        public void StoreOpensOnAFreshFolderAndReopensWithItsRows()
        {
            GoogleDocsMetadataStore store = Filled();
            // With this connection closed, the reopened store below can only return d1 from what
            // was written to the file.
            store.CloseStoreConnection();

            store = new GoogleDocsMetadataStore(storePath, provider);
            GoogleDocsMetadataEntry entry = store.TryGetRow("d1");
            Assert.Equal("a.txt", entry.FileName);
            Assert.Equal(12, entry.Lmt);
            Assert.Equal(5, entry.Length);
            Assert.True(entry.OnServer);
            Assert.False(entry.IsDeleted);
            Assert.False(entry.IsMoved);
            // An unknown id yields null.
            Assert.Null(store.TryGetRow("nothing"));
            store.CloseStoreConnection();
        }

        [Fact]
        public void EditsAreRecordedAndReportedAsChanges()
        {
            GoogleDocsMetadataStore store = Filled();
            // d1 is changed three times (update, new last-modified value, delete mark), so its
            // change entry must carry the last value, 21, together with the delete flag.
            store.UpdateGoogleDocEntry("d1", "f1", 20, "a.txt", true, false);
            store.UpdateGoogleDocLmt("d1", 21);
            store.RenameGoogleDocEntry("d3", "photo.jpg", false);
            store.MoveGoogleDocEntry("d2", "f1", true, true);
            store.MarkDeleteGoogleDocEntry("d1");
            store.MarkIsSharedGoogleDocEntry("d3", true);

            // Single also asserts that d1 and d2 each appear exactly once in the change list.
            List<GoogleDocsMetadataEntry> changed = store.GetChangedMetadataEntry();
            GoogleDocsMetadataEntry moved = changed.Single(e => e.ResourceId == "d2");
            Assert.True(moved.IsMoved);
            Assert.False(moved.IsDeleted);
            Assert.Equal("f1", moved.ParentId);
            GoogleDocsMetadataEntry deleted = changed.Single(e => e.ResourceId == "d1");
            Assert.True(deleted.IsDeleted);
            Assert.Equal(21, deleted.Lmt);
            // d1 was inserted unshared and no MarkIsShared call touches it, so this checks that
            // the UpdateGoogleDocEntry call above set the flag.
            Assert.True(deleted.IsShared);
            Assert.Equal("photo.jpg", store.TryGetRow("d3").FileName);
            Assert.True(store.TryGetRow("d3").IsShared);

            List<SyncFile> files;
            List<SyncFolder> folders;
            // Under docs only deep.txt remains: d1 is marked deleted and drops out, and d2, moved
            // into f1, is listed as docs/deep.txt; Replace makes the path separator the same on
            // every platform.
            store.QueryFilesAndFolders(store.GetSyncFolder("f1"), null, out files, out folders);
            Assert.Equal(new[] { "docs/deep.txt" }, files.Select(f => f.FilePath.Replace('\\', '/')));

            // Clearing d2's flags and hard-deleting d1 leaves nothing to report, so the change
            // list comes back empty.
            store.ResetFlags("d2");
            store.DeleteGoogleDocEntry("d1");
            Assert.Empty(store.GetChangedMetadataEntry());
            Assert.Null(store.TryGetRow("d1"));
            store.CloseStoreConnection();
        }

        [Fact]
        public void CommitResourceIdRenamesTheFolderAndRepointsItsChildren()
        {
            GoogleDocsMetadataStore store = Filled();
            // CommitResourceId swaps one id for another: the old id stops resolving, the folder
            // keeps its name under the new id, and d2's parent id follows it.
            store.CommitResourceId("f2", "server-f2");
            Assert.Null(store.GetSyncFolder("f2"));
            Assert.Equal("sub", store.GetSyncFolder("server-f2").FolderName);
            Assert.Equal("server-f2", store.TryGetRow("d2").ParentId);
            store.CloseStoreConnection();
        }

        [Fact]
        public void QueryListsOneLevelAndFiltersFilesByTheCategoryOfTheirExtension()
        {
            GoogleDocsMetadataStore store = Filled();
            // song.MP3 lands in Music, so extensions match regardless of case; data.xyz and
            // README, with an unknown extension or none, fall into Other.
            store.InsertGoogleDocEntry("m1", "", 1, "song.MP3", false, "", 1, false, false, true, null);
            store.InsertGoogleDocEntry("v1", "", 1, "clip.mp4", false, "", 1, false, false, true, null);
            store.InsertGoogleDocEntry("x1", "", 1, "data.xyz", false, "", 1, false, false, true, null);
            store.InsertGoogleDocEntry("n1", "", 1, "README", false, "", 1, false, false, true, null);
            store.InsertGoogleDocEntry("t1", "", 1, "notes.txt", false, "", 1, false, false, true, null);

            List<SyncFile> files;
            List<SyncFolder> folders;
            // With no folder and no category, only the root level is listed: docs is its only
            // folder, and pic.jpg plus the five new files make six, while a.txt and deep.txt below
            // docs are left out.
            store.QueryFilesAndFolders(null, null, out files, out folders);
            Assert.Equal(new[] { "docs" }, folders.Select(f => f.FolderName));
            Assert.True(folders[0].IsShared);
            Assert.Equal(6, files.Count);

            var expected = new Dictionary<CategoryObject, string[]>
            {
                { CategoryObjects.Image, new[] { "pic.jpg" } },
                { CategoryObjects.Music, new[] { "song.MP3" } },
                { CategoryObjects.Video, new[] { "clip.mp4" } },
                { CategoryObjects.Document, new[] { "notes.txt" } },
                { CategoryObjects.Other, new[] { "data.xyz", "README" } },
            };
            foreach (var pair in expected)
            {
                // The docs folder is returned for every category, so the category filters files
                // only.
                store.QueryFilesAndFolders(null, pair.Key, out files, out folders);
                Assert.Equal(pair.Value.OrderBy(n => n), files.Select(f => f.FileName).OrderBy(n => n));
                Assert.Single(folders);
            }

            // Inside docs, the Document filter returns a.txt with the folder name as path prefix
            // and still lists sub.
            store.QueryFilesAndFolders(store.GetSyncFolder("f1"), CategoryObjects.Document, out files, out folders);
            Assert.Equal(new[] { "docs/a.txt" }, files.Select(f => f.FilePath.Replace('\\', '/')));
            Assert.Equal(new[] { "sub" }, folders.Select(f => f.FolderName));
            store.CloseStoreConnection();
        }

        [Fact]
        public void ListingsFindLayersOrphansChildrenAndSingleItems()
        {
            GoogleDocsMetadataStore store = Filled();

            // f1 gives the folders directly under docs; null gives orphan alone, not the root
            // folder docs.
            Assert.Equal(new[] { "sub" }, store.GetLayerSyncFolders("f1").Select(f => f.FolderName));
            Assert.Equal(new[] { "orphan" }, store.GetLayerSyncFolders(null).Select(f => f.FolderName));
            Assert.Equal(new[] { "docs", "orphan", "sub" }, store.GetAllSyncFolders().Select(f => f.FolderName).OrderBy(n => n));
            Assert.Equal(new[] { "a.txt", "deep.txt", "pic.jpg" }, store.GetAllSyncFiles().Select(f => f.FileName).OrderBy(n => n));
            // Six entries, one per row in Filled, folders included, though no guid has been set
            // yet.
            Assert.Equal(6, store.GetAllGuidFile().Count);

            Assert.Equal("a.txt", store.GetSyncFile("d1").FileName);
            // The single-item getters are typed: a folder id gives no file and a file id gives no
            // folder.
            Assert.Null(store.GetSyncFile("f1"));
            Assert.Null(store.GetSyncFolder("d1"));

            List<object> children = new List<object>();
            // The list is filled by ref with all descendants of f1, three in total, and deep.txt
            // comes straight after its folder sub.
            store.GetChildrenOf(ref children, "f1");
            Assert.Equal(3, children.Count);
            int sub = children.FindIndex(c => c is GoogleDocsSyncFolder);
            Assert.Equal("deep.txt", ((GoogleDocsSyncFile)children[sub + 1]).FileName);
            store.CloseStoreConnection();
        }

        [Fact]
        public void SearchMatchesNamesAndKeepsOnlyDescendantsOfTheGivenFolder()
        {
            GoogleDocsMetadataStore store = Filled();
            List<SyncFile> files;
            List<SyncFolder> folders;

            // An empty term matches nothing, not everything.
            store.SearchFileAndFolderEntry("", null, out files, out folders);
            Assert.Empty(files);
            Assert.Empty(folders);

            // 't' matches a.txt and deep.txt but not pic.jpg.
            store.SearchFileAndFolderEntry("t", null, out files, out folders);
            Assert.Equal(new[] { "a.txt", "deep.txt" }, files.Select(f => f.FileName).OrderBy(n => n));

            // Scoped to sub, 'p' finds deep.txt only; pic.jpg and orphan also contain 'p' but are
            // not below sub.
            store.SearchFileAndFolderEntry("p", store.GetSyncFolder("f2"), out files, out folders);
            Assert.Equal(new[] { "deep.txt" }, files.Select(f => f.FileName));
            Assert.Empty(folders);

            // 'u' under docs finds sub, and IsChildOf confirms pic.jpg at the root is not below
            // f1.
            store.SearchFileAndFolderEntry("u", store.GetSyncFolder("f1"), out files, out folders);
            Assert.Equal(new[] { "sub" }, folders.Select(f => f.FolderName));
            Assert.False(store.IsChildOf(store.GetSyncFile("d3"), "f1"));
            store.CloseStoreConnection();
        }

        [Fact]
        public void GuidsAreSetFoundAndRemoved()
        {
            GoogleDocsMetadataStore store = Filled();
            string guid = GuidManager.GenSyncedGuid();
            store.SetGuid(guid, "d2");
            // f2 gets a fixed string so LookupGuid on d2 can be seen returning its parent's guid
            // rather than its own.
            store.SetGuid("parent-guid", "f2");

            Assert.Equal(guid, store.GetFileSyncGuid("d2"));
            Assert.Equal("deep.txt", store.TryGetRowWithGuid(guid).FileName);
            Assert.Equal("parent-guid", store.LookupGuid("d2"));
            // Once d2 has a guid it reports IsSync, and after removal it no longer does.
            Assert.True(store.GetSyncFile("d2").IsSync);

            store.RemoveGuid("d2");
            // After removal an existing row reads as an empty string, while an unknown id gives
            // null.
            Assert.Equal("", store.GetFileSyncGuid("d2"));
            Assert.Null(store.GetFileSyncGuid("nothing"));
            Assert.Null(store.TryGetRowWithGuid(guid));
            Assert.False(store.GetSyncFile("d2").IsSync);
            store.CloseStoreConnection();
        }

        [Fact]
        public void DeletedEntriesAreTheServerRowsMissingFromTheNewListing()
        {
            GoogleDocsMetadataStore store = Filled();
            // A row with the flag before the path false and a local path; the listing below lacks
            // it, yet it is not reported as deleted.
            store.InsertGoogleDocEntry("local", "", 1, "new.txt", false, "", 3, false, true, false, "c:/new.txt");
            // The old rows, including this local one, are loaded before GetDeletedEntry runs
            // against the new listing.
            store.LoadOldMetadataList();

            List<GoogleDocsMetadataEntry> listing = new List<GoogleDocsMetadataEntry>
            {
                new GoogleDocsMetadataEntry("f1", "", 10, "docs", 0, "", true),
                new GoogleDocsMetadataEntry("f2", "f1", 11, "sub", 0, "", false),
                new GoogleDocsMetadataEntry("d2", "f2", 13, "deep.txt", 7, "", false),
                new GoogleDocsMetadataEntry("o1", "gone", 15, "orphan", 0, "", false),
            };
            // The listing omits d1 and d3, so only those two server rows are reported.
            Assert.Equal(new[] { "d1", "d3" }, store.GetDeletedEntry(listing).Select(e => e.ResourceId).OrderBy(n => n));
            // Lengths of all rows add up: 5 + 7 + 11 for the files plus 3 for the local row gives
            // 26, and folders count 0.
            Assert.Equal(26, store.GetTotalStorageSize());
            store.CloseStoreConnection();
        }
    }
}
