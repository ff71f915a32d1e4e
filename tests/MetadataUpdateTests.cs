/*
 * Drives MetadataUpdate.aspx over HTTP against the sample site file: each test opens the page for
 * chosen items of a list, posts the form back with tick boxes (cb), typed values (fld) or chosen
 * existing values (ddl) and a button, then reads the saved values straight from the site file.
 */
using System.Linq;
using System.Net;
using Xunit;

namespace BulkListActions.Tests
{
    public class MetadataUpdateTests : HostTest
    {
        /// <summary>
        /// Item tails are joined by underscores into IDs, so Open("b4", "Title", "d1", "d2") asks
        /// for items d1 and d2 of list b4.
        /// </summary>
        static Page Open(string list, string meta, params string[] items) => Page.Get(
            "/_layouts/BulkListActions/MetadataUpdate.aspx?meta=" + meta + "&IDs=" + string.Join("_", items.Select(Host.Id))
            + "&ListID=" + Host.Id(list) + "&referrer=" + Host.Url);

        static Page OpenTasks() => Open("b4", "Title+AssignedTo+DueDate", "d1", "d2");

        [Fact]
        public void SavesTheTickedFieldsOnAllItems()
        {
            Page page = OpenTasks();
            Assert.Contains("Assigned To", page.Body);
            Assert.Contains("<option value=\"Review\">", page.Body);
            // Cancel redirects without saving, even with a field ticked.
            Assert.Equal(HttpStatusCode.Found, page.Post("cbTitle", "on", "fldTitle", "Done", "btnCancel", "Cancel").Status);
            Assert.Equal("Plan budget", Host.Value(Host.Item("d1"), "Title"));

            // Posts again from the first page's hidden fields; AssignedTo is typed but not ticked,
            // so d1 keeps the user asserted below.
            Page saved = page.Post("cbTitle", "on", "fldTitle", "Done", "fldAssignedTo", "3", "btnSave", "Save");

            Assert.Equal(HttpStatusCode.Found, saved.Status);
            Assert.Equal("/Lists/Tasks/AllItems.aspx", saved.Location);
            Assert.Equal("Done", Host.Value(Host.Item("d1"), "Title"));
            Assert.Equal("Done", Host.Value(Host.Item("d2"), "Title"));
            Assert.Equal("1;#dom\\alice", Host.Value(Host.Item("d1"), "AssignedTo"));
        }

        [Fact]
        public void SetsUsersFromLookupValuesAndIdsAndRefusesUnknownLogins()
        {
            // A user value sent as id;#login pairs is stored as sent, a bare id gets its login
            // added, and an unknown user fails the save and leaves the earlier value.
            OpenTasks().Post("cbAssignedTo", "on", "fldAssignedTo", "2;#dom\\bob;#3;#dom\\carol", "btnSave", "Save");
            Assert.Equal("2;#dom\\bob;#3;#dom\\carol", Host.Value(Host.Item("d1"), "AssignedTo"));

            OpenTasks().Post("cbAssignedTo", "on", "fldAssignedTo", "3", "btnSave", "Save");
            Assert.Equal("3;#dom\\carol", Host.Value(Host.Item("d2"), "AssignedTo"));

            Page refused = OpenTasks().Post("cbAssignedTo", "on", "fldAssignedTo", "9;#dom\\nobody", "btnSave", "Save");
            Assert.Contains("Error while updating metadata: ", refused.Body);
            Assert.Equal("3;#dom\\carol", Host.Value(Host.Item("d1"), "AssignedTo"));
        }

        [Fact]
        public void SetsDatesAndClearsTickedEmptyFields()
        {
            // A day-only date is stored in sortable form with a zero time.
            OpenTasks().Post("cbDueDate", "on", "fldDueDate", "2027-01-15", "btnSave", "Save");
            Assert.Equal("2027-01-15T00:00:00", Host.Value(Host.Item("d2"), "DueDate"));

            // Ticked empty fields clear: text and user keep an empty value, while the date loses
            // its value element, so Value gives null.
            OpenTasks().Post("cbTitle", "on", "fldTitle", "", "cbAssignedTo", "on", "fldAssignedTo", "",
                "cbDueDate", "on", "fldDueDate", "", "btnSave", "Save");
            Assert.Equal("", Host.Value(Host.Item("d1"), "Title"));
            Assert.Equal("", Host.Value(Host.Item("d1"), "AssignedTo"));
            Assert.Null(Host.Value(Host.Item("d1"), "DueDate"));
        }

        [Fact]
        public void ExistingValueWinsOverTypedOne()
        {
            // With both ddl and fld sent, the chosen existing value is saved.
            OpenTasks().Post("cbTitle", "on", "fldTitle", "Typed", "ddlTitle", "Review", "btnSave", "Save");
            Assert.Equal("Review", Host.Value(Host.Item("d1"), "Title"));
        }

        [Fact]
        public void ChecksForcedCheckoutDocumentsOutAndIn()
        {
            // List b3 forces checkout, so saving c5 needs a checkout first; afterwards the item
            // carries the check-in comment and no checkout mark.
            Open("b3", "Title", "c5").Post("cbTitle", "on", "fldTitle", "Policy 2", "btnSave", "Save");
            Assert.Equal("Policy 2", Host.Value(Host.Item("c5"), "Title"));
            Assert.Equal("Checked-in by Bulk Update Metadata action.", (string)Host.Item("c5").Attribute("checkin"));
            Assert.Null(Host.Item("c5").Attribute("checkout"));
        }

        [Fact]
        public void MissingItemShowsTheErrorPage()
        {
            // e9 names no item in list b4, so the page shows the error with a link back to the
            // referrer and no Save button.
            Page page = Open("b4", "Title", "d1", "e9");
            Assert.Contains("List item doesn't exist. <a href=\"" + Host.Url + "\">Click here to go back to the list.", WebUtility.HtmlDecode(page.Body));
            Assert.DoesNotContain("btnSave", page.Body);
        }
    }
}
