// Stand-in for the BoxSync.Core client library's BoxManager (the Box client the Box engine uses):
// the calls the engine makes, run against the Box stand-in service on this machine
// (BoxService.Current). A bad token, an unknown id or a name already taken is refused with a
// non-success status, not an exception.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using BoxSync.Core.Primitives;
using BoxSync.Core.Statuses;

namespace BoxSync.Core
{
    public class BoxManager
    {
        private readonly string token;
        private readonly IWebProxy proxy;

        /// <summary>
        /// This stub ignores the application key and secret, and it stores the proxy but never uses
        /// it. The real BoxSync.Core client sends the key with its requests to Box and makes them
        /// through the given proxy.
        /// </summary>
        public BoxManager(string applicationApiKey, string applicationSecret, IWebProxy proxy, string token)
        {
            this.proxy = proxy;
            this.token = token;
        }

        private static BoxService Service
        {
            get
            {
                if (BoxService.Current == null)
                    throw new WebException("The Box service cannot be reached.");
                return BoxService.Current;
            }
        }

        public GetFolderStructureResponse GetRootFolderStructure(RetrieveFolderStructureOptions options)
        {
            return GetFolderStructure(0, options);
        }

        public GetFolderStructureResponse GetFolderStructure(long folderId, RetrieveFolderStructureOptions options)
        {
            lock (Service.Sync)
            {
                BoxService.Account account = Service.FromToken(token);
                if (account == null)
                    return new GetFolderStructureResponse { Status = GetAccountTreeStatus.TimestampInvalid };
                BoxService.Node node = BoxService.Find(account, folderId, true);
                if (node == null)
                    return new GetFolderStructureResponse { Status = GetAccountTreeStatus.Failed };
                return new GetFolderStructureResponse { Status = GetAccountTreeStatus.Ok, Folder = ToFolder(account, node, options, true) };
            }
        }

        public CreateFolderResponse CreateFolder(string folderName, long parentFolderId, bool share)
        {
            lock (Service.Sync)
            {
                BoxService.Account account = Service.FromToken(token);
                if (account == null)
                    return new CreateFolderResponse { Status = CreateFolderStatus.NotLoggedIn };
                if (BoxService.Find(account, parentFolderId, true) == null || BoxService.NameTaken(account, parentFolderId, folderName))
                    return new CreateFolderResponse { Status = CreateFolderStatus.Failed };
                BoxService.Node node = Service.Add(account, parentFolderId, folderName, true, share);
                Directory.CreateDirectory(BoxService.PathOf(account, node));
                return new CreateFolderResponse { Status = CreateFolderStatus.Created, Folder = ToFolder(account, node, RetrieveFolderStructureOptions.OneLevel, true) };
            }
        }

