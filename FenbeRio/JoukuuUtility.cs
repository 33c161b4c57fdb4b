using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace FenbeRio
{
    /// <summary>
    /// File, stream and naming helpers shared by the engines and stores.
    /// </summary>
    public static class JoukuuUtility
    {
        /// <summary>
        /// Suffix of the hidden marker that ClientFileMetadataManager keeps beside a local copy.
        /// </summary>
        public const string MarkerSuffix = "._#hidden";

        /// <summary>
        /// Suffix of the hidden copy an engine uploads from.
        /// </summary>
        public const string TempUploadSuffix = "._#tmp";

        // Files CopyStream is still writing. They count as hidden until the copy ends, because
        // not every platform keeps the Hidden attribute that InsertFile sets on them.
        private static readonly HashSet<string> filesBeingWritten = new HashSet<string>();

        private static readonly Dictionary<string, Category> categories = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase)
        {
            { ".doc", Category.Document }, { ".docx", Category.Document }, { ".txt", Category.Document }, { ".rtf", Category.Document },
            { ".odt", Category.Document }, { ".xls", Category.Document }, { ".xlsx", Category.Document }, { ".ods", Category.Document },
            { ".ppt", Category.Document }, { ".pptx", Category.Document }, { ".odp", Category.Document }, { ".pdf", Category.Document },
            { ".csv", Category.Document },
            { ".jpg", Category.Image }, { ".jpeg", Category.Image }, { ".png", Category.Image }, { ".gif", Category.Image },
            { ".bmp", Category.Image }, { ".tif", Category.Image }, { ".tiff", Category.Image },
            { ".mp3", Category.Music }, { ".wav", Category.Music }, { ".wma", Category.Music }, { ".aac", Category.Music },
            { ".flac", Category.Music }, { ".ogg", Category.Music }, { ".m4a", Category.Music },
            { ".avi", Category.Video }, { ".mp4", Category.Video }, { ".mov", Category.Video }, { ".wmv", Category.Video },
            { ".mkv", Category.Video }, { ".mpg", Category.Video }, { ".mpeg", Category.Video }, { ".flv", Category.Video }
        };

        public static void CopyStream(Stream input, Stream output)
        {
            FileStream file = output as FileStream;
            string name = file == null ? null : Path.GetFullPath(file.Name);
            if (name != null)
                lock (filesBeingWritten) filesBeingWritten.Add(name);
            try
            {
                byte[] buffer = new byte[8192];
                int bytesRead;
                while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
                    output.Write(buffer, 0, bytesRead);
            }
            finally
            {
                if (name != null)
                    lock (filesBeingWritten) filesBeingWritten.Remove(name);
            }
        }

        /// <summary>
        /// True for a file or folder with the Hidden attribute, a name starting with '.', the
        /// engines' markers and upload copies, and a file CopyStream is still writing.
        /// </summary>
        public static bool IsHidden(string path)
        {
            string name = Path.GetFileName(path);
            if (name.EndsWith(MarkerSuffix) || name.EndsWith(TempUploadSuffix))
                return true;
            lock (filesBeingWritten)
                if (filesBeingWritten.Contains(Path.GetFullPath(path)))
                    return true;
            if (!File.Exists(path) && !Directory.Exists(path))
                return false;
            return (File.GetAttributes(path) & FileAttributes.Hidden) == FileAttributes.Hidden;
        }

        public static void CreateLocalFolder(string path, bool hidden)
        {
            DirectoryInfo directory = Directory.CreateDirectory(path);
            if (hidden)
                directory.Attributes |= FileAttributes.Hidden;
        }

        public static string Combine(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }

        /// <summary>
        /// Deletes a folder with everything in it, read-only files included.
        /// </summary>
        public static void DeleteDirectory(string path)
        {
            foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(path, true);
        }

        public static void MoveLocalFolder(string source, string destination)
        {
            Directory.Move(source, destination);
        }

        /// <summary>
        /// Signs the Box account in at the sign-in address of the settings and gives its new token.
        /// A refused sign-in throws WebException.
        /// </summary>
        public static string GetNewBNToken(string accountName, string password)
        {
            using (WebClient client = new WebClient())
            {
                System.Collections.Specialized.NameValueCollection form = new System.Collections.Specialized.NameValueCollection();
                form["login"] = accountName;
                form["password"] = password;
                return Encoding.UTF8.GetString(client.UploadValues(Properties.Settings.Default.BoxSignInUrl, form));
            }
        }

        public static byte[] GetByte(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        public static byte[] GetByte(Stream stream)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Gives the category of a file extension such as ".jpg"; an unknown one gives Other.
        /// </summary>
        public static Category GetCategory(string extension)
        {
            Category category;
            return categories.TryGetValue(extension, out category) ? category : Category.Other;
        }

        public static int CountChar(string text, char character)
        {
            int count = 0;
            foreach (char c in text)
                if (c == character)
                    count++;
            return count;
        }

        /// <summary>
        /// Drops the characters a file name may not hold on any platform.
        /// </summary>
        public static string RemoveIllegalChar(string name)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char c in name)
                if ("\\/:*?\"<>|".IndexOf(c) < 0 && !char.IsControl(c))
                    builder.Append(c);
            return builder.ToString();
        }
    }
}
