using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace FenbeRio
{
    /// <summary>
    /// SyncFile is an abstract class that has properties like ParentFolderPath, FilePath, FileIsChecked, FileIsSelected, FileName,
    /// IsOpening, LastModifiedDateTime, IsChanged, GuidFolder, Type, Categories, Provider, IsShared, IsSync
    /// </summary>
    public abstract class SyncFile : INotifyPropertyChanged, ICloneable
    {
        /// <summary>
        /// Backing store for PropertyChanged; in this class only the event accessors and
        /// OnPropertyChanged read or write it.
        /// </summary>
        private PropertyChangedEventHandler _propertyChanged;
        private bool _fileIsChecked;
        private bool _isOpening;
        private bool _fileIsSelected;
        public int Categories;
        private bool _isChanged;
        private string _type;
        private DateTime _lastModifiedDateTime;
        private string _filePath;
        private StorageProvider _provider;//cloud storage provider
        private bool _isShared;
        private long _length;
        private string _guidFolder;

        public SyncFile()
        {
        }

        /// <summary>
        /// FileIsChecked, FileIsSelected and IsOpening start false; FilePath, LastModifiedDateTime,
        /// Length, IsShared and GuidFolder can only be set here.
        /// </summary>
        public SyncFile(DateTime LastModifiedDateTime, string FilePath, StorageProvider provider,
                        string type, long length, bool isShared, bool isChanged, string guidFolder, int categories)
        {
            this.LastModifiedDateTime = LastModifiedDateTime;
            this.FilePath = FilePath;
            this.Provider = provider;
            this._fileIsChecked = false;
            this._fileIsSelected = false;
            // No handler can be subscribed while the constructor runs, so this raises no event.
            this.IsChanged = isChanged;
            this.Length = length;
            this.Categories = categories;
            this.IsShared = isShared;
            this.GuidFolder = guidFolder;
            this.SetType(type);
        }

        #region "public event PropertyChangedEventHandler PropertyChanged"
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            // Lock-free subscribe. Delegates are immutable, so Combine builds a new list.
            // CompareExchange stores it only if the field still holds the list it was built from;
            // otherwise another thread got in first and the loop retries with the newer list.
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

            // Same retry loop as add. Removing a handler that was never added leaves the list
            // unchanged.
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

        #region "File Name"
        /// <summary>
        /// Get File Name of a file
        /// </summary>
        public string FileName
        {
            // Takes the part after the last separator, e.g. "Docs/Q1/report.pdf" gives
            // "report.pdf". A null FilePath gives null.
            get { return Path.GetFileName(FilePath); }
        }
        #endregion "File Name"

        #region "Last Modified Date Time"
        /// <summary>
        /// Get and set Last Modified Date Time of the current file
        /// </summary>
        public DateTime LastModifiedDateTime
        {
            get { return this._lastModifiedDateTime;}
            private set { this._lastModifiedDateTime = value;}
        }
        #endregion "Last Modified Date Time"

        #region "File Path"
        /// <summary>
        /// Get and set the File Path of current file
        /// </summary>
        public string FilePath
        {
            get { return this._filePath; }
            // Private setter with no event, so FileName and ParentFolderPath stay fixed for the
            // life of the instance.
            private set { this._filePath = value; }
        }
        #endregion "File Path"

        #region "Storage Provider"
        /// <summary>
        /// Get and set cloud storage provider info
        /// </summary>
        public StorageProvider Provider
        {
            get { return this._provider; }
            // Subclasses may reassign this, and no change event is raised.
            protected set { this._provider = value; }
        }
        #endregion "Storage Provider"

        #region "Parent Folder Path"
        /// <summary>
        /// Get Parent Folder's path
        /// </summary>
        public string ParentFolderPath
        {
            // Always returns '/' separators, e.g. "Docs\\Q1\\report.pdf" gives "Docs/Q1". A path
            // with no folder part gives an empty string. A null or root path makes
            // GetDirectoryName return null, so Replace throws NullReferenceException.
            get { return Path.GetDirectoryName(FilePath).Replace('\\', '/'); }
        }
        #endregion "Parent Folder Path"

        #region "File Is Checked"
        /// <summary>
        /// Get and set FileIsChecked property value of current file. 
        /// It is used for the checked function
        /// </summary>
        public bool FileIsChecked
        {
            get { return this._fileIsChecked; }
            // Raises FileIsChecked on every assignment, even when the value is unchanged.
            set
            {
                this._fileIsChecked = value;
                OnPropertyChanged(new PropertyChangedEventArgs("FileIsChecked"));
            }
        }
        #endregion "File Is Checked"

        #region "Are the files opening?"
        /// <summary>
        /// Get and set IsOpening property value of current file.
        /// IsOpening is used to check the current file opening or not.
        /// </summary>
        public bool IsOpening
        {
            get { return this._isOpening; }
            // Raises IsOpening on every assignment, even when the value is unchanged.
            set
            {
                this._isOpening = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsOpening"));
            }
        }
        #endregion "Are the files opening?"

        #region "File Is Selected"
        /// <summary>
        /// Get and set FileIsSelected property value of current file.
        /// It is used for the selected function
        /// </summary>
        public bool FileIsSelected
        {
            get { return this._fileIsSelected; }
            // Raises FileIsSelected on every assignment, even when the value is unchanged.
            set
            {
                this._fileIsSelected = value;
                OnPropertyChanged(new PropertyChangedEventArgs("FileIsSelected"));
            }
        }
        #endregion "File Is Selected"

        #region "Is shared?"
        /// <summary>
        /// Get IsShared property value of the current file.
        /// </summary>
        public bool IsShared
        {
            get { return this._isShared; }
            private set { this._isShared = value; }
        }
        #endregion "Is shared?"

        #region "Is the current file changed?"
        /// <summary>
        /// Get and set IsChanged property value of the current file.
        /// IsChanged is used for change detection
        /// </summary>
        public bool IsChanged
        {
            get { return this._isChanged; }
            // Raises IsChanged on every assignment, even when the value is unchanged.
            set
            {
                this._isChanged = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsChanged"));
            }
        }
        #endregion "Is the current file changed?"

        #region "Get and set sync file type"
        /// <summary>
        /// Set the sync file type
        /// </summary>
        /// <param name="type">the sync file type</param>
        private void SetType(string type)
        {
            this._type = type;
        }
        /// <summary>
        /// Get the sync file type
        /// </summary>
        public string Type
        {
            get 
            {
                // A null type from the constructor reads back as an empty string, so callers never
                // get null here.
                if (_type == null)
                    return String.Empty;
                else
                    return _type; 
            }
        }
        #endregion "Get and set sync file type"

        #region "Length"
        /// <summary>
        /// Get the length of the file
        /// </summary>
        public long Length
        {
            get { return this._length; }
            private set { this._length = value; }
        }
        #endregion "Length"

        #region "Guid folder name"
        /// <summary>
        /// Get the Guid Folder name of the file
        /// </summary>
        public string GuidFolder
        {
            get { return this._guidFolder; }
            private set { this._guidFolder = value; }
        }
        #endregion "Guid folder name"

        #region "Server stream"
        /// <summary>
        /// Get and set the file's content as last loaded from the server
        /// </summary>
        public Stream ServerStream { get; set; }
        #endregion "Server stream"

        #region "Sync Guid"
        /// <summary>
        /// Check whether the file is sync or not
        /// </summary>
        public bool IsSync
        {
            get { return GuidManager.IsSyncGuid(GuidFolder); }
        }
        #endregion "Sync Guid"

        #region "Clone"
        /// <summary>
        /// Clone object
        /// </summary>
        /// <returns>Cloned object</returns>
        public virtual object Clone()
        {
            // A copy of its own: changing it leaves this object and its listeners untouched.
            SyncFile sf = (SyncFile)this.MemberwiseClone();
            sf._propertyChanged = null;
            return sf;
        }
        #endregion "Clone"
    }
}
