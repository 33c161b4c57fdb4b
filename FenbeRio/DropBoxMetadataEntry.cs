/*
 * Holds one Dropbox file or folder entry, extending BaseProviderMetadataEntry with
 * Dropbox-specific fields. Everything except OriRelativeName is fixed when the object is built.
 */
namespace FenbeRio
{
    public class DropBoxMetadataEntry: BaseProviderMetadataEntry
    {
        // ori relative
        private string _oriRelativeName;
        /// <summary>
        /// The only property writable from outside, and the constructor never sets it, so it stays
        /// null until a caller assigns it.
        /// </summary>
        public string OriRelativeName
        {
            set { _oriRelativeName = value; }
            get { return _oriRelativeName; }
        }

        // id on dropbox
        private string _id;
        /// <summary>
        /// The private setter means Id can only be set in the constructor.
        /// </summary>
        public string Id
        {
            get { return _id; }
            private set { _id = value; }
        }

        // file name on dropbox
        private string _relativeName;
        public string RelativeName
        {
            get { return _relativeName; }
            private set { _relativeName = value; }
        }

        // if the metadata entry is a folder
        private bool _isFolder;
        public bool IsFolder
        {
            get { return _isFolder; }
            private set { _isFolder = value; }
        }

        // if the file is shared
        private bool _isShared;
        public bool IsShared
        {
            get { return _isShared; }
            private set { _isShared = value; }
        }


        /// <summary>
        /// Lmt, Length, IsDeleted, OnServer, ClientPath and IsMoved are not declared here, so these
        /// assignments go to members inherited from BaseProviderMetadataEntry.
        /// </summary>
        public DropBoxMetadataEntry(string id, string relativeName, long lmt,
            long length, bool isFolder, bool isShared, bool isDeleted, bool onServer,
            string clientPath, bool isMoved)
        {
            Id = id;
            RelativeName = relativeName;
            Lmt = lmt;
            Length = length;
            IsFolder = isFolder;
            IsShared = isShared;
            IsDeleted = isDeleted;
            OnServer = onServer;
            ClientPath = clientPath;
            IsMoved = isMoved;
        }



    }
}
