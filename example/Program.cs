/*
 * Runs the examples in one fresh temporary work folder. First it fills a Google Docs store with a
 * folder and a file inside it, lists that folder filtered by the Document category, and closes the
 * store. Then it runs the licence check. Last come the Box and Dropbox runs, which both put their
 * folders under the same work folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FenbeRio;
using Stubs.Licence;

namespace Example
{
    /// <summary>
    /// Drives the library the way the front end would: a Google Docs store, the licence check and
    /// the engines, each against its stand-in on this machine.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // A new guid in the folder name keeps each run apart from the folders of earlier runs.
            string workDir = Path.Combine(Path.GetTempPath(), "fenberio-example-" + Guid.NewGuid().ToString("N"));

            GoogleDocsMetadataStore store = new GoogleDocsMetadataStore(Path.Combine(workDir, "google.sdf"), new StorageProvider("GoogleDocs", "example"));
            // The empty parent id puts "folder-1" at the root. The next entry names "folder-1" as
            // its parent, which is what lets the folder query below find q1.pdf.
            store.InsertGoogleDocEntry("folder-1", "", DateTime.Now.Ticks, "Reports", true, "", 0, false, false, true, null);
            store.InsertGoogleDocEntry("file-1", "folder-1", DateTime.Now.Ticks, "q1.pdf", false, "", 2048, false, false, true, null);
            List<SyncFile> files;
            List<SyncFolder> folders;
            // The filter is Document, and ".pdf" is listed as a Document extension in
            // JoukuuUtility's table.
            store.QueryFilesAndFolders(store.GetSyncFolder("folder-1"), CategoryObjects.Document, out files, out folders);
            foreach (SyncFile file in files)
                Console.WriteLine("Google Docs: {0} ({1} bytes)", file.FilePath, file.Length);
            store.CloseStoreConnection();

            string url = FenbeRio.Properties.Settings.Default.PriroLor_ValidateNorvavexPlus_ValidateNorvavexPlus;
            // The licence service lives only for the one Validate call made inside this using
            // statement.
            using (new LicenceService(url))
                Console.WriteLine("Licence valid: {0}", new FenbeRio.ValidateNorvavexPlus.ValidateNorvavexPlus().Validate("KEY", "CPU"));

            // engines
            BoxExample.Run(workDir);
            // Runs after the Box example in the same work folder; each engine keeps its own
            // subfolders there.
            DropBoxExample.Run(workDir);
        }
    }
}
