using System.Globalization;
using System.IO;

namespace FenbeRio
{
    /// <summary>
    /// Keeps, beside each local copy, a hidden marker named after its guid folder
    /// ("&lt;guid&gt;._#hidden") that records the copy's length and last write time in ticks, so a
    /// later pass can tell a local edit from the copy as it was downloaded.
    /// </summary>
    public static class ClientFileMetadataManager
    {
        public static void SetMetadata(string filePath, string guid)
        {
            FileInfo file = new FileInfo(filePath);
            string markerPath = Path.Combine(file.DirectoryName, guid + JoukuuUtility.MarkerSuffix);
            if (File.Exists(markerPath))
                File.SetAttributes(markerPath, FileAttributes.Normal);
            File.WriteAllLines(markerPath, new string[] {
                file.Length.ToString(CultureInfo.InvariantCulture),
                file.LastWriteTime.Ticks.ToString(CultureInfo.InvariantCulture) });
            File.SetAttributes(markerPath, File.GetAttributes(markerPath) | FileAttributes.Hidden);
        }

        public static void UpdateMetadata(string guid, string filePath)
        {
            SetMetadata(filePath, guid);
        }

        public static void GetMetadata(string markerPath, out long length, out long lastWriteTicks)
        {
            string[] lines = File.ReadAllLines(markerPath);
            length = long.Parse(lines[0], CultureInfo.InvariantCulture);
            lastWriteTicks = long.Parse(lines[1], CultureInfo.InvariantCulture);
        }
    }
}
