// Stand-in for AppLimit.CloudComputing.SharpBox (the cloud storage client library the Dropbox engine
// uses), which no registry serves. Written from the engine's call sites only: a Dropbox account is a
// folder on this machine (StandInServer.Folder/<account name>), entries are known by their server path
// ("/a/b.txt"), times and sizes are those of the folder's files. Sign-in is plain: an account added with
// StandInServer.AddAccount and its password give a token; no real authentication is rebuilt. Proxy
// settings are recorded, not used (nothing here goes over the network).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using AppLimit.CloudComputing.SharpBox.Exceptions;
using AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox;

namespace AppLimit.CloudComputing.SharpBox
{
    public interface ICloudStorageConfiguration
    {
    }

    public interface ICloudStorageCredentials
    {
    }

    public interface ICloudStorageAccessToken
    {
    }

    public interface ICloudFileSystemEntry
    {
        string Name { get; }
        DateTime Modified { get; }
        long Length { get; }
        string GetPropertyValue(string key);
    }

    public interface ICloudDirectoryEntry : ICloudFileSystemEntry, IEnumerable<ICloudFileSystemEntry>
    {
    }

    /// <summary>
    /// The accounts the stand-in serves: each one a folder under Folder, with its password.
    /// </summary>
    public static class StandInServer
    {
        private static readonly Dictionary<string, string> passwords = new Dictionary<string, string>();
        internal static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();

        public static string Folder { get; set; }

        public static string AddAccount(string userName, string password)
        {
            lock (passwords)
                passwords[userName] = password;
            return Directory.CreateDirectory(Path.Combine(Folder, userName)).FullName;
        }

        internal static bool Accepts(string userName, string password)
        {
            string known;
            lock (passwords)
                return userName != null && passwords.TryGetValue(userName, out known) && known == password
                    && Directory.Exists(Path.Combine(Folder, userName));
        }
    }

    internal class AccessToken : ICloudStorageAccessToken
    {
        internal string UserName;
        internal string Secret;
    }

    internal class FileSystemEntry : ICloudFileSystemEntry
    {
        internal readonly string LocalPath;
        internal readonly string ServerPath;

        internal FileSystemEntry(string localPath, string serverPath)
        {
            LocalPath = localPath;
            ServerPath = serverPath;
        }

        public string Name
        {
            get { return ServerPath == "/" ? string.Empty : ServerPath.Substring(ServerPath.LastIndexOf('/') + 1); }
        }

        public virtual DateTime Modified
        {
            get { return File.GetLastWriteTime(LocalPath); }
        }

        public virtual long Length
        {
            get { return new FileInfo(LocalPath).Length; }
        }

        /// <summary>
        /// "path" is the entry's server path, "type" a folder's kind; a key the entry lacks gives null.
        /// </summary>
        public string GetPropertyValue(string key)
        {
            if (key == "path")
                return ServerPath;
            if (key == "type" && this is ICloudDirectoryEntry)
                return "folder";
            return null;
        }
    }

    internal class DirectoryEntry : FileSystemEntry, ICloudDirectoryEntry
    {
        internal DirectoryEntry(string localPath, string serverPath) : base(localPath, serverPath)
        {
        }

        public override DateTime Modified
        {
            get { return Directory.GetLastWriteTime(LocalPath); }
        }

        public override long Length
        {
            get { return 0; }
        }

