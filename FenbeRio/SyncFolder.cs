using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace FenbeRio
{
    /// <summary>
    /// SyncFolder is an abstract class that has properties like ParentFolderPath, HasSubFolder, IsShared, FolderPath,
    /// FolderName, Provider, Lmt.
    /// </summary>
    public abstract class SyncFolder : INotifyPropertyChanged, ICloneable
    {
        private PropertyChangedEventHandler _propertyChanged;
        private string _folderPath;
        private bool? _hasSubFolder;
        private StorageProvider _provider;
        private long _lmt;
        private bool _isShared;

        /// <summary>
        /// Writes the field directly, so no FolderPath event is raised during construction. A null
        /// hasSubFolder is stored as is and stays distinct from false.
        /// </summary>
        public SyncFolder(string folderPath, StorageProvider provider, bool? hasSubFolder, long lmt, bool isShared)
        {
            this._folderPath = folderPath;
            this.Provider = provider;
            this.SetHasSubFolder(hasSubFolder);
            this.SetLmt(lmt);
            this.SetIsShared(isShared);
        }

        #region "public event PropertyChangedEventHandler PropertyChanged"
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            // Lock-free subscribe, as in SyncFile. It retries until CompareExchange swaps in the
            // combined list without another thread having changed the field in between.
            add
            {
                PropertyChangedEventHandler handler = this._propertyChanged;
                PropertyChangedEventHandler comparand;

                do
                {
                    comparand = handler;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Combine(comparand, value);
                    handler = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(
                        ref this._propertyChanged, updated, comparand);
                }
                while (handler != comparand);
            }

            // Same retry loop for removal. A handler not in the list leaves it unchanged.
            remove
            {
                PropertyChangedEventHandler handler = this._propertyChanged;
                PropertyChangedEventHandler comparand;

                do
                {
                    comparand = handler;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Remove(comparand, value);
                    handler = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(
                        ref this._propertyChanged, updated, comparand);
                }
                while (handler != comparand);
            }
        }

        /// <summary>
        /// On property changed event handler
        /// </summary>
        /// <param name="e">parameter e type of PropertyChangedEventArgs</param>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler = _propertyChanged;
            if (handler != null)
                handler(this, e);
        }
        #endregion "public event PropertyChangedEventHandler PropertyChanged"

        #region "Folder name"
        /// <summary>
        /// Get the folder name
        /// </summary>
        public string FolderName
        {
            // For example, "Docs/Q1" gives "Q1". A path ending in a separator gives an empty name.
            get { return Path.GetFileName(FolderPath); }
        }
        #endregion "Folder name"

        #region "Has Sub Folders?"
        /// <summary>
        /// Get the property 'HasSubFolders' of the current folder
        /// </summary>
        public bool? HasSubFolder
        {
            get { return this._hasSubFolder; }
        }
        /// <summary>
        /// Set the property 'HasSubFolders' of the current folder
        /// </summary>
        /// <param name="value">The value indicates whether it has sub folder or not</param>
        private void SetHasSubFolder(bool? value)
        {
            this._hasSubFolder = value;
        }
        #endregion "Has Sub Folders?"

        #region "Storage Provider"
        /// <summary>
        /// Get and set cloud storage provider info
        /// </summary>
        public StorageProvider Provider
        {
            get { return this._provider; }
            protected set { this._provider = value; }
        }
        #endregion "Storage Provider"

        #region "Folder Path"
        /// <summary>
        /// Get and set FolderPath
        /// </summary>
        public string FolderPath
        {
            get { return this._folderPath; }
            // Raises FolderPath on every assignment, even if the value is unchanged. FolderName
            // and ParentFolderPath follow it but get no event of their own, so listeners must
            // refresh them on FolderPath.
            set
            {
                this._folderPath = value;
                OnPropertyChanged(new PropertyChangedEventArgs("FolderPath"));
            }
        }
        #endregion "Folder Path"

        #region "Lmt"
        /// <summary>
        /// Get LMT.
        /// </summary>
        public long Lmt
        {
            get { return this._lmt; }
        }

        /// <summary>
        /// Set LMT value
        /// </summary>
        /// <param name="value">Value of LMT</param>
        private void SetLmt(long value)
        {
            this._lmt = value;
        }
        #endregion "Lmt"

        #region "Is shared"
        /// <summary>
        /// Get IsShared property value.
        /// </summary>
        public bool IsShared
        {
            get { return this._isShared; }
        }
        /// <summary>
        /// Set IsShared property value
        /// </summary>
        /// <param name="value">Value of IsShared</param>
        private void SetIsShared(bool value)
        {
            this._isShared = value;
        }
        #endregion "Is shared"

        #region "Parent Folder Path"
        /// <summary>
        /// Get Parent Folder's path
        /// </summary>
        public string ParentFolderPath
        {
            // Returns '/' separators, e.g. "Docs\\Q1" gives "Docs". A null or root path makes
            // GetDirectoryName return null, so Replace throws NullReferenceException.
            get { return Path.GetDirectoryName(_folderPath).Replace('\\', '/'); }
        }
        #endregion "Parent Folder Path"

        #region "Clone"
        public object Clone()
        {
            // A copy of its own: changing it leaves this object and its listeners untouched.
            SyncFolder sf = (SyncFolder)this.MemberwiseClone();
            sf._propertyChanged = null;
            return sf;
        }
        #endregion "Clone"
    }
}
