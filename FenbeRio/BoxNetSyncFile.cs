/*
 * Holds a file entry with its own identifier and parent directory identifier, passing the shared
 * file details to the base class.
 */
using System;

namespace FenbeRio  
{
    public class BoxNetSyncFile : SyncFile
    {
        /// <summary>
        /// lmt is read as DateTime ticks, so 0 becomes DateTime.MinValue.
        /// </summary>
        public BoxNetSyncFile(string id, string dirId, long lmt, string filePath, StorageProvider provider, string type, long length,bool isShared, bool isChanged, string guidFolder, int category)
            : base(new DateTime(lmt), filePath, provider, type, length, isShared, isChanged, guidFolder, category)
        {
            Id = id;
            DirId = dirId;
        }

       
        public string Id { get; private set; }
        public string DirId { get; private set; }
    }
}
