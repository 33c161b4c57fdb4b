/*
 * Holds the metadata for one file or folder entry. Server-side identity (id, parent directory id,
 * name, folder and shared flags) is stored here, and sync state is stored on the base class. Every
 * value is set once by the constructor through private setters, and only DirId can change
 * afterwards. Path is returned with forward slashes.
 */
namespace FenbeRio
{
    public class BoxNetMetadataEntry : BaseProviderMetadataEntry
    {
        /// <summary>
        /// length defaults to 0 when it is not passed.
        /// </summary>
        public BoxNetMetadataEntry(string id, string dirId, long lmt, string fileName, bool isFolder, bool isShared, bool isDeleted, bool onServer, string clientPath, bool isMoved, long length = 0)
        {
            this.SetId(id);
            this.DirId = dirId;
            // Lmt, Length, IsDeleted, OnServer, ClientPath and IsMoved are kept by the base class,
            // not by this type.
            base.Lmt = lmt;
            base.Length = length;
            this.SetName(fileName);
            this.SetIsDir(isFolder);
            this.SetIsShared(isShared);
            base.IsDeleted = isDeleted;
            base.OnServer = onServer;
            base.ClientPath = clientPath;
            base.IsMoved = isMoved;
            // The path named in errors: the local path, or the name for a server entry.
            this.SetPath(clientPath ?? fileName);
        }

        private void SetName(string value)
        {
            this.name = value;
        }

        public string Name
        {
            get
            {
                return this.name;
            }
        }

        private void SetIsDir(bool value)
        {
            this.isDir = value;
        }

        public bool IsDir
        {
            get
            {
                return this.isDir;
            }
        }

        private void SetId(string value)
        {
            this.id = value;
        }

        public string Id
        {
            get
            {
                return this.id;
            }
        }

        /// <summary>
        /// The only property here with a public setter, so an entry's parent directory id can be
        /// reassigned after construction.
        /// </summary>
        public string DirId
        {
            get
            {
                return this.dirId;
            }
            set
            {
                this.dirId = value;
            }
        }

        private void SetIsShared(bool value)
        {
            this.isShared = value;
        }

        public bool IsShared
        {
            get
            {
                return this.isShared;
            }
        }

        private void SetPath(string value)
        {
            this.path = value;
        }

        public string Path
        {
            get
            {
                // The conversion runs on each read while the stored value keeps its backslashes,
                // so a stored "docs\a.txt" is returned as "docs/a.txt".
                return this.path.Replace('\\', '/');
            }
        }

        /// <summary>
        /// Either clientPath or, when that is null, fileName.
        /// </summary>
        private string path;

        private string name;

        private bool isDir;

        private string id;

        private string dirId;

        private bool isShared;
    }
}
