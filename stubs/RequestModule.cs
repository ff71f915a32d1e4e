// Stand-in for what the SharePoint host does with a request before the pages: serves {web}/_layouts/... from
// /_layouts/..., and answers FrontPage RPC at {any path}/_vti_bin/_vti_aut/author.dll ("open service" and
// "move document" only). Not SharePoint.
using System;
using System.IO;
using System.Linq;
using System.Web;

namespace Microsoft.SharePoint
{
    public class RequestModule : IHttpModule
    {
        const string AuthorDll = "/_vti_bin/_vti_aut/author.dll";

        public void Init(HttpApplication application)
        {
            application.BeginRequest += (sender, e) =>
            {
                HttpContext context = application.Context;
                string path = context.Request.Path;
                if (path.EndsWith(AuthorDll, StringComparison.OrdinalIgnoreCase))
                {
                    Answer(context, path.Substring(0, path.Length - AuthorDll.Length));
                    return;
                }
                string raw = context.Request.RawUrl;
                int layouts = raw.IndexOf("/_layouts/", StringComparison.OrdinalIgnoreCase);
                if (layouts > 0)
                {
                    context.Items[this] = raw;
                    context.RewritePath(raw.Substring(layouts));
                }
            };
            // back to the web's own URL, so that the form posts back under that web
            application.PostMapRequestHandler += (sender, e) =>
            {
                if (application.Context.Items[this] is string raw) application.Context.RewritePath(raw, false);
            };
        }

        public void Dispose() { }

        static void Answer(HttpContext context, string webPath)
        {
            var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
            SPSite site = new SPSite(null);
            SPWeb web = site.AllWebs.Cast<SPWeb>().FirstOrDefault(w => w.ServerRelativeUrl.TrimEnd('/') == webPath);
            string method = form["method"] ?? "";
            string body;
            if (web == null)
                body = "<p>status=\n<ul>\n<li>status=327684\n<li>msg=There is no web at " + webPath + "\n</ul>";
            else if (method.StartsWith("open service"))
                body = "<p>method=" + method + "\n<ul>\n<li>service_name=/\n</ul>";
            else if (method.StartsWith("move document"))
                body = MoveFolder(web, form["oldUrl"], form["newUrl"]);
            else
                body = "<p>status=\n<ul>\n<li>msg=Unknown method " + method + "\n</ul>";
            context.Response.ContentType = "application/x-vermeer-rpc";
            context.Response.Write("<html><body>\n" + body + "\n</body></html>\n");
            context.ApplicationInstance.CompleteRequest();
        }

        /// <summary>Moves the folder at oldUrl with all that it holds to newUrl; both are relative to web.</summary>
        static string MoveFolder(SPWeb web, string oldUrl, string newUrl)
        {
            SPWeb target = web.Site.WebAt(web.Url + "/" + newUrl);
            string url = (web.Url + "/" + newUrl).Substring(target.Url.Length + 1);
            SPList list = target.Lists.Cast<SPList>().FirstOrDefault(l => url.StartsWith(l.RootFolder.Url + "/"));
            var items = web.X.Descendants("item").Where(i => ((string)i.Attribute("url") + "/").StartsWith(oldUrl + "/")).ToList();
            if (items.Count == 0 || list == null)
                return "<p>status=\n<ul>\n<li>msg=Cannot move " + oldUrl + " to " + newUrl + "\n</ul>";
            foreach (var item in items)
            {
                if (item.Parent != list.X)
                {
                    item.Remove();
                    item.SetAttributeValue("id", list.NextId());
                    list.X.Add(item);
                }
                item.SetAttributeValue("url", url + ((string)item.Attribute("url")).Substring(oldUrl.Length));
            }
            web.Site.Save();
            return "<p>message=successfully renamed URL '" + oldUrl + "' as '" + newUrl + "'";
        }
    }
}
