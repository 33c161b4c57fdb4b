using System.Data.SqlServerCe;

namespace FenbeRio
{
    /// <summary>
    /// This is an enum of category types.
    /// </summary>
    public enum Category
    {
        /// <summary>
        /// Values are implicit, Document = 0 to Web = 9. Add new members at the end to keep
        /// existing numbers.
        /// </summary>
        Document,
        Music,
        Image,
        Video,
        Other,
        Application,
        System,
        Pdf,
        Compressed,
        Web
    }

    /// <summary>
    /// This is an enum of operations on sync files.
    /// </summary>
    public enum Operation
    {
        /// <summary>
        /// Download members are 0 to 4, Upload members 5 to 9, and Login is 10. Inserting a member
        /// shifts all those after it.
        /// </summary>
        DownloadInsert,
        DownloadUpdate,
        DownloadDelete,
        DownloadRename,
        DownloadMove,
        UploadInsert,
        UploadUpdate,
        UploadDelete,
        UploadRename,
        UploadMove,
        Login,
        GetProviderMetadata,
        Insert,
        Download,
        Update,
        Delete,
        Move,
        Initialization,
        Create,
        InternalIOExceptionError,
        Server
    }
}
