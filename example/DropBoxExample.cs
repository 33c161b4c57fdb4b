/*
 * Runs a Dropbox round trip against a server folder on disk. Run registers an account and seeds a
 * server file and a local Photos folder. It imports the folder and lists it before any pass, then
 * runs one pass and prints what the server folder holds. Last, it opens /welcome.txt and reads the
 * copy from the engine's Temp guid folder. The pass is awaited twice: first on the SyncCompleted
 * event with a timeout, then by polling GetBackgroundWorkerIsBusy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using AppLimit.CloudComputing.SharpBox;
using FenbeRio;

namespace Example
{
    /// <summary>
    /// A Dropbox account on the stand-in server: a local folder imported and listed, a two-way pass,
    /// and a server file opened.
    /// </summary>
    internal static class DropBoxExample
    {
        public static void Run(string workDir)
        {
            StandInServer.Folder = Path.Combine(workDir, "dropbox-server");
            // AddAccount gives the path of the account's server folder, which is where the seed
            // file is written.
            string server = StandInServer.AddAccount("example", "secret");
            File.WriteAllText(Path.Combine(server, "welcome.txt"), "Hello from the server");

            string photos = Path.Combine(Path.Combine(workDir, "to-import"), "Photos");
            Directory.CreateDirectory(photos);
            File.WriteAllText(Path.Combine(photos, "beach.jpg"), "not really a picture");

            DropBoxSyncEngine engine = new DropBoxSyncEngine(Path.Combine(workDir, "dropbox"), new StorageProvider("DropBox", "example"), "secret", null, null);
            engine.ClientInsertFolder(photos, null);
            List<SyncFile> files;
            List<SyncFolder> folders;
            // The listing runs right after ClientInsertFolder and before any pass, so it shows the
            // imported files as the engine records them under /Photos.
            engine.QueryFilesAndFolders(engine.GetSyncFolder("/Photos"), null, null, out files, out folders);
            foreach (SyncFile file in files)
                Console.WriteLine("Dropbox, imported: {0} ({1} bytes)", file.FilePath, file.Length);

            ManualResetEvent done = new ManualResetEvent(false);
            // A non-null signal reports one upload, and a null one reports the end of the pass.
            // Only the latter sets the event.
            engine.SyncCompleted += delegate(object sender, List<SyncError> errors, List<Notification> notes, UploadedSignal signal)
            {
                if (signal != null)
                    Console.WriteLine("Dropbox, uploaded: {0}", signal.Id);
                else
                {
                    Console.WriteLine("Dropbox, pass done with {0} error(s)", errors.Count);
                    done.Set();
                }
            };
            engine.StartSync();
            // Waits for the end-of-pass report for at most 30 seconds, then falls through to the
            // polling loop either way.
            done.WaitOne(30000);
            // Polls every 50 ms until the background worker is idle, so the server listing below
            // is taken after the worker stops. This loop has no timeout.
            while (engine.GetBackgroundWorkerIsBusy())
                Thread.Sleep(50);
            // Substring strips the server folder prefix, so each entry prints relative to it. For
            // example, a server folder C:\s with an entry C:\s\Photos\beach.jpg prints as
            // \Photos\beach.jpg.
            Console.WriteLine("Dropbox, on the server: {0}", string.Join(", ", Array.ConvertAll(Directory.GetFileSystemEntries(server, "*", SearchOption.AllDirectories), p => p.Substring(server.Length))));

            try
            {
                engine.OpenFile(engine.GetSyncFile("/welcome.txt"), false);
            }
            catch (Win32Exception)
            {
                // no desktop opener here; the copy is in place all the same
            }
            // Rebuilds where the opened copy lives: the storage path, its Temp folder, then the
            // file's guid folder. GetFileInGuidFolder gives the file inside that guid folder.
            string copy = engine.GetFileInGuidFolder(Path.Combine(Path.Combine(engine.storagePath, "Temp"), engine.GetFileSyncGuid(engine.GetSyncFile("/welcome.txt"))));
            Console.WriteLine("Dropbox, opened copy: {0}: {1}", Path.GetFileName(copy), File.ReadAllText(copy));
            engine.CloseMetadataConnection();
        }
    }
}
