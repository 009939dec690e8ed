// Stand-in for classic Outlook, which is not rebuilt here: mail and contact items and their parts, each kept
// in the mailbox file under Outlook's own member names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Outlook {
    public abstract class Item {
        internal readonly Application App;
        internal readonly Dictionary<string, object> Data;
        internal Item(Application app, Dictionary<string, object> data, Folder parent) { App = app; Data = data; Parent = parent; }

        internal static Item Wrap(Application app, Dictionary<string, object> data, Folder parent) {
            return Convert.ToInt32(data["Class"]) == 40 ? (Item)new ContactItem(app, data, parent) : new MailItem(app, data, parent);
        }

        public int Class { get { return Convert.ToInt32(Data["Class"]); } }
        public string EntryID { get { return Application.Text(Data, "EntryID"); } }
        public Folder Parent { get; protected set; }
        public DateTime LastModificationTime { get { return Date("LastModificationTime"); } }

        /// <summary>Dates are kept as ISO 8601 strings and read as local time; Outlook gives 4501-01-01 for none.</summary>
        internal DateTime Date(string key) {
            string text = Application.Text(Data, key);
            return text.Length == 0 ? new DateTime(4501, 1, 1) : DateTimeOffset.Parse(text, CultureInfo.InvariantCulture).LocalDateTime;
        }
    }

    public class ContactItem : Item {
        internal ContactItem(Application app, Dictionary<string, object> data, Folder parent) : base(app, data, parent) { }

        public string FullName { get { return Application.Text(Data, "FullName"); } }
        public string Email1Address { get { return Application.Text(Data, "Email1Address"); } }
        public string Email2Address { get { return Application.Text(Data, "Email2Address"); } }
        public string Email3Address { get { return Application.Text(Data, "Email3Address"); } }
    }

    public class MailItem : Item {
        internal MailItem(Application app, Dictionary<string, object> data, Folder parent) : base(app, data, parent) { }

        public string ConversationID { get { return Application.Text(Data, "ConversationID"); } }
        public bool Sent { get { object sent; return Data.TryGetValue("Sent", out sent) && Convert.ToBoolean(sent); } }
        public DateTime SentOn { get { return Date("SentOn"); } }
        public DateTime ReceivedTime { get { return Date("ReceivedTime"); } }
        public string SenderEmailType { get { return Application.Text(Data, "SenderEmailType"); } }
        public string SenderEmailAddress { get { return Application.Text(Data, "SenderEmailAddress"); } }
        public string SenderName { get { return Application.Text(Data, "SenderName"); } }
        public AddressEntry Sender { get { return Data.ContainsKey("Sender") ? new AddressEntry(Application.Map(Data, "Sender")) : null; } }
        public Account SendUsingAccount { get; set; }
        public Folder SaveSentMessageFolder { get; set; }

        /// <summary>
        /// Setting BodyFormat here changes neither body; in Outlook it converts the item's body to
        /// the new format.
        /// </summary>
        public int BodyFormat { get; set; }

        public string Subject { get { return Application.Text(Data, "Subject"); } set { Data["Subject"] = value; } }
        public string Body { get { return Application.Text(Data, "Body"); } }

        /// <summary>Setting the HTML body sets the plain body to its text, as Outlook does.</summary>
        public string HTMLBody {
            get { return Application.Text(Data, "HTMLBody"); }
            set {
                Data["HTMLBody"] = value;
                Data["Body"] = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(value ?? "", "<[^>]*>", " "), "\\s+", " ")).Trim();
            }
        }

        public string To { get { return Application.Text(Data, "To"); } set { SetRecipients(1, "To", value); } }
        public string CC { get { return Application.Text(Data, "CC"); } set { SetRecipients(2, "CC", value); } }

        public Collection<Recipient> Recipients {
            get { return new Collection<Recipient>(Application.List(Data, "Recipients").Select(r => new Recipient((Dictionary<string, object>)r))); }
        }

        public Collection<Attachment> Attachments {
            get { return new Collection<Attachment>(Application.List(Data, "Attachments").Select(a => new Attachment((Dictionary<string, object>)a))); }
        }

        public UserProperties UserProperties { get { return new UserProperties(Application.Map(Data, "UserProperties")); } }

        void SetRecipients(int type, string key, string addresses) {
            Data[key] = addresses ?? "";
            var recipients = Application.List(Data, "Recipients");
            recipients.RemoveAll(r => Convert.ToInt32(((Dictionary<string, object>)r)["Type"]) == type);
            foreach (string address in (addresses ?? "").Split(';', ',').Select(a => a.Trim()).Where(a => a.Length > 0))
                recipients.Add(new Dictionary<string, object> { { "Type", type }, { "Address", address }, { "Name", address } });
        }

        /// <summary>Stands in for Outlook's window: names the item on standard error and, on an unsaved item, puts in the signature of its account.</summary>
        public void Display(bool modal) {
            Console.Error.WriteLine("Outlook stand-in shows: " + Subject + (EntryID.Length > 0 ? " (" + EntryID + ")" : " (unsaved)"));
            string signature = SendUsingAccount == null ? "" : SendUsingAccount.Signature;
            if (EntryID.Length > 0 || signature.Length == 0) return;
            Match body = Regex.Match(HTMLBody, "<body\\b[^>]*>", RegexOptions.IgnoreCase);
            HTMLBody = body.Success ? HTMLBody.Insert(body.Index + body.Length, "<br>" + signature) : "<html><body><br>" + signature + HTMLBody + "</body></html>";
        }

        /// <summary>Gives a new item its ids and puts it in the Drafts folder of its account's store, then writes the mailbox.</summary>
        public void Save() {
            if (EntryID.Length == 0) Data["EntryID"] = Application.NewId("00000000");
            if (ConversationID.Length == 0) Data["ConversationID"] = Application.NewId("");
            if (Parent == null) {
                Parent = (SendUsingAccount ?? App.Session.Accounts.Item(1)).DeliveryStore.GetDefaultFolder(16);
                Application.List(Parent.Data, "Items").Add(Data);
            }
            Data["LastModificationTime"] = DateTime.Now.ToString("o");
            App.Write();
        }

        /// <summary>An unsaved reply to the sender and the other recipients, less the addresses of the accounts on this store.</summary>
        public MailItem ReplyAll() {
            var own = new HashSet<string>(App.Session.Accounts.List.Where(a => Application.Same(a.DeliveryStore.StoreID, Parent.StoreID)).Select(a => a.SmtpAddress), StringComparer.OrdinalIgnoreCase);
            var others = Recipients.List.Where(r => !own.Contains(r.Address)).ToList();
            var to = new[] { SenderEmailAddress }.Concat(others.Where(r => r.Type == 1).Select(r => r.Address)).Where(a => !own.Contains(a)).Distinct(StringComparer.OrdinalIgnoreCase);
            Match body = Regex.Match(HTMLBody, "<body\\b[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string quoted = HTMLBody.Length == 0 ? WebUtility.HtmlEncode(Body) : body.Success ? body.Groups[1].Value : HTMLBody;
            var reply = App.CreateItem(0);
            reply.Data["ConversationID"] = ConversationID;
            reply.Subject = "RE: " + Subject;
            reply.To = string.Join("; ", to);
            reply.CC = string.Join("; ", others.Where(r => r.Type == 2).Select(r => r.Address));
            reply.HTMLBody = "<html><body><hr><p><b>From:</b> " + WebUtility.HtmlEncode(SenderName + " <" + SenderEmailAddress + ">") + "<br><b>Sent:</b> " + SentOn.ToString("f", CultureInfo.InvariantCulture)
                + "<br><b>Subject:</b> " + WebUtility.HtmlEncode(Subject) + "</p><blockquote>" + quoted + "</blockquote></body></html>";
            return reply;
        }
    }

    public class Recipient {
        readonly Dictionary<string, object> data;
        internal Recipient(Dictionary<string, object> data) { this.data = data; }

        public int Type { get { return Convert.ToInt32(data["Type"]); } }
        public string Address { get { return Application.Text(data, "Address"); } }
        public string Name { get { return Application.Text(data, "Name"); } }
        public PropertyAccessor PropertyAccessor { get { return new PropertyAccessor(Application.Map(data, "PropertyAccessor")); } }
    }

    public class AddressEntry {
        readonly Dictionary<string, object> data;
        internal AddressEntry(Dictionary<string, object> data) { this.data = data; }

        public PropertyAccessor PropertyAccessor { get { return new PropertyAccessor(Application.Map(data, "PropertyAccessor")); } }
    }

    public class PropertyAccessor {
        readonly Dictionary<string, object> values;
        internal PropertyAccessor(Dictionary<string, object> values) { this.values = values; }

        public object GetProperty(string schemaName) {
            object value;
            if (!values.TryGetValue(schemaName, out value)) throw new COMException("The property \"" + schemaName + "\" is unknown or cannot be found.");
            return value;
        }
    }

    public class Attachment {
        readonly Dictionary<string, object> data;
        internal Attachment(Dictionary<string, object> data) { this.data = data; }

        public string FileName { get { return Application.Text(data, "FileName"); } }

        /// <summary>The text that Outlook's search index holds for the attachment.</summary>
        internal string Text { get { return Application.Text(data, "Text"); } }
    }

    public class UserProperties {
        readonly Dictionary<string, object> values;
        internal UserProperties(Dictionary<string, object> values) { this.values = values; }

        public UserProperty Find(string name, bool custom) { return values.ContainsKey(name) ? new UserProperty(values, name) : null; }

        /// <summary>
        /// The type and addToFolderFields arguments are ignored and a new property always starts as
        /// an empty string; Outlook creates the property with the given type.
        /// </summary>
        public UserProperty Add(string name, int type, bool addToFolderFields) {
            if (!values.ContainsKey(name)) values[name] = "";
            return new UserProperty(values, name);
        }
    }

    public class UserProperty {
        readonly Dictionary<string, object> values;
        readonly string name;
        internal UserProperty(Dictionary<string, object> values, string name) { this.values = values; this.name = name; }

        public object Value { get { return values[name]; } set { values[name] = value; } }
    }
}
