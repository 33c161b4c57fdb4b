using System;
using System.IO;

namespace FenbeRio
{
    /// <summary>
    /// Google Metadata Entry
    /// </summary>
    public sealed class GoogleDocsMetadataEntry : BaseProviderMetadataEntry
    {
        /// <summary>
        /// ShareTo has only a private setter and no constructor assigns it, so shareto is always
        /// null as this class stands.
        /// </summary>
        private string resourceid = null;
        private string parentid = null;
        private string filename = null;
        private string shareto = null;
        private string type = null;
        private bool isshared;
        private bool isfolder;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="resourceId">Resource ID</param>
        /// <param name="parentId">Parent ID</param>
        /// <param name="lmt">Last Modified UTC</param>
        /// <param name="fileName">File Name</param>
        /// <param name="length">Length</param>
        /// <param name="type">Type of Resource</param>
        /// <param name="isShared">Shared or not</param>
        public GoogleDocsMetadataEntry(string resourceId, string parentId, long lmt, string fileName, long length, string type, bool isShared)
        {
            // Only this constructor sets Type; the other leaves it null. Neither sets IsFolder
            // here, so entries built this way always report IsFolder as false.
            this.ResourceId = resourceId;
            this.ParentId = parentId;
            // Lmt is passed as a long, not a DateTime, so callers must convert with the same epoch
            // and unit that the comparing code uses.
            this.Lmt = lmt;
            this.FileName = fileName;
            this.Length = length;
            this.Type = type;
            this.IsShared = isShared;
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="resourceId">Resource ID</param>
        /// <param name="parentId">Parent ID</param>
        /// <param name="lmt">Last Modified UTC</param>
        /// <param name="fileName">File Name</param>
        /// <param name="length">Length</param>
        /// <param name="isFolder">Is Folder?</param>
        /// <param name="isShared">Shared or not</param>
        /// <param name="isDeleted">Is Deleted?</param>
        /// <param name="onServer">Is On Server?</param>
        /// <param name="clientPath">Client Path</param>
        /// <param name="isMoved">Is Moved?</param>
        public GoogleDocsMetadataEntry(string resourceId, string parentId, long lmt, string fileName, long length, bool isFolder, bool isShared, bool isDeleted, bool onServer, string clientPath, bool isMoved)
        {
            // This overload never sets Type, so Type stays null for entries built here. Length is
            // assigned last, after the base-class flags, but no step depends on another, so the
            // order can change freely.
            this.ResourceId = resourceId;
            this.ParentId = parentId;
            this.Lmt = lmt;
            this.FileName = fileName;
            this.IsFolder = isFolder;
            this.IsDeleted = isDeleted;
            this.OnServer = onServer;
            this.ClientPath = clientPath;
            this.IsMoved = isMoved;
            this.IsShared = isShared;
            this.Length = length;
        }
        /// <summary>
        /// Resource ID (internal key)
        /// </summary>
        public string ResourceId
        {
            get
            {
                return this.resourceid;
            }
            private set
            {
                this.resourceid = value;
            }
        }
        /// <summary>
        /// Parent ID
        /// </summary>
        public string ParentId
        {
            get
            {
                return this.parentid;
            }
            // ParentId is the only property with a public setter, so a parent change, such as a
            // move, can be recorded on an existing entry without rebuilding it. ResourceId and
            // FileName are fixed after construction.
            set
            {
                this.parentid = value;
            }
        }
        /// <summary>
        /// Resource Name (Immutable!)
        /// </summary>
        public string FileName
        {
            get
            {
                return this.filename;
            }
            // The private setter keeps the name fixed once constructed. A rename therefore needs a
            // new entry rather than an update of this one.
            private set
            {
                this.filename = value;
            }
        }
        /// <summary>
        /// Shared With
        /// </summary>
        public string ShareTo
        {
            get
            {
                return this.shareto;
            }
            private set
            {
                this.shareto = value;
            }
        }
        /// <summary>
        /// Type of Entry
        /// </summary>
        public string Type
        {
            get
            {
                return this.type;
            }
            private set
            {
                this.type = value;
            }
        }
        /// <summary>
        /// Entry Shared?
        /// </summary>
        public bool IsShared
        {
            get
            {
                return this.isshared;
            }
            private set
            {
                this.isshared = value;
            }
        }
        /// <summary>
        /// Folder?
        /// </summary>
        public bool IsFolder
        {
            get
            {
                return this.isfolder;
            }
            private set
            {
                this.isfolder = value;
            }
        }
    }
}
