using System;
using System.IO;

namespace FenbeRio
{
    /// <summary>
    /// Keeps each account's sign-in and token in a folder of its own, one file per account, where
    /// a later start can find them.
    /// </summary>
    public class SecurityManager
    {
        private readonly string folder;

        public SecurityManager(string folder)
        {
            this.folder = folder;
        }

        public void UpdateAccount(string accountName, string password, StorageProvider provider, byte[] token)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, provider.Name + "_" + accountName + ".account"), new string[] {
                provider.Name, accountName, password, Convert.ToBase64String(token) });
        }
    }
}