        public IEnumerator<ICloudFileSystemEntry> GetEnumerator()
        {
            string prefix = ServerPath == "/" ? "/" : ServerPath + "/";
            List<string> dirs = new List<string>(Directory.GetDirectories(LocalPath));
            List<string> files = new List<string>(Directory.GetFiles(LocalPath));
            dirs.Sort(StringComparer.Ordinal);
            files.Sort(StringComparer.Ordinal);
            foreach (string dir in dirs)
                yield return new DirectoryEntry(dir, prefix + Path.GetFileName(dir));
            foreach (string file in files)
                yield return new FileSystemEntry(file, prefix + Path.GetFileName(file));
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// One session on an account of the stand-in server.
    /// </summary>
    public class CloudStorage
    {
        private string accountRoot;

        /// <summary>
        /// The ConsumerKey and ConsumerSecret of the credentials and the configuration are never
        /// read here, whereas SharpBox sends the application key and secret to Dropbox when it
        /// signs in.
        /// </summary>
        public ICloudStorageAccessToken Open(ICloudStorageConfiguration configuration, ICloudStorageCredentials credentials)
        {
            DropBoxCredentials login = credentials as DropBoxCredentials;
            if (login == null || !StandInServer.Accepts(login.UserName, login.Password))
                throw new SharpBoxException("The account or its password was refused.");
            AccessToken token = new AccessToken { UserName = login.UserName, Secret = Guid.NewGuid().ToString("N") };
            lock (StandInServer.Tokens)
                StandInServer.Tokens[token.Secret] = token.UserName;
            return Open(configuration, token);
        }

        /// <summary>
        /// Tokens live only in StandInServer.Tokens within this process. A token that is serialized
        /// and read back after a restart is therefore refused here, unlike SharpBox, where a stored
        /// Dropbox token can be reused in a later run.
        /// </summary>
        public ICloudStorageAccessToken Open(ICloudStorageConfiguration configuration, ICloudStorageAccessToken token)
        {
            AccessToken accessToken = token as AccessToken;
            string userName;
            lock (StandInServer.Tokens)
                if (accessToken == null || !StandInServer.Tokens.TryGetValue(accessToken.Secret, out userName) || userName != accessToken.UserName)
                    throw new SharpBoxException("The token was refused.");
            accountRoot = Path.Combine(StandInServer.Folder, accessToken.UserName);
            if (!Directory.Exists(accountRoot))
                throw new SharpBoxException("The account does not exist.");
            return token;
        }

        public Stream SerializeSecurityToken(ICloudStorageAccessToken token)
        {
            AccessToken accessToken = (AccessToken)token;
            return new MemoryStream(Encoding.UTF8.GetBytes(accessToken.UserName + "\n" + accessToken.Secret));
        }

        public ICloudStorageAccessToken DeserializeSecurityToken(Stream tokenStream, ICloudStorageConfiguration configuration)
        {
            string[] parts = new StreamReader(tokenStream, Encoding.UTF8).ReadToEnd().Split('\n');
            if (parts.Length != 2)
                throw new SharpBoxException("The token stream holds no token.");
            return new AccessToken { UserName = parts[0], Secret = parts[1] };
        }

        public ICloudDirectoryEntry GetRoot()
        {
            return GetFolder("/");
        }

        public ICloudDirectoryEntry GetFolder(string path)
        {
            string local = LocalPath(path);
            if (!Directory.Exists(local))
                throw new SharpBoxException("No folder " + path);
            return new DirectoryEntry(local, Normalize(path));
        }

        /// <summary>
        /// The file at path, relative to parent when one is given.
        /// </summary>
        public ICloudFileSystemEntry GetFile(string path, ICloudDirectoryEntry parent)
        {
            if (parent != null)
                path = ((FileSystemEntry)parent).ServerPath + "/" + path;
            string local = LocalPath(path);
            if (Directory.Exists(local))
                return new DirectoryEntry(local, Normalize(path));
            if (!File.Exists(local))
                throw new SharpBoxException("No file " + path);
            return new FileSystemEntry(local, Normalize(path));
        }

        /// <summary>
        /// Writes the server file into targetFolder under its own name, with the server's time.
        /// </summary>
        public void DownloadFile(string path, string targetFolder)
        {
            FileSystemEntry file = (FileSystemEntry)GetFile(path, null);
            string target = Path.Combine(targetFolder, file.Name);
            File.WriteAllBytes(target, File.ReadAllBytes(file.LocalPath));
            File.SetLastWriteTime(target, file.Modified);
        }

        public void DownloadFile(string name, ICloudDirectoryEntry parent, Stream targetStream)
        {
            if (parent == null)
                throw new SharpBoxException("No folder given for " + name);
            FileSystemEntry file = (FileSystemEntry)GetFile(name, parent);
            byte[] bytes = File.ReadAllBytes(file.LocalPath);
            targetStream.Write(bytes, 0, bytes.Length);
        }

        public ICloudFileSystemEntry UploadFile(string filePath, ICloudDirectoryEntry targetContainer)
        {
            if (targetContainer == null)
                throw new SharpBoxException("No folder given for " + filePath);
            return UploadFile(filePath, ((FileSystemEntry)targetContainer).ServerPath);
        }

        /// <summary>
        /// Stores the local file under its own name in the server folder; the server's time is the upload's.
        /// </summary>
        public ICloudFileSystemEntry UploadFile(string filePath, string targetPath)
        {
            GetFolder(targetPath);
            string serverPath = Normalize(targetPath + "/" + Path.GetFileName(filePath));
            File.WriteAllBytes(LocalPath(serverPath), File.ReadAllBytes(filePath));
            return GetFile(serverPath, null);
        }

        public ICloudDirectoryEntry CreateFolder(string path)
        {
            if (File.Exists(LocalPath(path)))
                throw new SharpBoxException("A file is at " + path);
            Directory.CreateDirectory(LocalPath(path));
            return GetFolder(path);
        }

        public bool DeleteFileSystemEntry(string path)
        {
            string local = LocalPath(path);
            if (Normalize(path) == "/")
                return false;
            if (Directory.Exists(local))
                Directory.Delete(local, true);
            else if (File.Exists(local))
                File.Delete(local);
            else
                return false;
            return true;
        }

        /// <summary>
        /// Moves the entry at path into the folder newParentPath, keeping its name.
        /// </summary>
        public bool MoveFileSystemEntry(string path, string newParentPath)
        {
            string local = LocalPath(path);
            string parent = LocalPath(newParentPath);
            if (Normalize(path) == "/" || !Directory.Exists(parent))
                return false;
            string target = Path.Combine(parent, Path.GetFileName(local));
            if (File.Exists(target) || Directory.Exists(target))
                return false;
            if (Directory.Exists(local))
                Directory.Move(local, target);
            else if (File.Exists(local))
                File.Move(local, target);
            else
                return false;
            return true;
        }

        private static string Normalize(string path)
        {
            string trimmed = (path ?? string.Empty).Replace('\\', '/').Trim('/');
            while (trimmed.Contains("//"))
                trimmed = trimmed.Replace("//", "/");
            return "/" + trimmed;
        }

        private string LocalPath(string path)
        {
            if (accountRoot == null)
                throw new SharpBoxException("The storage is not open.");
            string relative = Normalize(path).Substring(1);
            return relative.Length == 0 ? accountRoot : Path.Combine(accountRoot, relative.Replace('/', Path.DirectorySeparatorChar));
        }
    }
}

namespace AppLimit.CloudComputing.SharpBox.StorageProvider.DropBox
{
    public class DropBoxCredentials : ICloudStorageCredentials
    {
        public string ConsumerKey { get; set; }
        public string ConsumerSecret { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class DropBoxConfiguration : ICloudStorageConfiguration
    {
        /// <summary>
        /// Gives an empty configuration that nothing reads, while SharpBox's standard Dropbox
        /// configuration carries the addresses of the Dropbox service.
        /// </summary>
        public static DropBoxConfiguration GetStandardConfiguration()
        {
            return new DropBoxConfiguration();
        }
    }
}

namespace AppLimit.CloudComputing.SharpBox.Exceptions
{
    public class SharpBoxException : Exception
    {
        public SharpBoxException(string message) : base(message)
        {
        }
    }
}

namespace AppLimit.CloudComputing.SharpBox.Common.Net.Web
{
    /// <summary>
    /// Keeps the proxy the library's web requests would go through.
    /// </summary>
    public class WebRequestManager
    {
        public static readonly WebRequestManager Instance = new WebRequestManager();

        public WebProxy Proxy { get; private set; }

        public void SetProxySettings(string host, int port, ICredentials credentials)
        {
            WebProxy proxy = new WebProxy(host, port);
            proxy.Credentials = credentials;
            Proxy = proxy;
        }
    }
}
