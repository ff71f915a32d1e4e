/*
 * Tests of the bulk move page. Each test opens Move.aspx for items of a source list, posts the
 * chosen web, then posts the web again with a destination library and Save. It then checks either
 * the redirect or the error text, and the items the host holds afterwards. Host.Edit changes list
 * attributes first where a test needs missing rights or a renamed library.
 */
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Xunit;

namespace BulkListActions.Tests
{
    public class MoveTests : HostTest
    {
        /// <summary>
        /// The item ids are joined with underscores into IDs, and referrer is the host URL plus the
        /// web path. For example, Open("", "b1", "c1", "c2") sends IDs=Id(c1)_Id(c2) and
        /// referrer=Host.Url.
        /// </summary>
        static Page Open(string web, string list, params string[] items) => Page.Get(
            web + "/_layouts/BulkListActions/Move.aspx?IDs=" + string.Join("_", items.Select(Host.Id))
            + "&ListID=" + Host.Id(list) + "&referrer=" + Host.Url + web);

        /// <summary>Chooses the web, then the library, and saves.</summary>
        static Page MoveTo(Page page, string web, string library) =>
            page.Post("cbWebs", Host.Id(web)).Post("cbWebs", Host.Id(web), "ddlDestination", library, "btnSave", "Save");

        [Fact]
        public void MovesDocumentsAndFoldersToAnotherLibrary()
        {
            Page page = Open("", "b1", "c1", "c2", "c3");
            // Posting only cbWebs fills the library list for that web; Archive is offered, while
            // Tasks and Form Templates are not.
            Page libraries = page.Post("cbWebs", Host.Id("a0"));
            Assert.Contains("<option value=\"Archive\">", libraries.Body);
            Assert.DoesNotContain("Tasks", libraries.Body);
            Assert.DoesNotContain("Form Templates", libraries.Body);

            // The web choice is sent again together with the destination and the Save button.
            Page moved = libraries.Post("cbWebs", Host.Id("a0"), "ddlDestination", "Archive", "btnSave", "Save");

            // Success is a 302 redirect to the source library's AllItems view under the referrer's
            // web.
            Assert.Equal(HttpStatusCode.Found, moved.Status);
            Assert.Equal("/Documents/Forms/AllItems.aspx", moved.Location);
            Assert.Null(Host.Item("c1"));
            Assert.Null(Host.Item("c2"));
            // Moved files keep their Title, data and ct attributes, and folder c3 arrives as
            // Archive/Plans with its child file.
            XElement report = Host.Item("b2", "Archive/report.txt"), contract = Host.Item("b2", "Archive/contract.txt");
            Assert.Equal("Report", Host.Value(report, "Title"));
            Assert.Equal("cmVwb3J0", (string)report.Attribute("data"));
            Assert.Equal("Contract", (string)contract.Attribute("ct"));
            Assert.Equal("Archive/Plans", (string)Host.Item("b2", "Archive/Plans").Attribute("url"));
            Assert.Equal("Plan", Host.Value(Host.Item("b2", "Archive/Plans/plan.txt"), "Title"));
            // The destination list b2 ends with content types enabled and Contract among them.
            XElement archive = Host.List(Host.Site(), "b2");
            Assert.Equal("true", (string)archive.Attribute("ctenabled"));
            Assert.Contains(archive.Elements("ct"), t => (string)t.Attribute("name") == "Contract");
        }

        [Fact]
        public void MovesFromASubWebsPageToAnotherWeb()
        {
            Page page = Open("/sub", "b6", "c6");
            // Opened under /sub, the form posts back to the /sub layouts path, so the redirect
            // returns to /sub/Shared.
            Assert.Contains("action=\"/sub/_layouts/BulkListActions/Move.aspx?", page.Body);

            Page moved = MoveTo(page, "a0", "Archive");

            Assert.Equal("/sub/Shared/Forms/AllItems.aspx", moved.Location);
            Assert.Null(Host.Item("c6"));
            Assert.Equal("Notes", Host.Value(Host.Item("b2", "Archive/notes.txt"), "Title"));
        }

