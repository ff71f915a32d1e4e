/*
 * Starts the program once through start.sh on port 8095, with RUN set to a temp folder that holds
 * its site file, and waits until ListView.aspx answers. Every test class in the host collection
 * shares that one process, while HostTest copies stubs/site.xml over the site file before each
 * test, so each test begins from the sample data. Page sends GET and form POST requests without
 * following redirects and keeps the status, body and Location. The static helpers read or edit the
 * site file directly, to check what the program saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace BulkListActions.Tests
{
    /// <summary>The program as start.sh starts it, on a site file of its own that each test lays anew from the sample.</summary>
    public sealed class Host : IDisposable
    {
        public const string Url = "http://127.0.0.1:8095";
        public static readonly string Run = Path.Combine(Path.GetTempPath(), "bulklistactions-tests");
        public static string SiteFile => Path.Combine(Run, "site.xml");
        /// <summary>
        /// Redirects are not followed, so a post that ends in a redirect shows as Found with its
        /// Location, which the tests check instead of the page it points to.
        /// </summary>
        internal static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        readonly Process process;

        public Host()
        {
            // bash runs start.sh from the folder that holds it, on the same port 8095 that Url
            // names, so the two must change together.
            var start = new ProcessStartInfo("bash", "start.sh 8095") { UseShellExecute = false, WorkingDirectory = Root };
            start.EnvironmentVariables["RUN"] = Run;
            process = Process.Start(start);
            // Polls once a second and returns as soon as ListView.aspx answers with a success
            // status; seconds counts the failed tries, so the start gets about 300 seconds before
            // the TimeoutException.
            for (int seconds = 0; !Answers(); seconds++)
            {
                if (seconds == 300) throw new TimeoutException("start.sh did not serve " + Url);
                Thread.Sleep(1000);
            }
        }

        static bool Answers()
        {
            // .Result wraps a refused or failed connection in an AggregateException, which counts
            // as not ready yet; an error status also gives false, while any other exception
            // escapes.
            try { return Client.GetAsync(Url + "/ListView.aspx").Result.IsSuccessStatusCode; }
            catch (AggregateException) { return false; }
        }

        public static string Root
        {
            get
            {
                // Walks up from the test binaries' folder until one holds start.sh; trimming the
                // slash first makes GetDirectoryName give the parent, so /a/b/ becomes /a rather
                // than /a/b.
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(folder, "start.sh"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
                return folder;
            }
        }

        /// <summary>The unique ID in the sample site file that ends in tail.</summary>
        public static string Id(string tail) => "00000000-0000-0000-0000-0000000000" + tail;

        /// <summary>
        /// Loads the file anew on each call, so it shows whatever the program has saved by then.
        /// </summary>
        public static XDocument Site() => XDocument.Load(SiteFile);

        /// <summary>
        /// Loads, changes and saves in one step; the site stub reloads whenever the file's last
        /// write time differs from the one it read, so the program sees the edit.
        /// </summary>
        public static void Edit(Action<XDocument> change)
        {
            XDocument site = Site();
            change(site);
            site.Save(SiteFile);
        }

        public static XElement Item(string tail) => Site().Descendants("item").SingleOrDefault(i => (string)i.Attribute("uid") == Id(tail));

        public static XElement List(XDocument site, string tail) => site.Descendants("list").Single(l => (string)l.Attribute("id") == Id(tail));

        public static XElement Item(string list, string url) => List(Site(), list).Elements("item").SingleOrDefault(i => (string)i.Attribute("url") == url);

        /// <summary>
        /// Gives null when the item has no v element for the field and an empty string when the
        /// element is empty, which tells a cleared date from a cleared text.
        /// </summary>
        public static string Value(XElement item, string field) =>
            (string)item.Elements("v").SingleOrDefault(v => (string)v.Attribute("n") == field);

        public void Dispose()
        {
            // Sends TERM to the bash process that ran start.sh, then waits up to 20 seconds for it
            // to exit and returns either way.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(20000);
        }
    }

    /// <summary>
    /// Every class marked Collection("host") gets this one Host, so start.sh runs once, and those
    /// tests do not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host> { }

    [Collection("host")]
    public abstract class HostTest
    {
        /// <summary>
        /// xUnit builds a new test class object for every test, so this copy runs before each test
        /// and undoes whatever the previous test saved.
        /// </summary>
        protected HostTest() => File.WriteAllText(Host.SiteFile, File.ReadAllText(Path.Combine(Host.Root, "stubs", "site.xml")));
    }

    /// <summary>A page as the browser got it.</summary>
    public class Page
    {
        public string Path, Body, Location;
        public HttpStatusCode Status;

        public static Page Get(string path) => Send(path, null);

        /// <summary>Posts the page's form back with its hidden fields and the given name, value pairs.</summary>
        public Page Post(params string[] fields)
        {
            var form = new Dictionary<string, string>();
            // Only hidden inputs whose attributes come in the order type, name, id, value are
            // picked up; their values are HTML-decoded so they post back as the server wrote them.
            foreach (Match hidden in Regex.Matches(Body, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                form[hidden.Groups[1].Value] = WebUtility.HtmlDecode(hidden.Groups[2].Value);
            // fields holds name, value pairs in turn and overrides hidden fields of the same name;
            // Post("cbTitle", "on") sets form["cbTitle"] to "on", and an odd count throws on the
            // missing value.
            for (int i = 0; i < fields.Length; i += 2) form[fields[i]] = fields[i + 1];
            return Send(Path, new FormUrlEncodedContent(form));
        }

        static Page Send(string path, HttpContent form)
        {
            HttpResponseMessage response = (form == null ? Host.Client.GetAsync(Host.Url + path) : Host.Client.PostAsync(Host.Url + path, form)).Result;
            return new Page
            {
                Path = path,
                Status = response.StatusCode,
                Body = response.Content.ReadAsStringAsync().Result,
                Location = response.Headers.Location?.ToString()
            };
        }
    }

    public class StartTests : HostTest
    {
        [Fact]
        public void BothPagesAnswerWithTheSampleSite()
        {
            Page metadata = Page.Get("/_layouts/BulkListActions/MetadataUpdate.aspx?meta=Title&IDs=" + Host.Id("d1")
                + "&ListID=" + Host.Id("b4") + "&referrer=" + Host.Url);
            Page move = Page.Get("/_layouts/BulkListActions/Move.aspx?IDs=" + Host.Id("c1") + "&ListID=" + Host.Id("b1") + "&referrer=" + Host.Url);
            Assert.Equal(HttpStatusCode.OK, metadata.Status);
            Assert.Contains("value=\"Plan budget\"", metadata.Body);
            Assert.Equal(HttpStatusCode.OK, move.Status);
            Assert.Contains(">/sub</label>", move.Body);
        }
    }
}
