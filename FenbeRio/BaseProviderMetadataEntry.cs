/*
 * Holds the sync metadata for one entry: last-modified value, size, client path, and flags for
 * deleted, on-server, renamed and moved. Any caller can read the values, but every setter is
 * protected, so only derived classes can fill or change them.
 */
using System.Data.SqlServerCe;
using System.Data.Common;

namespace FenbeRio
{
    public class BaseProviderMetadataEntry
    {
        #region Members

        private long _Lmt;
        private long _Length;
        private bool _IsDeleted;
        private bool _OnServer;
        private bool _IsRenamed;
        private bool _IsMoved;
        private string _ClientPath;

        #endregion

        #region Properties

        public long Lmt
        {
            get { return _Lmt; }
            protected set { _Lmt = value; }
        }

        public long Length
        {
            get { return _Length; }
            protected set { _Length = value; }
        }

        public bool IsDeleted
        {
            get { return _IsDeleted; }
            protected set { _IsDeleted = value; }
        }

        public bool OnServer
        {
            get { return _OnServer; }
            protected set { _OnServer = value; }
        }

        public bool IsRenamed
        {
            get { return _IsRenamed; }
            protected set { _IsRenamed = value; }
        }

        public bool IsMoved
        {
            get { return _IsMoved; }
            protected set { _IsMoved = value; }
        }

        public string ClientPath
        {
            get { return _ClientPath; }
            protected set { _ClientPath = value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Leaves every field at its default until a derived class sets it: zero for Lmt and
        /// Length, false for each flag, and null for ClientPath.
        /// </summary>
        public BaseProviderMetadataEntry()
        {
        }

        #endregion
    }
}
