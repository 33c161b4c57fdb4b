/*
 * Extends SyncFile with a numeric id, passing all other constructor arguments unchanged to the
 * base constructor.
 */
using System;

namespace FenbeRio
{
    public class DropBoxSyncFile : SyncFile
    {
        #region properties...

        private long _id;
        public DropBoxSyncFile(long id, DateTime lmt, string filePath, StorageProvider provider, string type, long length,
            bool isShared, bool isChanged, string guidFolder, int category)
            : base(lmt, filePath, provider, type, length, isShared, isChanged, guidFolder, category)
        {
            Id = id;
        }

        public long Id
        {
            // The setter is private, so outside code can read the id but never replace it.
            private set { _id = value; }
            get { return _id; }
        }
        #endregion
    }
}
