using System;

namespace FenbeRio
{
    public class GoogleDocsSyncFile : SyncFile
    {
        /// <summary>
        /// lmt is read as DateTime ticks (100-nanosecond units since 0001-01-01), not Unix time, so
        /// 10000000 means one second past that start. ResourceId and ParentId are set only here and
        /// stay fixed afterwards.
        /// </summary>
        public GoogleDocsSyncFile(string resourceId, string parentId, 
            long lmt, string filePath, StorageProvider provider,
            string type, long length, bool isShared, bool isChanged,
            string guidFolder, int category) :
            base(new DateTime(lmt), filePath, provider, type, length, isShared, isChanged, guidFolder, category)
        {
            SetResourceId(resourceId);
            SetParentId(parentId);
        } 

        /// <summary>
        /// Gets the document store's resource ID of this file.
        /// </summary>
        public string ResourceId { get; private set; }

        private void SetResourceId(string resourceId)
        {
            ResourceId = resourceId;
        }

        /// <summary>
        /// Gets the resource ID of the folder that contains this file.
        /// </summary>
        public string ParentId { get; private set; }

        private void SetParentId(string parentId)
        {
            ParentId = parentId;
        }
    }
}
