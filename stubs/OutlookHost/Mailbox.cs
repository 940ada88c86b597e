/*
 * Stand-in for Outlook's mail store: a mailbox folder holding Inbox and Junk folders of .eml files.
 * A MailItem is read from its .eml (its header block is the transport-headers property), and
 * Move moves the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    internal sealed class Folder : MAPIFolder, Store
    {
        /// <summary>Raised when a mail is moved between folders.</summary>
        internal static event Action Changed;

        private readonly string _mailbox;
        internal readonly string Path;

        public Folder(string mailbox, string name)
        {
            _mailbox = mailbox;
            Name = name;
            Path = System.IO.Path.Combine(mailbox, name);
            Directory.CreateDirectory(Path);
        }

        public string Name { get; }

        public Store Store => this;

        /// <summary>
        /// Every folder type except Junk gives Inbox here, whereas Outlook's Store.GetDefaultFolder
        /// returns the folder of the type asked for, such as Sent Items.
        /// </summary>
        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) =>
            new Folder(_mailbox, FolderType == OlDefaultFolders.olFolderJunk ? "Junk" : "Inbox");

        internal Mail[] Mails() => Directory.GetFiles(Path, "*.eml").OrderBy(p => p).Select(p => new Mail(this, p)).ToArray();

        internal static void Moved() => Changed?.Invoke();
    }

    internal sealed class Mail : MailItem, PropertyAccessor
    {
        private const string TransportHeaders = "http://schemas.microsoft.com/mapi/proptag/0x007D001F";
        private readonly Folder _folder;
        private readonly string _path, _headers, _body;

        public Mail(Folder folder, string path)
        {
            _folder = folder;
            _path = path;
            string text = File.ReadAllText(path).Replace("\r\n", "\n");
            int end = text.IndexOf("\n\n", StringComparison.Ordinal);
            _headers = (end < 0 ? text : text.Substring(0, end + 1)).Replace("\n", "\r\n");
            _body = end < 0 ? "" : text.Substring(end + 2);
        }

        private string Field(string name)
        {
            Match m = Regex.Match(_headers, "^" + name + @":(.*(?:\r\n[ \t].*)*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Replace("\r\n", "").Trim() : null;
        }

        private bool Html => (Field("Content-Type") ?? "").StartsWith("text/html", StringComparison.OrdinalIgnoreCase);

        public PropertyAccessor PropertyAccessor => this;

        public object GetProperty(string SchemaName)
        {
            // Only the transport-headers tag is answered; Outlook's PropertyAccessor also reads
            // other MAPI properties, which this stub throws on.
            if (SchemaName != TransportHeaders) throw new COMException("The property " + SchemaName + " is unknown.");
            return _headers;
        }

        public string SenderEmailAddress
        {
            get
            {
                string from = Field("From") ?? "";
                Match m = Regex.Match(from, "<([^>]*)>");
                return m.Success ? m.Groups[1].Value : from;
            }
        }

        /// <summary>No Exchange here.</summary>
        public AddressEntry Sender => null;

        public string Subject => Field("Subject");

        public string Body => Html ? Regex.Replace(_body, "<[^>]*>", "") : _body;

        public string HTMLBody => Html ? _body : "";

        public object Parent => _folder;

        public object Move(MAPIFolder DestFldr)
        {
            Folder to = (Folder)DestFldr;
            string target = System.IO.Path.Combine(to.Path, System.IO.Path.GetFileName(_path));
            // File.Move throws if the target folder already holds a file of that name, where
            // Outlook would keep both items.
            File.Move(_path, target);
            Folder.Moved();
            return new Mail(to, target);
        }
    }
}
