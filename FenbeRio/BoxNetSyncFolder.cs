
/*
 * Describes a folder by identifier and parent directory identifier on top of the base folder data.
 */
namespace FenbeRio
{
    public class BoxNetSyncFolder : SyncFolder
    {
        /// <summary>
        /// The base's third argument is always null, and lmt stays a raw long.
        /// </summary>
        public BoxNetSyncFolder(string id, string dirId, string folderName,StorageProvider provider, long lmt, bool isShared) : base(folderName, provider, null, lmt, isShared)
        {
            Id = id;
            DirId = dirId;
        }

        public string Id { get;  set; }
        public string DirId { get; set; }
    }
}
