/*
 * Runs one Box round trip against a BoxService whose files live in a folder under the work folder.
 * Run seeds a server file and a local folder, imports the folder, starts a pass and waits for it
 * to end. It then lists the root-level files and the files one level inside each root folder, and
 * opens each root file. The SyncCompleted handler and the wait handle are the only state shared
 * between the engine's thread and Run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using BoxSync.Core;
using FenbeRio;

namespace Example
{
    /// <summary>
    /// Opens a Box account on the Box stand-in, imports a local folder, syncs both ways, lists the
    /// account and opens a file.
    /// </summary>
    internal static class BoxExample
    {
        public static void Run(string workDir)
        {
            string server = Path.Combine(workDir, "box-server");
            Directory.CreateDirectory(Path.Combine(server, "example"));
            File.WriteAllText(Path.Combine(server, "example", "welcome.txt"), "Hello from the server.");
            string local = Path.Combine(workDir, "box-import", "Reports");
            Directory.CreateDirectory(local);
            File.WriteAllText(Path.Combine(local, "q1.txt"), "Q1 figures");

            // BoxManager reads BoxService.Current and throws WebException while it is null, so all
            // of the engine's calls are kept inside this block.
            using (new BoxService(server, FenbeRio.Properties.Settings.Default.BoxDownloadUrl))
            {
                // The engine's local copies and metadata go under the "box" folder of the work
                // folder, apart from the server folder created above.
                BoxNetSyncEngine engine = new BoxNetSyncEngine(Path.Combine(workDir, "box"), new StorageProvider("Box", "example"), "password", null);
                AutoResetEvent done = new AutoResetEvent(false);
                // The handler treats a non-null signal as a report of one upload and a null signal
                // as the end of the pass. Only the end of the pass sets the event that Run waits
                // on.
                engine.SyncCompleted += delegate(object sender, List<SyncError> errors, List<Notification> notes, UploadedSignal signal)
                {
                    if (signal != null)
                        Console.WriteLine("Box: uploaded {0}", signal.CommittedId ?? signal.Id);
                    else
                    {
                        Console.WriteLine("Box: pass ended with {0} error(s)", errors.Count);
                        done.Set();
                    }
                };
                engine.ClientInsertFolder(local, null);
                engine.StartSync();
                // Waits at most 30 seconds. After a timeout Run still goes on and lists whatever
                // the engine holds at that point.
                done.WaitOne(30000);

                List<SyncFile> files;
                List<SyncFolder> folders;
                // With null filters the query returns the root level only. The loop below needs
                // each folder's Id to go one level deeper, and that Id is reached through the cast
                // to BoxNetSyncFolder.
                engine.QueryFilesAndFolders(null, null, null, out files, out folders);
                foreach (SyncFolder folder in folders)
                {
                    List<SyncFile> subFiles;
                    List<SyncFolder> subFolders;
                    engine.GetAllSubFilesAndFolders(((BoxNetSyncFolder)folder).Id, out subFiles, out subFolders);
                    foreach (SyncFile file in subFiles)
                        Console.WriteLine("Box: {0} ({1} bytes)", file.FilePath, file.Length);
                }
                foreach (SyncFile file in files)
                {
                    Console.WriteLine("Box: {0} ({1} bytes)", file.FilePath, file.Length);
                    try
                    {
                        // The second argument is false for every file here.
                        engine.OpenFile(file, false);
                    }
                    catch (Win32Exception)
                    {
                        // No system opener here; the copy is downloaded all the same.
                    }
                    // GetFileSyncGuid gives the name of the guid folder that holds the copy
                    // OpenFile made.
                    Console.WriteLine("Box: opened a copy in {0}", engine.GetFileSyncGuid(file));
                }
                // Closed while the service is still alive, before the using block disposes it.
                engine.CloseMetadataConnection();
            }
        }
    }
}
