/*
 * Adds nothing to SyncFolder; the constructor passes every argument unchanged to the base
 * constructor.
 */
namespace FenbeRio
{
    public class DropBoxSyncFolder : SyncFolder
    {
        public DropBoxSyncFolder(string folderPath, StorageProvider provider, bool hasSubFolder, long lmt, bool isShared)
            : base(folderPath, provider, hasSubFolder, lmt, isShared)
        {
        }
    }
}
