// Stand-in for the Box service behind the BoxSync.Core client library (BoxManager): each account
// is a folder on this machine (<service folder>/<account name>) whose tree it serves with long ids
// that stay the same across renames and moves (the root is 0), keeping times, sizes and shared
// flags. It hands out sign-in tokens to an account that exists on it (no real authentication) and
// serves downloads and sign-in over HTTP on this machine, refusing an unknown token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace BoxSync.Core
{
    public sealed class BoxService : IDisposable
    {
        internal sealed class Node
        {
            public long ID;
            public long ParentID;
            public string Name;
            public bool IsFolder;
            public DateTime Updated;
            public bool IsShared;
        }

        internal sealed class Account
        {
            public string Folder;
            public Dictionary<long, Node> Nodes = new Dictionary<long, Node>();
        }

        /// <summary>
        /// The service BoxManager talks to: the one started last.
        /// </summary>
        public static BoxService Current { get; private set; }

        internal readonly object Sync = new object();
        private readonly string folder;
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();
        private long nextId = 1000;
        private DateTime lastStamp = DateTime.MinValue;

        /// <summary>
        /// Messages sent with shares, as "email: message"; a share without emails records none.
        /// </summary>
        public readonly List<string> SentMessages = new List<string>();

        /// <summary>
        /// Serves the accounts under folder, and downloads and sign-in at the address of url (for
        /// instance the download URL setting).
        /// </summary>
        public BoxService(string folder, string url)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            listener.Prefixes.Add(new Uri(url).GetLeftPart(UriPartial.Authority) + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            Current = this;
        }

        /// <summary>
        /// Gives a new token for an account that exists here, or null.
        /// </summary>
        public string SignIn(string accountName)
        {
            lock (Sync)
            {
                if (!Directory.Exists(Path.Combine(folder, accountName)))
                    return null;
                Account account;
                if (!accounts.TryGetValue(accountName, out account))
                {
                    account = new Account { Folder = Path.Combine(folder, accountName) };
                    account.Nodes[0] = new Node { ID = 0, ParentID = -1, Name = "", IsFolder = true, Updated = Stamp() };
                    Import(account, 0);
                    accounts[accountName] = account;
                }
                string token = Guid.NewGuid().ToString("N");
                tokens[token] = account;
                return token;
            }
        }

        internal Account FromToken(string token)
        {
            Account account;
            return token != null && tokens.TryGetValue(token, out account) ? account : null;
        }

        // Gives every folder and file already in the account folder an id.
        private void Import(Account account, long parentId)
        {
            string path = PathOf(account, account.Nodes[parentId]);
            foreach (string dir in Directory.GetDirectories(path))
            {
                Node node = Add(account, parentId, Path.GetFileName(dir), true, false);
                node.Updated = Directory.GetLastWriteTime(dir);
                Import(account, node.ID);
            }
            foreach (string file in Directory.GetFiles(path))
                Add(account, parentId, Path.GetFileName(file), false, false).Updated = File.GetLastWriteTime(file);
        }

        /// <summary>
        /// A time later than every time given before, so each change shows as newer.
        /// </summary>
        internal DateTime Stamp()
        {
            DateTime now = DateTime.Now;
            lastStamp = now > lastStamp ? now : lastStamp.AddTicks(1);
            return lastStamp;
        }

        internal Node Add(Account account, long parentId, string name, bool isFolder, bool shared)
        {
            Node node = new Node { ID = nextId++, ParentID = parentId, Name = name, IsFolder = isFolder, IsShared = shared, Updated = Stamp() };
            account.Nodes[node.ID] = node;
            return node;
        }

        internal static string PathOf(Account account, Node node)
        {
            return node.ID == 0 ? account.Folder : Path.Combine(PathOf(account, account.Nodes[node.ParentID]), node.Name);
        }

        internal static Node Find(Account account, long id, bool isFolder)
        {
            Node node;
            return account.Nodes.TryGetValue(id, out node) && node.IsFolder == isFolder ? node : null;
        }

        internal static bool NameTaken(Account account, long parentId, string name)
        {
            foreach (Node node in account.Nodes.Values)
                if (node.ParentID == parentId && string.Equals(node.Name, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        internal static bool IsWithin(Account account, long id, long ancestorId)
        {
            for (Node node; account.Nodes.TryGetValue(id, out node); id = node.ParentID)
                if (id == ancestorId)
                    return true;
            return false;
        }

        internal static void Remove(Account account, long id)
        {
            foreach (Node child in new List<Node>(account.Nodes.Values))
                if (child.ParentID == id)
                    Remove(account, child.ID);
            account.Nodes.Remove(id);
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        // GET .../download/<token>/<id> gives the file's bytes; POST .../auth with the form
        // fields login and password gives a new token.
        private void Answer(HttpListenerContext context)
        {
            string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            byte[] body = null;
            if (parts.Length >= 3 && parts[parts.Length - 3] == "download")
            {
                lock (Sync)
                {
                    Account account = FromToken(parts[parts.Length - 2]);
                    long id;
                    Node node = account != null && long.TryParse(parts[parts.Length - 1], out id) ? Find(account, id, false) : null;
                    if (account == null)
                        context.Response.StatusCode = 403;
                    else if (node == null)
                        context.Response.StatusCode = 404;
                    else
                        body = File.ReadAllBytes(PathOf(account, node));
                }
            }
            else if (parts[parts.Length - 1] == "auth" && context.Request.HttpMethod == "POST")
            {
                string form;
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                    form = reader.ReadToEnd();
                string login = null;
                foreach (string pair in form.Split('&'))
                    if (pair.StartsWith("login="))
                        login = Uri.UnescapeDataString(pair.Substring(6).Replace('+', ' '));
                string token = login == null ? null : SignIn(login);
                if (token == null)
                    context.Response.StatusCode = 403;
                else
                    body = Encoding.UTF8.GetBytes(token);
            }
            else
                context.Response.StatusCode = 404;
            if (body != null)
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
        }

        public void Dispose()
        {
            listener.Close();
            if (Current == this)
                Current = null;
        }
    }
}
