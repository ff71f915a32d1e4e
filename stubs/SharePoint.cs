// Stand-in for the SharePoint host's object model: not SharePoint, only the members that src/ calls.
// The site collection lives in one XML site file (appSettings SiteFile, relative to the web root);
// web URLs there are server-relative and appSettings SiteUrl gives the absolute base. Every change is saved.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPBaseType { GenericList, DocumentLibrary }
    [Flags] public enum SPBasePermissions { AddListItems = 2, EditListItems = 4, DeleteListItems = 8, ManageLists = 16 }
    public enum SPFieldType { Text, User, DateTime }

    public class SPSite : IDisposable
    {
        static readonly object sync = new object();
        static XDocument document;
        static DateTime stamp;
        static string FilePath => Path.Combine(HttpRuntime.AppDomainAppPath, ConfigurationManager.AppSettings["SiteFile"]);
        readonly string openedUrl;
        internal readonly XElement X;

        public SPSite(string url)
        {
            openedUrl = url;
            lock (sync)
            {   // the file is read again whenever someone else wrote it
                if (document == null || File.GetLastWriteTimeUtc(FilePath) != stamp)
                {
                    document = XDocument.Load(FilePath);
                    stamp = File.GetLastWriteTimeUtc(FilePath);
                }
                X = document.Root;
            }
        }
        public string Url => ConfigurationManager.AppSettings["SiteUrl"];
        public SPWebCollection AllWebs => new SPWebCollection(this);
        public SPWeb OpenWeb() => WebAt(openedUrl);
        public SPWeb OpenWeb(Guid id) => AllWebs[id];
        /// <summary>The webs that url lies in, the root web and those below it down to url's own.</summary>
        internal IEnumerable<SPWeb> WebsAt(string url) => AllWebs.Cast<SPWeb>()
            .Where(w => (url + "/").StartsWith(w.Url + "/", StringComparison.OrdinalIgnoreCase));
        internal SPWeb WebAt(string url) => WebsAt(url).OrderBy(w => w.Url.Length).Last();
        internal void Save()
        {
            lock (sync)
            {
                document.Save(FilePath);
                stamp = File.GetLastWriteTimeUtc(FilePath);
            }
        }
        /// <summary>
        /// Does nothing in this stub, unlike SharePoint, where disposing an SPSite releases the
        /// resources that the object holds.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWebCollection : IEnumerable
    {
        readonly SPSite site;
        internal SPWebCollection(SPSite site) { this.site = site; }
        public SPWeb this[Guid id] => this.Cast<SPWeb>().First(w => w.ID == id);
        public IEnumerator GetEnumerator() => site.X.Elements("web").Select(x => new SPWeb(site, x)).GetEnumerator();
    }

    public class SPWeb : IDisposable
    {
        internal readonly SPSite Site;
        internal readonly XElement X;
        internal SPWeb(SPSite site, XElement x) { Site = site; X = x; }
        public Guid ID => (Guid)X.Attribute("id");
        public string ServerRelativeUrl => (string)X.Attribute("url");
        public string Url => Site.Url + ServerRelativeUrl.TrimEnd('/');
        /// <summary>
        /// Stored and never read in this stub, so updates go through whatever it holds, unlike
        /// SharePoint, which refuses updates on a GET request while it is false.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }
        public SPListCollection Lists => new SPListCollection(this);
        /// <summary>The content types of this web and of the webs above it.</summary>
        public SPContentTypeCollection AvailableContentTypes => new SPContentTypeCollection(Site.WebsAt(Url).Select(w => w.X).ToArray());
        public SPUserCollection AllUsers => new SPUserCollection(Site.X);
        /// <summary>
        /// Finds only users already in the site file and throws otherwise, unlike SharePoint, which
        /// adds a valid login to the site when it is not there yet.
        /// </summary>
        public SPUser EnsureUser(string login) => AllUsers.Users
            .FirstOrDefault(u => string.Equals(u.LoginName, login, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("The user does not exist or is not unique: " + login);
        public void Dispose() { }
    }

    public class SPUser
    {
        internal SPUser(XElement x) { ID = (int)x.Attribute("id"); LoginName = (string)x.Attribute("login"); }
        public int ID { get; }
        public string LoginName { get; }
    }

    public class SPUserCollection
    {
        readonly XElement site;
        internal SPUserCollection(XElement site) { this.site = site; }
        internal IEnumerable<SPUser> Users => site.Elements("user").Select(x => new SPUser(x));
        public SPUser GetByID(int id) => Users.FirstOrDefault(u => u.ID == id)
            ?? throw new ArgumentException("User cannot be found: " + id);
    }

    public class SPFieldUserValue
    {
        readonly int id;
        readonly string login;
        public SPFieldUserValue(SPWeb web, int id, string login) { this.id = id; this.login = login; }
        public override string ToString() => id + ";#" + login;
    }

    public class SPFieldUserValueCollection : List<SPFieldUserValue>
    {
        public override string ToString() => string.Join(";#", this);
    }

    public class SPContentType
    {
        internal SPContentType(string name) { Name = name; }
        public string Name { get; }
    }

    public class SPContentTypeCollection : IEnumerable
    {
        readonly XElement[] parents;
        internal SPContentTypeCollection(params XElement[] parents) { this.parents = parents; }
        public SPContentType this[string name] => this.Cast<SPContentType>().FirstOrDefault(t => t.Name == name);
        public SPContentType Add(SPContentType type)
        {
            parents[0].Add(new XElement("ct", new XAttribute("name", type.Name)));
            return type;
        }
        public IEnumerator GetEnumerator() => parents.SelectMany(p => p.Elements("ct")).Select(x => new SPContentType((string)x.Attribute("name"))).GetEnumerator();
    }

    public class SPField
    {
        internal SPField(XElement x)
        {
            InternalName = (string)x.Attribute("name");
            Title = (string)x.Attribute("title");
            Type = (SPFieldType)Enum.Parse(typeof(SPFieldType), (string)x.Attribute("type"));
        }
        public string InternalName { get; }
        public string Title { get; }
        public SPFieldType Type { get; }
    }

    public class SPFieldCollection : IEnumerable
    {
        readonly XElement list;
        internal SPFieldCollection(XElement list) { this.list = list; }
        public bool ContainsField(string name) => this.Cast<SPField>().Any(f => f.InternalName == name);
        public SPField GetFieldByInternalName(string name) => this.Cast<SPField>().FirstOrDefault(f => f.InternalName == name)
            ?? throw new ArgumentException("Field not found: " + name);
        public SPField GetField(string name) => this.Cast<SPField>().FirstOrDefault(f => f.Title == name) ?? GetFieldByInternalName(name);
        public IEnumerator GetEnumerator() => list.Elements("field").Select(x => new SPField(x)).GetEnumerator();
    }

    public class SPListCollection : IEnumerable
    {
        readonly SPWeb web;
        internal SPListCollection(SPWeb web) { this.web = web; }
        public SPList this[Guid id] => this.Cast<SPList>().FirstOrDefault(l => l.ID == id)
            ?? throw new ArgumentException("List does not exist: " + id);
        public SPList this[string title] => this.Cast<SPList>().FirstOrDefault(l => l.Title == title)
            ?? throw new ArgumentException("List does not exist: " + title);
        public IEnumerator GetEnumerator() => web.X.Elements("list").Select(x => new SPList(web, x)).GetEnumerator();
    }

    public class SPList
    {
        public readonly SPWeb ParentWeb;
        internal readonly XElement X;
        internal SPList(SPWeb web, XElement x) { ParentWeb = web; X = x; }
        public Guid ID => (Guid)X.Attribute("id");
        public string Title => (string)X.Attribute("title");
        public SPBaseType BaseType => (SPBaseType)Enum.Parse(typeof(SPBaseType), (string)X.Attribute("type"));
        public bool Hidden => (bool?)X.Attribute("hidden") ?? false;
        public bool ForceCheckout => (bool?)X.Attribute("forcecheckout") ?? false;
        public bool ContentTypesEnabled
        {
            get => (bool?)X.Attribute("ctenabled") ?? false;
            set => X.SetAttributeValue("ctenabled", value);
        }
        public string DefaultViewUrl => (string)X.Attribute("view");
        public SPFolder RootFolder => new SPFolder(this, (string)X.Attribute("root"));
        public SPContentTypeCollection ContentTypes => new SPContentTypeCollection(X);
        public SPFieldCollection Fields => new SPFieldCollection(X);
        public SPListItemCollection Items => new SPListItemCollection(this);
        public SPListItem GetItemByUniqueId(Guid id) => Items[id];
        /// <summary>
        /// Answers from the list's fixed perms attribute, the same for every user, unlike
        /// SharePoint, which checks the current user's rights on the list.
        /// </summary>
        public bool DoesUserHavePermissions(SPBasePermissions permissions) =>
            (permissions & (SPBasePermissions)Enum.Parse(typeof(SPBasePermissions), (string)X.Attribute("perms"))) == permissions;
        public void Update() => ParentWeb.Site.Save();
        internal int NextId() => X.Elements("item").Select(i => (int)i.Attribute("id")).DefaultIfEmpty().Max() + 1;
    }

    public class SPListItemCollection : IEnumerable
    {
        readonly SPList list;
        internal SPListItemCollection(SPList list) { this.list = list; }
        public SPListItem this[Guid id] => this.Cast<SPListItem>().FirstOrDefault(i => i.UniqueId == id)
            ?? throw new ArgumentException("Item does not exist: " + id);
        public IEnumerator GetEnumerator() => list.X.Elements("item").Select(x => new SPListItem(list, x)).GetEnumerator();
    }

    public class SPListItem
    {
        internal readonly SPList List;
        internal readonly XElement X;
        readonly Dictionary<string, object> changes = new Dictionary<string, object>();
        internal SPListItem(SPList list, XElement x) { List = list; X = x; }
        internal Guid UniqueId => (Guid)X.Attribute("uid");
        internal string Url => (string)X.Attribute("url");
        public int ID => (int)X.Attribute("id");
        public SPFieldCollection Fields => List.Fields;
        public SPContentType ContentType => X.Attribute("ct") == null ? null : new SPContentType((string)X.Attribute("ct"));
        public SPFile File => X.Attribute("data") == null ? null : new SPFile(this);
        public SPFolder Folder => X.Attribute("data") == null && Url != null ? new SPFolder(List, Url) : null;
        /// <summary>
        /// Gives back the stored text, or a value set but not yet saved, so a date field reads as a
        /// string here, unlike SharePoint, which gives a DateTime.
        /// </summary>
        public object this[string field]
        {
            get => changes.TryGetValue(field, out object value) ? value
                : X.Elements("v").FirstOrDefault(v => (string)v.Attribute("n") == field)?.Value;
            set => changes[field] = value;
        }
        public void Update()
        {
            if (List.ForceCheckout && File != null && File.CheckOutStatus == SPFile.SPCheckOutStatus.None)
                throw new InvalidOperationException("The file " + Url + " is not checked out. You must first check out this document before making changes.");
            foreach (KeyValuePair<string, object> change in changes)
            {
                if (change.Key == "ContentType") { X.SetAttributeValue("ct", change.Value); continue; }
                X.Elements("v").Where(v => (string)v.Attribute("n") == change.Key).Remove();
                string text = change.Value is SPUser user ? user.ID + ";#" + user.LoginName
                    : change.Value is DateTime date ? date.ToString("s") : change.Value?.ToString();
                if (text != null) X.Add(new XElement("v", new XAttribute("n", change.Key), text));
            }
            changes.Clear();
            List.ParentWeb.Site.Save();
        }
        public void Delete()
        {
            X.Remove();
            List.ParentWeb.Site.Save();
        }
    }

    public class SPFolder
    {
        internal readonly SPList List;
        internal SPFolder(SPList list, string url) { List = list; Url = url; }
        public string Url { get; }
        public string Name => Url.Substring(Url.LastIndexOf('/') + 1);
        public SPFileCollection Files => new SPFileCollection(this);
    }

    public class SPFileCollection
    {
        readonly SPFolder folder;
        internal SPFileCollection(SPFolder folder) { this.folder = folder; }
        public SPFile Add(string name, byte[] content, bool overwrite)
        {
            string url = folder.Url + "/" + name;
            XElement existing = folder.List.X.Elements("item").FirstOrDefault(i => (string)i.Attribute("url") == url);
            if (existing != null && !overwrite) throw new InvalidOperationException("A file named " + url + " already exists.");
            existing?.Remove();
            XElement x = new XElement("item", new XAttribute("uid", Guid.NewGuid()), new XAttribute("id", folder.List.NextId()),
                new XAttribute("url", url), new XAttribute("data", Convert.ToBase64String(content)));
            folder.List.X.Add(x);
            folder.List.ParentWeb.Site.Save();
            return new SPFile(new SPListItem(folder.List, x));
        }
    }

    public class SPFile
    {
        public enum SPCheckOutStatus { None, LongTerm }
        internal SPFile(SPListItem item) { Item = item; }
        public SPListItem Item { get; }
        public string Name => Item.Url.Substring(Item.Url.LastIndexOf('/') + 1);
        public byte[] OpenBinary() => Convert.FromBase64String((string)Item.X.Attribute("data"));
        public SPCheckOutStatus CheckOutStatus => Item.X.Attribute("checkout") == null ? SPCheckOutStatus.None : SPCheckOutStatus.LongTerm;
        public void CheckOut()
        {
            Item.X.SetAttributeValue("checkout", SPCheckOutStatus.LongTerm);
            Item.List.ParentWeb.Site.Save();
        }
        public void CheckIn(string comment)
        {
            Item.X.SetAttributeValue("checkout", null);
            Item.X.SetAttributeValue("checkin", comment);
            Item.List.ParentWeb.Site.Save();
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();
        /// <summary>
        /// Runs the code at once under the caller's own identity, unlike SharePoint, which runs it
        /// with the rights of the system account.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated code) => code();
    }

    public class SPContext
    {
        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }

        /// <summary>The web whose URL the request's path starts with, before /_layouts/.</summary>
        public static SPContext Current
        {
            get
            {
                string path = HttpContext.Current.Request.RawUrl.Split('?')[0];
                int layouts = path.IndexOf("/_layouts/", StringComparison.OrdinalIgnoreCase);
                SPSite site = new SPSite(null);
                return new SPContext { Site = site, Web = site.WebAt(site.Url + (layouts < 0 ? path : path.Substring(0, layouts))) };
            }
        }
        /// <summary>
        /// Ignores the HttpContext, item id and list id and carries only the web and its site,
        /// unlike SharePoint, whose context also carries that list and item.
        /// </summary>
        public static SPContext GetContext(HttpContext context, int itemId, Guid listId, SPWeb web) =>
            new SPContext { Site = web.Site, Web = web };
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>Stands in for the form digest check: every post passes.</summary>
        public static void ValidateFormDigest() { }

        /// <summary>Shows the message, {0} and {1} making a link with linkText to linkUrl, and ends the request.</summary>
        public static void TransferToErrorPage(string message, string linkText, string linkUrl)
        {
            HttpResponse response = HttpContext.Current.Response;
            response.Clear();
            response.Write("<html><body><h1>Error</h1><p>" + string.Format(HttpUtility.HtmlEncode(message),
                "<a href=\"" + HttpUtility.HtmlAttributeEncode(linkUrl) + "\">" + HttpUtility.HtmlEncode(linkText), "</a>") + "</p></body></html>");
            response.End();
        }
    }
}
