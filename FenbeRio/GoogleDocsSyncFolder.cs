/*
 * Extends a synced folder with its own resource ID and its parent folder's ID, stored unchecked as
 * given and publicly settable after construction.
 */
namespace FenbeRio
{
    public class GoogleDocsSyncFolder : SyncFolder
    {
        public GoogleDocsSyncFolder(string resourceId, string parentId, string folderName,
            StorageProvider provider, long lmt, bool isShared) : 
            base(folderName, provider, null, lmt, isShared)
        {
            ResourceId = resourceId;
            ParentId = parentId;
        }

        public string ResourceId { get; set; }

        public string ParentId { get; set; }
    }
}