        [Fact]
        public void ContentTypesComeFromParentWebsAndAreAddedOnlyWithTheRightToManageTheLibrary()
        {
            // With only add, edit and delete rights on b2, adding Contract is refused, c2 stays
            // put and b2 gains no Contract type.
            Host.Edit(site => Host.List(site, "b2").SetAttributeValue("perms", "AddListItems, EditListItems, DeleteListItems"));
            Page refused = MoveTo(Open("", "b1", "c2"), "a0", "Archive");
            Assert.Contains("Can not add content types to destination library.", refused.Body);
            Assert.NotNull(Host.Item("c2"));
            Assert.DoesNotContain(Host.List(Host.Site(), "b2").Elements("ct"), t => (string)t.Attribute("name") == "Contract");

            // The same item moved to Shared on web a1 succeeds and keeps Contract.
            Page moved = MoveTo(Open("", "b1", "c2"), "a1", "Shared");
            Assert.Equal(HttpStatusCode.Found, moved.Status);
            Assert.Equal("Contract", (string)Host.Item("b6", "Shared/contract.txt").Attribute("ct"));
        }

        [Fact]
        public void FoldersGoToTheLibrarysUrlAndAFailedFolderMoveShowsTheErrorPage()
        {
            // b2 is retitled while its URL stays Archive; folder c3 still lands under
            // Archive/Plans.
            Host.Edit(site => Host.List(site, "b2").SetAttributeValue("title", "Old Files"));
            MoveTo(Open("", "b1", "c3"), "a0", "Old Files");
            Assert.NotNull(Host.Item("b2", "Archive/Plans/plan.txt"));

            // Moving folder c7 from /sub fails with the folder named in the error, and
            // Shared/Drafts remains.
            Page failed = MoveTo(Open("/sub", "b6", "c7"), "a0", "Old Files");
            Assert.Contains("Can not move folder Drafts.", failed.Body);
            Assert.NotNull(Host.Item("b6", "Shared/Drafts"));
        }

        [Theory]
        [InlineData("b1", "AddListItems, EditListItems")]
        [InlineData("b2", "AddListItems, DeleteListItems")]
        public void MissingRightsShowTheErrorPage(string list, string permissions)
        {
            Host.Edit(site => Host.List(site, list).SetAttributeValue("perms", permissions));
            Page page = MoveTo(Open("", "b1", "c1", "c3"), "a0", "Archive");
            Assert.Contains("You don&#39;t have sufficient rights to move documents.", page.Body);
            Assert.NotNull(Host.Item("b1", "Documents/report.txt"));
            Assert.NotNull(Host.Item("b1", "Documents/Plans/plan.txt"));
        }

        [Fact]
        public void SaveWithNoWebChosenShowsTheErrorPage()
        {
            // Saving without a web chosen gives the error page with the back link and leaves c1 in
            // place.
            Page page = Open("", "b1", "c1").Post("btnSave", "Save");
            Assert.Contains("Click here to go back to the list.", page.Body);
            Assert.NotNull(Host.Item("c1"));
        }

        [Fact]
        public void HelperFindsTheWebOfAUrlAndReportsAFailedMove()
        {
            // GetWebURL cuts a URL down to its web: a file under /sub gives the /sub web, and a
            // root library folder gives Host.Url.
            Assert.Equal(Host.Url + "/sub", Helper.GetWebURL(Host.Url + "/sub/Shared/notes.txt"));
            Assert.Equal(Host.Url, Helper.GetWebURL(Host.Url + "/Documents/Plans"));
            Assert.False(Helper.Move(Host.Url + "/Documents/Missing", Host.Url + "/Archive/Missing"));
            Assert.False(Helper.Move("http://127.0.0.1:1/Documents/Plans", "http://127.0.0.1:1/Archive/Plans"));
            Assert.NotNull(Host.Item("b1", "Documents/Plans"));
        }
    }
}
