namespace FenbeRio
{
    /// <summary>
    /// Folder names, messages and server keys the Dropbox engine uses.
    /// </summary>
    public static class Constants
    {
        // local folders: storage/provider/account holds the copies, metadata holds the stores
        public const string DefaultStorageFolderName = "Sync";
        public const string DefaultMetadataFolderName = "Jounndr";
        public const string SqlCESDF = ".sdf";
        public const string Temp = "Temp";
        public const string Local = "Local";

        // error messages
        public const string LoginError = "Sign-in failed: check the account name, the password and the network.";
        public const string CreateFolder = "The folder could not be created on the server.";
        public const string UploadFailedError = "The upload failed: ";
        public const string DownloadFailedError = "The download failed.";
        public const string ServerUploadFailError = "The changed file could not be uploaded to the server.";
        public const string RenameFailError = "The move or rename could not be applied on the server.";

        // server entry keys and the folder types that mark a shared subtree
        public const string JSON_PATH = "path";
        public const string JSON_TYPE = "type";
        public const string ROOT_String = "dropbox";
        public const string ROOT_SANDBOX = "sandbox";

        // one path segment and the separator after it
        public const string PathSegmentFormat = "{0}/";
        public const string BackSlash = "\\";
        public const string WEB_SLASH = "/";
    }

    /// <summary>
    /// The application's key and secret with the Dropbox service.
    /// </summary>
    public static class DropBoxConstants
    {
        public const string DropBoxAppKey = "YOUR_DROPBOX_APP_KEY";
        public const string DropBoxAppSecret = "YOUR_DROPBOX_APP_SECRET";
    }
}
