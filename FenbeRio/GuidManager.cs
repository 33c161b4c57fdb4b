using System;

namespace FenbeRio
{
    /// <summary>
    /// Names the guid folders that hold local copies. A synced copy's guid starts with "S", a
    /// temporary copy's with "T"; both are plain folder names.
    /// </summary>
    public static class GuidManager
    {
        private const string SyncedPrefix = "S";
        private const string NonSyncedPrefix = "T";

        public static string GenSyncedGuid()
        {
            return SyncedPrefix + Guid.NewGuid().ToString("N");
        }

        public static string GenNonSyncedGuid()
        {
            return NonSyncedPrefix + Guid.NewGuid().ToString("N");
        }

        public static bool IsSyncGuid(string guid)
        {
            return !string.IsNullOrEmpty(guid) && guid.StartsWith(SyncedPrefix, StringComparison.Ordinal);
        }
    }
}
