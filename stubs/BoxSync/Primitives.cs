// Stand-in for the BoxSync.Core client library's data types and status values (the Box client the
// Box engine uses): only the members the engine reads.
using System;
using System.Collections.Generic;

namespace BoxSync.Core.Primitives
{
    public enum ObjectType
    {
        File,
        Folder
    }

    [Flags]
    public enum RetrieveFolderStructureOptions
    {
        None = 0,
        NoFiles = 1,
        OneLevel = 2
    }

    public class Folder
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public DateTime Updated { get; set; }
        public bool? IsShared { get; set; }
        public List<Folder> Folders { get; set; }
        public List<File> Files { get; set; }
    }

    public class File
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public DateTime? Updated { get; set; }
        public bool? IsShared { get; set; }
        public long Size { get; set; }
    }

    public enum UploadFileError
    {
        None
    }

    public class GetFolderStructureResponse
    {
        public Statuses.GetAccountTreeStatus Status { get; set; }
        public Folder Folder { get; set; }
    }

    public class CreateFolderResponse
    {
        public Statuses.CreateFolderStatus Status { get; set; }
        public Folder Folder { get; set; }
    }

    public class UploadFileResponse
    {
        public Statuses.UploadFileStatus Status { get; set; }
        public Dictionary<File, UploadFileError> UploadedFileStatus { get; set; }
    }

    public class OverwriteFileResponse
    {
        public Statuses.OverwriteFileStatus Status { get; set; }
    }

    public class GetFileInfoResponse
    {
        public Statuses.GetFileInfoStatus Status { get; set; }
        public File File { get; set; }
    }

    public class PublicShareResponse
    {
        public Statuses.PublicShareStatus Status { get; set; }
    }
}

namespace BoxSync.Core.Statuses
{
    // Every refusal for a bad token is NotLoggedIn (TimestampInvalid for the folder tree), and for
    // an unknown id or a name already taken it is Failed.
    public enum GetAccountTreeStatus { Ok, TimestampInvalid, Failed }
    public enum CreateFolderStatus { Created, NotLoggedIn, Failed }
    public enum UploadFileStatus { Uploaded, NotLoggedIn, Failed }
    public enum OverwriteFileStatus { Overwritten, NotLoggedIn, Failed }
    public enum GetFileInfoStatus { Successful, NotLoggedIn, Failed }
    public enum MoveObjectStatus { Ok, NotLoggedIn, Failed }
    public enum DeleteObjectStatus { Ok, NotLoggedIn, Failed }
    public enum RenameObjectStatus { Ok, NotLoggedIn, Failed }
    public enum PublicShareStatus { Shared, NotLoggedIn, Failed }
    public enum PrivateShareStatus { Ok, NotLoggedIn, Failed }
}
