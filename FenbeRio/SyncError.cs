namespace FenbeRio
{
    /// <summary>
    /// One failure of a sync pass, as SyncCompleted reports it.
    /// </summary>
    public class SyncError
    {
        public SyncError(string message, StorageProvider provider, Operation operation, string path)
        {
            Message = message;
            Provider = provider;
            Operation = operation;
            Path = path;
        }

        public string Message { get; private set; }

        public StorageProvider Provider { get; private set; }

        public Operation Operation { get; private set; }

        public string Path { get; private set; }
    }

    /// <summary>
    /// A notice of a sync pass, as SyncCompleted reports it.
    /// </summary>
    public class Notification
    {
    }

    /// <summary>
    /// A person an item is shared with.
    /// </summary>
    public class ShareUser
    {
        public string Email { get; set; }
    }
}
