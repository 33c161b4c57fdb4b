namespace FenbeRio
{
    /// <summary>
    /// One cloud storage account: the provider's name and the account's name.
    /// </summary>
    public class StorageProvider
    {
        /// <summary>
        /// Id of a provider's root folder.
        /// </summary>
        public static string DefaultFolderId = "0";

        public StorageProvider(string name, string accountName)
        {
            Name = name;
            AccountName = accountName;
        }

        public string Name { get; private set; }

        public string AccountName { get; private set; }
    }
}
