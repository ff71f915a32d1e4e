/*
 * Checks the list selection helpers: the list view page must load the selection script once and
 * start it with the select-all check box and the web part's element, Helper.CheckQueryString must
 * name whichever required parameter is missing, and Helper.FindListView must walk up through
 * parent controls to a ListViewWebPart or give null.
 */
using System.Collections.Specialized;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Xunit;

namespace BulkListActions.Tests
{
    public class ListSelectionTests : HostTest
    {
        [Fact]
        public void ListViewPageRegistersTheSelectionScript()
        {
            string body = Page.Get("/ListView.aspx").Body;
            Assert.Single(Regex.Matches(body, "src=\"/_layouts/ListItemSelection.js\""));
            Assert.Contains("<div id=\"WebPart1\">", body);
            // The web part's div id, WebPart followed by its Qualifier, is what the init call gets
            // as its second argument.
            Assert.Contains("ListItemSelection_Init('selectAll', 'WebPart1');", body);
        }

        [Theory]
        [InlineData("List")]
        [InlineData("View")]
        [InlineData("referrer")]
        public void CheckQueryStringNamesTheMissingParameter(string missing)
        {
            var queryString = new NameValueCollection { { "List", "L" }, { "View", "V" }, { "referrer", "R" } };
            // Passing with all three parameters first shows that only the one removed next makes
            // the call throw.
            Helper.CheckQueryString(queryString);
            queryString.Remove(missing);
            WebException error = Assert.Throws<WebException>(() => Helper.CheckQueryString(queryString));
            Assert.Contains("'" + missing + "'", error.Message);
        }

        [Fact]
        public void FindListViewWalksUpToTheWebPart()
        {
            var webPart = new ListViewWebPart();
            var panel = new Panel();
            var inside = new CheckBox();
            webPart.Controls.Add(panel);
            panel.Controls.Add(inside);
            Assert.Same(webPart, Helper.FindListView(inside));
            var outside = new Label();
            new Panel().Controls.Add(outside);
            Assert.Null(Helper.FindListView(outside));
        }
    }
}