        /// <summary>
        /// Stores the stream as a new file named after the last part of fileName.
        /// </summary>
        public UploadFileResponse AddFile(string fileName, long destinationFolderId, bool share, Stream content)
        {
            string name = fileName.Substring(fileName.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
            lock (Service.Sync)
            {
                BoxService.Account account = Service.FromToken(token);
                if (account == null)
                    return new UploadFileResponse { Status = UploadFileStatus.NotLoggedIn };
                if (BoxService.Find(account, destinationFolderId, true) == null || BoxService.NameTaken(account, destinationFolderId, name))
                    return new UploadFileResponse { Status = UploadFileStatus.Failed };
                BoxService.Node node = Service.Add(account, destinationFolderId, name, false, share);
                Write(BoxService.PathOf(account, node), content);
                Dictionary<Primitives.File, UploadFileError> uploaded = new Dictionary<Primitives.File, UploadFileError>();
                uploaded.Add(ToFile(account, node), UploadFileError.None);
                return new UploadFileResponse { Status = UploadFileStatus.Uploaded, UploadedFileStatus = uploaded };
            }
        }

        /// <summary>
        /// Replaces the content of the file; its id and name stay.
        /// </summary>
        public OverwriteFileResponse OverwriteFile(string fileName, long fileId, Stream content)
        {
            lock (Service.Sync)
            {
                BoxService.Account account = Service.FromToken(token);
                if (account == null)
                    return new OverwriteFileResponse { Status = OverwriteFileStatus.NotLoggedIn };
                BoxService.Node node = BoxService.Find(account, fileId, false);
                if (node == null)
                    return new OverwriteFileResponse { Status = OverwriteFileStatus.Failed };
                Write(BoxService.PathOf(account, node), content);
                node.Updated = Service.Stamp();
                return new OverwriteFileResponse { Status = OverwriteFileStatus.Overwritten };
            }
        }

        public GetFileInfoResponse GetFileInfo(long fileId)
        {
            lock (Service.Sync)
            {
                BoxService.Account account = Service.FromToken(token);
                if (account == null)
                    return new GetFileInfoResponse { Status = GetFileInfoStatus.NotLoggedIn };
                BoxService.Node node = BoxService.Find(account, fileId, false);
                if (node == null)
                    return new GetFileInfoResponse { Status = GetFileInfoStatus.Failed };
                return new GetFileInfoResponse { Status = GetFileInfoStatus.Successful, File = ToFile(account, node) };
            }
        }

        public MoveObjectStatus MoveObject(long targetId, ObjectType type, long destinationFolderId)
        {
            lock (Service.Sync)
            {
                BoxService.Account account = Service.FromToken(token);
                if (account == null)
                    return MoveObjectStatus.NotLoggedIn;
                BoxService.Node node = BoxService.Find(account, targetId, type == ObjectType.Folder);
                if (node == null || targetId == 0 || BoxService.Find(account, destinationFolderId, true) == null
                    || BoxService.IsWithin(account, destinationFolderId, targetId) || BoxService.NameTaken(account, destinationFolderId, node.Name))
                    return MoveObjectStatus.Failed;
                string from = BoxService.PathOf(account, node);
                node.ParentID = destinationFolderId;
                Relocate(from, BoxService.PathOf(account, node), node.IsFolder);
                node.Updated = Service.Stamp();
                return MoveObjectStatus.Ok;
            }
        }

        public DeleteObjectStatus DeleteObject(long targetId, ObjectType type)
        {
            lock (Service.Sync)
            {
                BoxService.Account account = Service.FromToken(token);
                if (account == null)
                    return DeleteObjectStatus.NotLoggedIn;
                BoxService.Node node = BoxService.Find(account, targetId, type == ObjectType.Folder);
                if (node == null || targetId == 0)
                    return DeleteObjectStatus.Failed;
                string path = BoxService.PathOf(account, node);
                if (node.IsFolder)
                    Directory.Delete(path, true);
                else
                    System.IO.File.Delete(path);
                BoxService.Remove(account, targetId);
                return DeleteObjectStatus.Ok;
            }
        }

        public RenameObjectStatus RenameObject(long targetId, ObjectType type, string newName)
        {
            lock (Service.Sync)
            {
                BoxService.Account account = Service.FromToken(token);
                if (account == null)
                    return RenameObjectStatus.NotLoggedIn;
                BoxService.Node node = BoxService.Find(account, targetId, type == ObjectType.Folder);
                if (node == null || targetId == 0 || BoxService.NameTaken(account, node.ParentID, newName))
                    return RenameObjectStatus.Failed;
                string from = BoxService.PathOf(account, node);
                node.Name = newName;
                Relocate(from, BoxService.PathOf(account, node), node.IsFolder);
                node.Updated = Service.Stamp();
                return RenameObjectStatus.Ok;
            }
        }

        public PublicShareResponse PublicShare(long targetId, ObjectType type, string password, string message, string[] emailAddresses)
        {
            return new PublicShareResponse { Status = Share(targetId, type, message, emailAddresses, true) ? PublicShareStatus.Shared
                : Service.FromToken(token) == null ? PublicShareStatus.NotLoggedIn : PublicShareStatus.Failed };
        }

        public PrivateShareStatus PrivateShare(long targetId, ObjectType type, string password, string message, string[] emailAddresses, bool notifySharer)
        {
            return Share(targetId, type, message, emailAddresses, notifySharer) ? PrivateShareStatus.Ok
                : Service.FromToken(token) == null ? PrivateShareStatus.NotLoggedIn : PrivateShareStatus.Failed;
        }

        private bool Share(long targetId, ObjectType type, string message, string[] emailAddresses, bool send)
        {
            lock (Service.Sync)
            {
                BoxService.Account account = Service.FromToken(token);
                BoxService.Node node = account == null ? null : BoxService.Find(account, targetId, type == ObjectType.Folder);
                if (node == null || targetId == 0)
                    return false;
                node.IsShared = true;
                if (send && emailAddresses != null)
                    foreach (string email in emailAddresses)
                        Service.SentMessages.Add(email + ": " + message);
                return true;
            }
        }

        private static void Write(string path, Stream content)
        {
            using (FileStream output = System.IO.File.Create(path))
                content.CopyTo(output);
        }

        private static void Relocate(string from, string to, bool isFolder)
        {
            if (isFolder)
                Directory.Move(from, to);
            else
                System.IO.File.Move(from, to);
        }

        private static Folder ToFolder(BoxService.Account account, BoxService.Node node, RetrieveFolderStructureOptions options, bool top)
        {
            Folder folder = new Folder { ID = node.ID, Name = node.Name, Updated = node.Updated, IsShared = node.IsShared,
                Folders = new List<Folder>(), Files = new List<Primitives.File>() };
            if (!top && (options & RetrieveFolderStructureOptions.OneLevel) != 0)
                return folder;
            List<BoxService.Node> children = new List<BoxService.Node>(account.Nodes.Values);
            children.Sort(delegate(BoxService.Node a, BoxService.Node b) { return a.ID.CompareTo(b.ID); });
            foreach (BoxService.Node child in children)
            {
                if (child.ParentID != node.ID || child.ID == 0)
                    continue;
                if (child.IsFolder)
                    folder.Folders.Add(ToFolder(account, child, options, false));
                else if ((options & RetrieveFolderStructureOptions.NoFiles) == 0)
                    folder.Files.Add(ToFile(account, child));
            }
            return folder;
        }

        private static Primitives.File ToFile(BoxService.Account account, BoxService.Node node)
        {
            return new Primitives.File { ID = node.ID, Name = node.Name, Updated = node.Updated, IsShared = node.IsShared,
                Size = new FileInfo(BoxService.PathOf(account, node)).Length };
        }
    }
}
