using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using System.Collections.Specialized;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Net;
using System.Text;
using System.Globalization;

namespace BulkListActions
{
    /// <summary>
    /// This class contains many shared and utility methods their purpose 
    /// is mainly to reduce repetition
    /// </summary>
    public class Helper
    {
        /// <summary>
        /// Finds the ListViewWebPart instance that contains
        /// the provided control
        /// </summary>
        /// <param name="parent">Arbitrary ASP.NET web control</param>
        /// <returns>ListViewWebPart instance or null</returns>
        public static ListViewWebPart FindListView(Control parent)
        {   // walk the tree until WebPart is reached or until the root
            // Checks the control itself first, then each ancestor in turn. Returns null once the
            // root is passed without a match.
            ListViewWebPart lvwp = parent as ListViewWebPart;
            if (lvwp != null) return lvwp;
            if (parent.Parent == null) return null;
            return FindListView(parent.Parent);
        }
        /// <summary>
        /// Registers the JS script ListItemSelection.js externally
        /// which handles the differences between all browsers mainly IE and FF
        /// </summary>
        /// <param name="page">Current page instance from any WebPart or control</param>
        /// <param name="clientID">The unique SPCheckBox client ID for the current list</param>
        /// <param name="lvwp">The ListViewWebPart that contains the parent list</param>
        public static void RegisterScript(Page page, String clientID, ListViewWebPart lvwp)
        {

            // Register the ListItemSelection Library
            if ( !page.ClientScript.IsClientScriptIncludeRegistered("ListItemSelection") )
            {
                // The include is keyed by name, so several list views on one page load the library
                // only once.
                page.ClientScript.RegisterClientScriptInclude("ListItemSelection", "/_layouts/ListItemSelection.js");
            }

            // Initialize the library
            string script = string.Format(CultureInfo.InvariantCulture,
             "$(function(){{ListItemSelection_Init('{0}', 'WebPart{1}');}});",
             clientID, lvwp.Qualifier);
            // The startup script is keyed by clientID, so each list gets its own init call. A
            // second registration with the same ID is ignored.
            page.ClientScript.RegisterStartupScript(typeof(SelectItemsAction), 
                clientID, script, true);
        }

        /// <summary>
        /// Checks the collection of query string parameters to ensure
        /// that all of the key parameters gets passed to the application
        /// </summary>
        /// <param name="queryString">Instance of HttpRequest.QueryString</param>
        public static void CheckQueryString(NameValueCollection queryString)
        {
            // Just a couple of checks on the passed parameters
            String listName = queryString["List"];
            // A missing or empty parameter throws a WebException, so callers see one exception
            // type for all three checks.
            if (String.IsNullOrEmpty(listName)) throw new WebException(
                "Required query string parameter 'List' is not defined.");
            String viewName = queryString["View"];
            if (String.IsNullOrEmpty(viewName)) throw new WebException(
                "Required query string parameter 'View' is not defined.");
            String referrer = queryString["referrer"];
            if (String.IsNullOrEmpty(referrer)) throw new WebException(
                "Required query string parameter 'referrer' is not defined.");
        }        

        public static bool Move(string oldUrl, string newUrl)
        {
            string result = "";
            string webUrl = GetWebURL(oldUrl);
            if (webUrl == null) return false;
            // The web URL and the slash after it are cut from both URLs, so the move request gets
            // web-relative paths. Both URLs are assumed to start with the same web URL.
            oldUrl = oldUrl.Substring(webUrl.Length + 1);
            newUrl = newUrl.Substring(webUrl.Length + 1);
            return Move(webUrl, oldUrl, newUrl, out result);
        }

        public static bool Move(string webUrl, string oldUrl, string newUrl, out string result)
        {
            string renameOption = "findbacklinks";
            string putOption = "overwrite,createdir,migrationsemantics";
            bool docopy = false;

            string postdata = "method=move+document%3a12.0.4518.1016&service_name=%2f&oldUrl={0}&newUrl={1}" +
                              "&url_list=[]&rename_option={2}&put_option={3}&docopy={4}";

            // bool.ToString gives "False", so it is lower-cased to match the other form values.
            // Both paths are URL-encoded because they sit inside a form-encoded body.
            postdata = String.Format(postdata, HttpUtility.UrlEncode(oldUrl), HttpUtility.UrlEncode(newUrl), renameOption, putOption, docopy.ToString().ToLower());

            try
            {
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    client.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    client.Headers.Add("Content-Type", "application/x-vermeer-urlencoded");
                    client.Headers.Add("X-Vermeer-Content-Type", "application/x-vermeer-urlencoded");

                    result = Encoding.UTF8.GetString(client.UploadData(webUrl + "/_vti_bin/_vti_aut/author.dll", "POST", Encoding.UTF8.GetBytes(postdata)));
                    // Only a response containing this marker counts as success. Any other body is
                    // thrown, caught below and returned through result.
                    if (result.IndexOf("\n<p>message=successfully") < 0) throw new Exception(result);
                }
            }
            catch (Exception ex)
            {
                result = ex.Message;
                return false;
            }
            return true;
        }

        public static String GetWebURL(String url)
        {
            try
            {

            // The last path segment is dropped before each probe. For a file URL ending
            // "/lib/doc.txt", the first probe is against the URL ending "/lib". Once no "/" is
            // left, LastIndexOf returns -1, Substring throws, and the outer catch returns null.
            url = url.Substring(0, url.LastIndexOf("/"));
            try
            {
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    client.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    client.Headers.Add("Content-Type", "application/x-vermeer-urlencoded");
                    client.Headers.Add("X-Vermeer-Content-Type", "application/x-vermeer-urlencoded");
                    byte[] postData = Encoding.UTF8.GetBytes("method=open+service%3a12.0.4518.1016&service_name=%2f");
                    var response = Encoding.UTF8.GetString(client.UploadData(url + "/_vti_bin/_vti_aut/author.dll", "POST", postData));
                    // A response without this status line is taken to mean that url is a web, and
                    // it is returned as the web URL.
                    if (response.IndexOf("\n<li>status=327684") == -1) return url;
                    throw new Exception();
                }
            }
            catch
            {
                // Any failed probe, including a response carrying the status below, retries one
                // level higher. The walk stops at the first URL that answers without that status.
                return GetWebURL(url);
            }
            }
            catch
            {
                return null;
            }
        }
    }
}
