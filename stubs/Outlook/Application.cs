// Stand-in for classic Outlook, which is not rebuilt here: the automation objects that IxreTro calls,
// over a mailbox file in JSON named by OUTLOOK_MAILBOX. Collections are 1-based as in Outlook.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Outlook {
    public class Application {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly string path = Environment.GetEnvironmentVariable("OUTLOOK_MAILBOX");
        internal readonly Dictionary<string, object> Data;

        public Application() {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new COMException("Outlook stand-in: OUTLOOK_MAILBOX names no mailbox file.");
            Data = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            Session = new NameSpace(this);
        }

        public NameSpace Session { get; private set; }

        public MailItem CreateItem(int type) {
            if (type != 0) throw new COMException("Outlook stand-in: only mail items (0) can be created.");
            return new MailItem(this, new Dictionary<string, object> { { "Class", 43 }, { "Sent", false } }, null);
        }

        internal void Write() { File.WriteAllText(path, Json.Serialize(Data)); }

        internal static List<object> List(Dictionary<string, object> data, string key) {
            object value;
            var list = data.TryGetValue(key, out value) ? value as List<object> : null;
            if (list == null) data[key] = list = value == null ? new List<object>() : ((IEnumerable)value).Cast<object>().ToList();
            return list;
        }

        internal static Dictionary<string, object> Map(Dictionary<string, object> data, string key) {
            object value;
            var map = data.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
            if (map == null) data[key] = map = new Dictionary<string, object>();
            return map;
        }

        internal static string Text(Dictionary<string, object> data, string key) {
            object value;
            return data.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        internal static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        internal static string NewId(string prefix) { return prefix + Guid.NewGuid().ToString("N").ToUpperInvariant(); }
    }

    public class NameSpace {
        readonly Application app;
        internal NameSpace(Application app) { this.app = app; }

        public Collection<Account> Accounts {
            get { return new Collection<Account>(Application.List(app.Data, "Accounts").Select(a => new Account(this, (Dictionary<string, object>)a))); }
        }

        internal IEnumerable<Store> Stores {
            get { return Application.List(app.Data, "Stores").Select(s => new Store(app, (Dictionary<string, object>)s)); }
        }

        internal Store Store(string storeId) {
            var store = Stores.FirstOrDefault(s => Application.Same(s.StoreID, storeId));
            if (store == null) throw new COMException("The store " + storeId + " is not in this profile.");
            return store;
        }

        /// <summary>
        /// A null storeId finds no store here and throws, while Outlook's StoreID argument may be
        /// left out.
        /// </summary>
        public object GetItemFromID(string entryId, string storeId) {
            foreach (Folder folder in Store(storeId).AllFolders()) {
                foreach (object item in folder.Items.List) if (Application.Same(((Item)item).EntryID, entryId)) return item;
            }
            throw new COMException("The operation failed. An object could not be found.");
        }
    }

    public class Account {
        readonly NameSpace session;
        readonly Dictionary<string, object> data;
        internal Account(NameSpace session, Dictionary<string, object> data) { this.session = session; this.data = data; }

        public string DisplayName { get { return Application.Text(data, "DisplayName"); } }
        public string SmtpAddress { get { return Application.Text(data, "SmtpAddress"); } }
        public int AccountType { get { return Convert.ToInt32(data["AccountType"]); } }
        public Store DeliveryStore { get { return session.Store(Application.Text(data, "DeliveryStore")); } }
        internal string Signature { get { return Application.Text(data, "Signature"); } }
    }

    public class Store {
        readonly Application app;
        readonly Dictionary<string, object> data;
        internal Store(Application app, Dictionary<string, object> data) { this.app = app; this.data = data; }

        public string StoreID { get { return Application.Text(data, "StoreID"); } }
        public bool IsInstantSearchEnabled { get { object on; return data.TryGetValue("IsInstantSearchEnabled", out on) && Convert.ToBoolean(on); } }

        public Folder GetDefaultFolder(int kind) {
            object folder;
            if (!Application.Map(data, "DefaultFolders").TryGetValue(kind.ToString(CultureInfo.InvariantCulture), out folder)) throw new COMException("The store has no default folder " + kind + ".");
            return new Folder(app, this, (Dictionary<string, object>)folder);
        }

        internal IEnumerable<Folder> AllFolders() {
            var queue = new Queue<Folder>(Application.Map(data, "DefaultFolders").Values.Select(f => new Folder(app, this, (Dictionary<string, object>)f)));
            while (queue.Count > 0) {
                Folder folder = queue.Dequeue();
                yield return folder;
                foreach (Folder child in folder.Folders.List) queue.Enqueue(child);
            }
        }
    }

    public class Folder {
        readonly Application app;
        readonly Store store;
        internal readonly Dictionary<string, object> Data;
        internal Folder(Application app, Store store, Dictionary<string, object> data) { this.app = app; this.store = store; Data = data; }

        public string EntryID { get { return Application.Text(Data, "EntryID"); } }
        public string Name { get { return Application.Text(Data, "Name"); } }
        public string StoreID { get { return store.StoreID; } }

        public Items Items {
            get { return new Items(Application.List(Data, "Items").Select(i => Item.Wrap(app, (Dictionary<string, object>)i, this))); }
        }

        public Collection<Folder> Folders {
            get { return new Collection<Folder>(Application.List(Data, "Folders").Select(f => new Folder(app, store, (Dictionary<string, object>)f))); }
        }

        /// <summary>
        /// Understands the attachment-content filter, ci_phrasematch phrases on PR_SEARCH_ATTACHMENTS joined by OR,
        /// and gives a row for each mail item with an attachment whose name or indexed text holds a phrase as a word.
        /// </summary>
        public Table GetTable(string filter, int tableContents) {
            // The tableContents argument is ignored, so only the folder's normal items are ever
            // listed; Outlook uses it to choose between normal and hidden items.
            const string condition = "\"http://schemas.microsoft.com/mapi/proptag/0x0EA5001E\" ci_phrasematch '(?<phrase>(?:[^']|'')*)'";
            Match match = Regex.Match(filter ?? "", "\\A@SQL=\\(" + condition + "(?: OR " + condition + ")*\\)\\z");
            if (!match.Success) throw new COMException("Outlook stand-in: the table filter is not understood.");
            var phrases = match.Groups["phrase"].Captures.Cast<Capture>().Select(c => c.Value.Replace("''", "'")).ToList();
            var rows = Items.List.OfType<MailItem>().Where(m => m.Attachments.List.Any(a => phrases.Any(p =>
                Regex.IsMatch(a.FileName + "\n" + a.Text, "(?<![\\p{L}\\p{N}])" + Regex.Escape(p) + "(?![\\p{L}\\p{N}])", RegexOptions.IgnoreCase))));
            return new Table(rows);
        }
    }

    public class Collection<T> {
        internal readonly List<T> List;
        internal Collection(IEnumerable<T> values) { List = values.ToList(); }

        public int Count { get { return List.Count; } }

        public T Item(int index) {
            if (index < 1 || index > List.Count) throw new COMException("Array index out of bounds.");
            return List[index - 1];
        }
    }

    public class Items : Collection<object> {
        internal Items(IEnumerable<object> values) : base(values) { }

        public void Sort(string property, bool descending) {
            var sorted = Order(List, property, descending);
            List.Clear();
            List.AddRange(sorted);
        }

        /// <summary>Understands the two filters IxreTro builds; any other throws, as an invalid condition does in Outlook.</summary>
        public Items Restrict(string filter) {
            Match modified = Regex.Match(filter, "\\A\\[LastModificationTime\\] >= '(.+)'\\z");
            if (modified.Success) {
                DateTime limit = DateTime.Parse(modified.Groups[1].Value, CultureInfo.CurrentCulture);
                return new Items(List.Where(i => ((Item)i).LastModificationTime >= limit));
            }
            Match user = Regex.Match(filter, "\\A@SQL=\"http://schemas.microsoft.com/mapi/string/\\{00020329-0000-0000-C000-000000000046\\}/(\\w+)\" = '((?:[^']|'')*)'\\z");
            if (!user.Success) throw new COMException("Cannot parse condition. Error at \"" + filter + "\".");
            string name = user.Groups[1].Value, value = user.Groups[2].Value.Replace("''", "'");
            return new Items(List.OfType<MailItem>().Where(m => Application.Text(Application.Map(m.Data, "UserProperties"), name) == value));
        }

        internal static IEnumerable<T> Order<T>(IEnumerable<T> values, string property, bool descending) {
            property = property.Trim('[', ']');
            Func<T, object> key = value => {
                var info = value.GetType().GetProperty(property);
                if (info == null) throw new COMException("The property \"" + property + "\" is unknown.");
                return info.GetValue(value);
            };
            return (descending ? values.OrderByDescending(key) : values.OrderBy(key)).ToList();
        }
    }

    public class Table {
        List<MailItem> rows;
        int position;
        internal Table(IEnumerable<MailItem> rows) { this.rows = rows.ToList(); }

        public bool EndOfTable { get { return position >= rows.Count; } }
        public void Sort(string property, bool descending) { rows = Items.Order(rows, property, descending).ToList(); }
        /// <summary>
        /// GetArray here returns nothing and only moves past up to maxRows rows; Outlook's also
        /// returns those rows' column values as an array.
        /// </summary>
        public void GetArray(int maxRows) { position = Math.Min(rows.Count, position + maxRows); }

        public Row GetNextRow() {
            if (EndOfTable) return null;
            return new Row(rows[position++].EntryID);
        }
    }

    public class Row {
        readonly string entryId;
        internal Row(string entryId) { this.entryId = entryId; }

        public object this[string column] {
            get {
                if (column != "EntryID") throw new COMException("Outlook stand-in: the table has only the EntryID column.");
                return entryId;
            }
        }
    }
}
