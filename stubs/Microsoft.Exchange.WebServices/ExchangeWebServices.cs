// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices) working on a local mailbox store: the mailbox of an
// address is the directory $EWS_MAILBOX_ROOT/<address in lower case> (default root /tmp/dorriria/mailstore), its folders
// are directories (Inbox and its subfolders, "Deleted Items", "Sent Items") and its messages are RFC 822 .eml files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Exchange.WebServices.Autodiscover
{
    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);
}

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1 }
    public enum WellKnownFolderName { Inbox }
    public enum BasePropertySet { IdOnly, FirstClassProperties }
    public enum DeleteMode { MoveToDeletedItems }
    public enum BodyType { Text }

    public class WebCredentials
    {
        // the store checks no password
        public WebCredentials(string strUsername, string strPassword) { }
    }

    public class FolderId
    {
        internal readonly string strPath;
        internal FolderId(string strPath) { this.strPath = strPath; }
    }

    public class ItemId
    {
        internal readonly string strPath;
        internal ItemId(string strPath) { this.strPath = strPath; }
    }

    public class PropertyDefinition
    {
        internal readonly Func<EmailMessage, string> fnValue;
        internal PropertyDefinition(Func<EmailMessage, string> fnValue) { this.fnValue = fnValue; }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition Subject = new PropertyDefinition(m => m.Subject);
        public static readonly PropertyDefinition Body = new PropertyDefinition(m => (string)m.Body);
        public static readonly PropertyDefinition DisplayTo = new PropertyDefinition(m => m.DisplayTo);
        public static readonly PropertyDefinition InternetMessageHeaders = new PropertyDefinition(m => m.strHeaders);
    }

    // Every property is always loaded from the .eml file, so the set only names what the caller wants.
    public class PropertySet : List<PropertyDefinition>
    {
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinition[] properties) : base(properties) { }
    }

    public class ItemView
    {
        internal readonly int nPageSize;
        public ItemView(int nPageSize) { this.nPageSize = nPageSize; }
        public PropertySet PropertySet { get; set; }
    }

    public class FolderView
    {
        internal readonly int nPageSize;
        public FolderView(int nPageSize) { this.nPageSize = nPageSize; }
    }

    public abstract class SearchFilter
    {
        internal abstract bool fnMatch(EmailMessage msg);

        // case-insensitive substring of the property, as Exchange matches it
        public class ContainsSubstring : SearchFilter
        {
            readonly PropertyDefinition property;
            readonly string strValue;
            public ContainsSubstring(PropertyDefinition property, string strValue) { this.property = property; this.strValue = strValue; }
            internal override bool fnMatch(EmailMessage msg) => (property.fnValue(msg) ?? "").IndexOf(strValue, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    public class FindItemsResults<T> : List<T>
    {
        internal FindItemsResults(IEnumerable<T> items) : base(items) { }
        /// <summary>
        /// Here TotalCount is only the number of items in this page, whereas the real TotalCount
        /// counts every matching item in the folder. With 120 matches and ItemView(50), the real
        /// class gives 120 and this one gives 50.
        /// </summary>
        public int TotalCount => Count;
    }

    public class MessageBody
    {
        readonly string strText;
        /// <summary>
        /// bodyType is dropped, unlike the real MessageBody, which keeps it in its BodyType
        /// property.
        /// </summary>
        public MessageBody(BodyType bodyType, string strText) { this.strText = strText; }
        public static explicit operator string(MessageBody body) => body.strText;
    }

    public class AttachmentCollection : List<string>
    {
        public void AddFileAttachment(string strFileName) => Add(strFileName);
    }

    public class ExchangeService
    {
        /// <summary>
        /// The requested version is ignored and not kept, whereas the real ExchangeService stores
        /// it as RequestedServerVersion.
        /// </summary>
        public ExchangeService(ExchangeVersion requestedServerVersion) { }

        public bool UseDefaultCredentials { get; set; }
        public WebCredentials Credentials { get; set; }
        // a file:// URI naming the mailbox directory
        public Uri Url { get; set; }

        internal static string fnMailbox(string strAddress) => Path.Combine(Environment.GetEnvironmentVariable("EWS_MAILBOX_ROOT") ?? "/tmp/dorriria/mailstore", strAddress.Trim().ToLowerInvariant());
        internal string fnPath(WellKnownFolderName folderName) => Path.Combine(Url.LocalPath, folderName.ToString());
        internal string fnFolder(string strName) => Directory.CreateDirectory(Path.Combine(Url.LocalPath, strName)).FullName;

        internal static void fnMove(string strFile, string strFolder)
        {
            string strTarget = Path.Combine(strFolder, Path.GetFileName(strFile));
            File.Move(strFile, File.Exists(strTarget) ? Path.Combine(strFolder, Guid.NewGuid().ToString("N") + ".eml") : strTarget);
        }

        // The redirection callback is never asked: the store has no redirections.
        public void AutodiscoverUrl(string strEmailAddress, Autodiscover.AutodiscoverRedirectionUrlValidationCallback redirectionUrlValidationCallback)
        {
            string strMailbox = Path.GetFullPath(fnMailbox(strEmailAddress));
            if (!Directory.Exists(strMailbox))
            {
                // This throws a plain Exception, whereas the real AutodiscoverUrl throws
                // AutodiscoverLocalException when no Autodiscover endpoint can be found.
                throw new Exception("The Autodiscover service couldn't be located.");
            }
            Url = new Uri(strMailbox);
        }

        FindItemsResults<Item> fnFindItems(string strFolder, Func<EmailMessage, bool> fnMatch, ItemView view) =>
            new FindItemsResults<Item>(Directory.GetFiles(strFolder, "*.eml").OrderBy(f => f).Select(f => EmailMessage.fnRead(this, f)).Where(fnMatch).Take(view.nPageSize));

        // the query is matched as a substring of the whole message; "" finds every item
        public FindItemsResults<Item> FindItems(FolderId parentFolderId, string strQueryString, ItemView view) =>
            fnFindItems(parentFolderId.strPath, m => m.strText.IndexOf(strQueryString, StringComparison.OrdinalIgnoreCase) >= 0, view);

        public FindItemsResults<Item> FindItems(WellKnownFolderName parentFolderName, SearchFilter searchFilter, ItemView view) =>
            fnFindItems(fnPath(parentFolderName), searchFilter.fnMatch, view);

        public List<Folder> FindFolders(WellKnownFolderName parentFolderName, FolderView view) =>
            Directory.GetDirectories(fnPath(parentFolderName)).OrderBy(d => d).Take(view.nPageSize).Select(d => Folder.fnOpen(this, d)).ToList();

        public void MoveItems(IEnumerable<ItemId> itemIds, FolderId destinationFolderId)
        {
            foreach (ItemId id in itemIds)
            {
                fnMove(id.strPath, destinationFolderId.strPath);
            }
        }
    }

    public class Folder
    {
        readonly ExchangeService service;
        public Folder(ExchangeService service) { this.service = service; }

        public string DisplayName { get; set; }
        public FolderId Id { get; private set; }
        public int TotalCount => Directory.GetFiles(Id.strPath, "*.eml").Length;

        internal static Folder fnOpen(ExchangeService service, string strPath) => new Folder(service) { DisplayName = Path.GetFileName(strPath), Id = new FolderId(strPath) };

        public static Folder Bind(ExchangeService service, WellKnownFolderName name) => Bind(service, new FolderId(service.fnPath(name)));

        public static Folder Bind(ExchangeService service, FolderId id)
        {
            if (!Directory.Exists(id.strPath))
            {
                // This throws a plain Exception, whereas the real Folder.Bind throws
                // ServiceResponseException for a folder that does not exist.
                throw new Exception("The specified folder could not be found in the store.");
            }
            return fnOpen(service, id.strPath);
        }

        public void Save(WellKnownFolderName parentFolderName)
        {
            Id = new FolderId(Directory.CreateDirectory(Path.Combine(service.fnPath(parentFolderName), DisplayName)).FullName);
        }

        public void Empty(DeleteMode deleteMode, bool bDeleteSubFolders)
        {
            string strDeletedItems = service.fnFolder("Deleted Items");
            foreach (string strFile in Directory.GetFiles(Id.strPath, "*.eml"))
            {
                ExchangeService.fnMove(strFile, strDeletedItems);
            }
            if (bDeleteSubFolders)
            {
                foreach (string strSubFolder in Directory.GetDirectories(Id.strPath))
                {
                    Directory.Move(strSubFolder, Path.Combine(strDeletedItems, Path.GetFileName(strSubFolder)));
                }
            }
        }
    }

    public class Item
    {
        internal ExchangeService service;
        public ItemId Id { get; internal set; }

        public void Delete(DeleteMode deleteMode) => ExchangeService.fnMove(Id.strPath, service.fnFolder("Deleted Items"));
    }

    public class EmailMessage : Item
    {
        internal string strText = "", strHeaders = "";

        public EmailMessage(ExchangeService service) { this.service = service; }

        public List<string> ToRecipients { get; } = new List<string>();
        public List<string> CcRecipients { get; } = new List<string>();
        public List<string> BccRecipients { get; } = new List<string>();
        public AttachmentCollection Attachments { get; } = new AttachmentCollection();
        public string Subject { get; set; }
        public MessageBody Body { get; set; }
        // the display names of the To header's recipients (the address where there is none), joined by "; "
        public string DisplayTo { get; private set; }

        public static EmailMessage Bind(ExchangeService service, ItemId id, PropertySet propertySet) => fnRead(service, id.strPath);

        internal static EmailMessage fnRead(ExchangeService service, string strFile)
        {
            string strText = File.ReadAllText(strFile).Replace("\r\n", "\n");
            int nEnd = strText.IndexOf("\n\n");
            string strHeaders = Regex.Replace(nEnd < 0 ? strText : strText.Substring(0, nEnd), @"\n[ \t]+", " ");
            Func<string, string> fnHeader = n => Regex.Match(strHeaders, "^" + n + @":(.*)$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value.Trim();
            IEnumerable<string> lstTo = Regex.Split(fnHeader("To"), ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)").Select(r => r.Trim()).Where(r => r.Length > 0)
                .Select(r => r.IndexOf('<') > 0 ? r.Substring(0, r.IndexOf('<')).Trim(' ', '"') : r.Trim('<', '>'));
            return new EmailMessage(service)
            {
                Id = new ItemId(strFile),
                strText = strText,
                strHeaders = strHeaders,
                Subject = fnHeader("Subject"),
                DisplayTo = string.Join("; ", lstTo),
                Body = new MessageBody(BodyType.Text, nEnd < 0 ? "" : strText.Substring(nEnd + 2))
            };
        }

        public void Send() => fnSend(false);

        public void SendAndSaveCopy() => fnSend(true);

        // writes the message into the Inbox of every recipient whose mailbox is in the store (and Sent Items when asked)
        void fnSend(bool bSaveCopy)
        {
            StringBuilder sb = new StringBuilder("From: " + Path.GetFileName(service.Url.LocalPath) + "\r\nTo: " + string.Join(", ", ToRecipients) + "\r\n");
            if (CcRecipients.Count > 0)
            {
                sb.Append("Cc: " + string.Join(", ", CcRecipients) + "\r\n");
            }
            sb.Append("Subject: " + Subject + "\r\nDate: " + DateTime.UtcNow.ToString("r") + "\r\nMIME-Version: 1.0\r\n");
            string strBoundary = Guid.NewGuid().ToString("N");
            if (Attachments.Count > 0)
            {
                sb.Append("Content-Type: multipart/mixed; boundary=\"" + strBoundary + "\"\r\n\r\n--" + strBoundary + "\r\n");
            }
            sb.Append("Content-Type: text/plain; charset=utf-8\r\n\r\n" + (string)Body + "\r\n");
            foreach (string strFile in Attachments)
            {
                sb.Append("--" + strBoundary + "\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"" + Path.GetFileName(strFile)
                    + "\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(File.ReadAllBytes(strFile), Base64FormattingOptions.InsertLineBreaks) + "\r\n");
            }
            if (Attachments.Count > 0)
            {
                sb.Append("--" + strBoundary + "--\r\n");
            }
            string strName = strBoundary + ".eml";
            foreach (string strAddress in ToRecipients.Concat(CcRecipients).Concat(BccRecipients))
            {
                string strMailbox = ExchangeService.fnMailbox(strAddress);
                // A recipient with no mailbox directory is skipped without error, whereas Exchange
                // would deliver the message elsewhere or return a non-delivery report.
                if (Directory.Exists(strMailbox))
                {
                    File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(strMailbox, "Inbox")).FullName, strName), sb.ToString());
                }
            }
            if (bSaveCopy)
            {
                File.WriteAllText(Path.Combine(service.fnFolder("Sent Items"), strName), sb.ToString());
            }
        }
    }
}
