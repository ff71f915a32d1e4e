/*
 * Builds a page for setting field values on several list items at once and then writes those
 * values to every item. During initialization it reads the list, web, item IDs and field names
 * from the query string, checks that each item exists, and builds one table row per field. On
 * submit it reads the ticked rows from that table into a dictionary of field name to value, then
 * applies each entry to every item, handling check-out and check-in where the list forces
 * check-out. The fields set in OnInit are shared state that the click handlers depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.ApplicationPages;
using Microsoft.SharePoint.Utilities;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web;

namespace BulkListActions
{
    public partial class UpdateMetadata : WebAdminPageBase
    {
        /// <summary>
        /// Control IDs are built from each field's internal name, so a field named Title gets the
        /// IDs "cbTitle", "lblTitle", "fldTitle" and "ddlTitle"; the table ID is used again to find
        /// the table when the form is submitted.
        /// </summary>
        private const string MAIN_TABLE_ID = "tblMain";
        private const string LABEL = "lbl{0}";
        private const string FIELD = "fld{0}";
        private const string CHECK = "cb{0}";
        private const string DROPDOWN = "ddl{0}";
        private const string LABEL_CSS = "ms-formlabel";
        private const string FIELD_CSS = "ms-formbody";

        /// <summary>
        /// IDs holds the unique-ID GUID strings of the selected items, and fields holds the field
        /// names; both are filled in OnInit and read by the control builder and the submit handler.
        /// </summary>
        string[] IDs;
        string[] fields;
        string listID;
        string referrer;
        string webID;
        string webUrl;
        string listUrl;

        /// <summary>
        /// Filled by SaveControlValues and keyed by field internal name; each value is the string
        /// that UpdateItemWithNewMetadata converts to match the field type.
        /// </summary>
        Dictionary<string, string> commonfields = new Dictionary<string, string>();

        protected override void OnInit(EventArgs e)
        {
            string meta = Request.QueryString["meta"];
            string ids = Request.QueryString["IDs"];
            listID = Request.QueryString["ListID"];
            referrer = Request.QueryString["referrer"];
            // Scans every web in the site collection for the one whose URL equals the referrer; if
            // none matches, webID stays null and the Guid constructed from it below throws.
            using (SPSite site = new SPSite(referrer))
            {
                foreach (SPWeb web in site.AllWebs)
                {
                    // Each enumerated web is disposed as soon as it has been checked, including
                    // the matching one, so only its ID and URLs are kept for later.
                    using (web)
                    {
                        if (web.Url == referrer)
                        {
                            webID = web.ID.ToString();
                            webUrl = web.Url;
                            listUrl = web.Lists[new Guid(listID)].DefaultViewUrl;
                            break;
                        }
                    }
                }
            }
            // Item unique IDs arrive joined by underscores and field names joined by spaces.
            IDs = ids.Split('_');
            fields = meta.Split(' ');

            using (SPSite site = new SPSite(referrer))
            {
                using (SPWeb web = site.OpenWeb(new Guid(webID)))
                {
                    SPList list = web.Lists[new Guid(listID)];

                    // Each unique ID is resolved once so a missing or malformed ID sends the user
                    // to the error page before any controls are built.
                    foreach (string id in IDs)
                    {
                        try
                        {
                            SPListItem item = list.GetItemByUniqueId(new Guid(id));
                        }
                        catch
                        {
                            SPUtility.TransferToErrorPage("Error occurred: List item doesn't exist. {0} {1}", "Click here to go back to the list.", referrer);
                        }
                    }
                }
            }
            // The controls are created during Init, so on a postback they exist before posted
            // values are loaded, and the FormField values are available in BtnSubmit_Click.
            CreateContols();
        }

        protected override void OnLoad(EventArgs e)
        {
            // OnLoad runs before the button click events, so every postback has its form digest
            // checked before any item is changed.
            if (Request.HttpMethod == "POST") SPUtility.ValidateFormDigest();
        }
        protected void BtnSubmit_Click(Object sender, EventArgs e)
        {
            try
            {
                Table table = pnlMetadata.FindControl(MAIN_TABLE_ID) as Table;
                // This must run before the site is opened, because the update loop only applies
                // what SaveControlValues put into commonfields.
                SaveControlValues(table);
                using (SPSite site = new SPSite(referrer))
                {
                    using (SPWeb web = site.OpenWeb(new Guid(webID)))
                    {
                        // Allows item writes from this POST request; it is set back to false once
                        // every item has been processed.
                        web.AllowUnsafeUpdates = true;
                        SPList list = web.Lists[new Guid(listID)];
                        SPListItem currentitem;
                        foreach (string id in IDs)
                        {
                            currentitem = list.Items[new Guid(id)];
                            // On lists that force check-out, an item that is not checked out is
                            // checked out first, and after Update it is checked in with a fixed
                            // comment.
                            if (list.ForceCheckout && currentitem.File.CheckOutStatus == SPFile.SPCheckOutStatus.None)
                                currentitem.File.CheckOut();
                            foreach (KeyValuePair<string, string> kvp in commonfields)
                                UpdateItemWithNewMetadata(web, currentitem, kvp);
                            currentitem.Update();
                            if (list.ForceCheckout && currentitem.File.CheckOutStatus != SPFile.SPCheckOutStatus.None)
                                currentitem.File.CheckIn("Checked-in by Bulk Update Metadata action.");
                        }
                        web.AllowUnsafeUpdates = false;
                    }
                }

                // Response.Redirect ends the request by throwing ThreadAbortException, which the
                // first catch swallows so that a successful save is not reported as an error.
                Response.Redirect(listUrl);

            }
            catch (System.Threading.ThreadAbortException) { }
            catch (Exception ex)
            {
                // Any other failure is rethrown with a prefixed message, so items processed before
                // the failure keep their changes.
                throw new Exception("Error while updating metadata: " + ex.Message);
            }
        }
        protected void BtnCancel_Click(Object sender, EventArgs e)
        {
            Response.Redirect(listUrl);
        }

        /// <summary>
        /// Builds a four-column table: a header row, then one row per requested field holding an
        /// include checkbox, the field label, an edit control, and a drop-down of values already on
        /// the selected items.
        /// </summary>
        private void CreateContols()
        {
            using (SPSite site = new SPSite(referrer))
            {
                using (SPWeb web = site.OpenWeb(new Guid(webID)))
                {
                    SPList list = web.Lists[new Guid(listID)];
                    Table table = new Table();
                    table.CellPadding = 0;
                    table.CellSpacing = 0;
                    table.ID = MAIN_TABLE_ID;
                    TableRow trheader = new TableRow();
                    table.Rows.Add(trheader);
                    TableCell tdheader1 = new TableCell();
                    TableCell tdheader2 = new TableCell();
                    TableCell tdheader3 = new TableCell();
                    TableCell tdheader4 = new TableCell();

                    Label lblInclude = new Label();
                    lblInclude.ID = "lblInclude";
                    lblInclude.Text = "Select";
                    lblInclude.CssClass = "ms-smallheader";
                    tdheader1.Controls.Add(lblInclude);
                    trheader.Cells.Add(tdheader1);

                    Label lblField = new Label();
                    lblField.ID = "lblField";
                    lblField.Text = "";
                    lblField.CssClass = "ms-smallheader";
                    tdheader2.Controls.Add(lblField);
                    trheader.Cells.Add(tdheader2);

                    Label lblValue = new Label();
                    lblValue.ID = "lblValue";
                    lblValue.Text = "New value";
                    lblValue.CssClass = "ms-smallheader";
                    tdheader3.Controls.Add(lblValue);
                    trheader.Cells.Add(tdheader3);

                    Label lblDDL = new Label();
                    lblDDL.ID = "lblDDL";
                    lblDDL.Text = "Existing values";
                    lblDDL.CssClass = "ms-smallheader";
                    tdheader4.Controls.Add(lblDDL);
                    trheader.Cells.Add(tdheader4);

                    foreach (string metafield in fields)
                    {
                        SPField field = list.Fields.GetField(metafield);
                        // The first selected item supplies the item context, so each edit control
                        // opens with that item's current value.
                        SPListItem firstItem = list.Items[new Guid(IDs[0])];
                        SPContext context = SPContext.GetContext(HttpContext.Current, firstItem.ID, new Guid(listID), web);

                        CheckBox include = new CheckBox();
                        include.ID = string.Format(CHECK, field.InternalName);

                        FieldLabel labelField = new FieldLabel();
                        labelField.ControlMode = SPControlMode.Edit;
                        labelField.ItemId = firstItem.ID;
                        labelField.ListId = list.ID;
                        labelField.FieldName = field.InternalName;
                        labelField.ItemContext = context;
                        labelField.RenderContext = context;
                        labelField.ID = String.Format(LABEL, field.InternalName);

                        FormField textField = new FormField();
                        textField.ControlMode = SPControlMode.Edit;
                        textField.ItemId = firstItem.ID;
                        textField.ListId = list.ID;
                        textField.FieldName = field.InternalName;
                        textField.ItemContext = context;
                        textField.RenderContext = context;
                        textField.ID = string.Format(FIELD, field.InternalName);

                        DropDownList ddl = new DropDownList();
                        ddl.ID = string.Format(DROPDOWN, field.InternalName);
                        // Index 0 is a placeholder; SaveControlValues ignores the drop-down while
                        // it stays selected.
                        ddl.Items.Add("Select from existing values...");
                        foreach (string id in IDs)
                        {
                            SPListItem item = list.Items[new Guid(id)];

                           // Each selected item adds its stored value as a string, and items with
                           // no value add nothing.
                           if (item[metafield] != null)
                                ddl.Items.Add(item[metafield].ToString());
                        }
                        // RemoveDuplicateItems moves SelectedIndex while scanning, so the
                        // placeholder is selected again afterwards.
                        RemoveDuplicateItems(ddl);
                        ddl.SelectedIndex = 0;


                        TableRow trrow = new TableRow();
                        table.Rows.Add(trrow);
                        TableCell tdrow1 = new TableCell();
                        TableCell tdrow2 = new TableCell();
                        TableCell tdrow3 = new TableCell();
                        TableCell tdrow4 = new TableCell();

                        // The cell order matters: SaveControlValues walks the cells left to right,
                        // so it must see the checkbox before the edit control and the edit control
                        // before the drop-down.
                        tdrow1.Controls.Add(include);
                        tdrow2.Controls.Add(labelField);
                        tdrow3.Controls.Add(textField);
                        tdrow4.Controls.Add(ddl);

                        tdrow1.CssClass = LABEL_CSS;
                        tdrow2.CssClass = LABEL_CSS;
                        tdrow3.CssClass = FIELD_CSS;
                        tdrow4.CssClass = FIELD_CSS;

                        trrow.Cells.Add(tdrow1);
                        trrow.Cells.Add(tdrow2);
                        trrow.Cells.Add(tdrow3);
                        trrow.Cells.Add(tdrow4);

                    }
                    pnlMetadata.Controls.Add(table);
                }
            }
        }

        /// <summary>
        /// Walks every row and cell in order. The header row has only labels, so it adds nothing;
        /// in a field row, a ticked checkbox lets the edit control's value be recorded, and a
        /// non-placeholder drop-down choice then replaces that value.
        /// </summary>
        private void SaveControlValues(Table table)
        {
            if (table != null)
            {
                foreach (TableRow row in table.Rows)
                {
                    // Both flags are reset per row, so a tick or field name never carries into the
                    // next row.
                    bool included = false;
                    string fieldname = string.Empty;
                    foreach (TableCell cell in row.Cells)
                    {
                        foreach (Control control in cell.Controls)
                        {
                            if (control is CheckBox)
                                if (((CheckBox)control).Checked) included = true;
                            if (control is FormField && included)
                            {
                                FormField ffield = control as FormField;
                                // The ContainsKey check stops Dictionary.Add from throwing when
                                // the same field name reaches this point twice.
                                if (ffield != null && ffield.Field != null && !commonfields.ContainsKey(ffield.FieldName))
                                {
                                    fieldname = ffield.FieldName;
                                    if (ffield.Field.Type == SPFieldType.User)
                                    {
                                        SPUser user = null;
                                        string login = string.Empty;
                                        // An empty user value leaves login empty, which is stored
                                        // as an empty string and later clears the field.
                                        if (ffield.Value == null || (string)ffield.Value == string.Empty)
                                        {
                                
                                        }
                                        else
                                        {
                                            // User IDs are resolved against the current context's
                                            // web, not the web opened from the referrer.
                                            using (SPSite site = new SPSite(SPContext.Current.Site.Url))
                                            {
                                                using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                                                {
                                                    Regex reg = new Regex(";#");
                                                    // A multi-user value such as "3;#userA;#7;#userB"
                                                    // splits into ["3","userA","7","userB"], and the odd
                                                    // indices build "userA;userB;". A single value such
                                                    // as "5" is taken as a user ID and looked up for its
                                                    // login name.
                                                    string[] split = reg.Split(Convert.ToString(ffield.Value));
                                                    if (split.Length > 1)
                                                    {
                                                        for (int i = 0; i < split.Length; i++)
                                                        {
                                                            if (i % 2 == 1)
                                                            {
                                                               login = login + split[i] + ";";
                                                            }
                                                        }
                                                    }
                                                    else if (split.Length == 1)
                                                    {
                                                        user = web.AllUsers.GetByID(Convert.ToInt32(split[0]));
                                                        login = user.LoginName;
                                                    }
                                                }
                                            } 
                                        }

                                        if (login != string.Empty)
                                        {
                                            commonfields.Add(ffield.FieldName, login);
                                        }
                                        else
                                        {
                                            commonfields.Add(ffield.FieldName, string.Empty);
                                        }
                                    }
                                    else
                                    {
                                        commonfields.Add(ffield.FieldName, Convert.ToString(ffield.Value));
                                    }
                                }
                            }
                            if (control is DropDownList)
                            {
                                DropDownList ddl = control as DropDownList;
                                // A drop-down choice only counts when the same row's edit control
                                // was recorded, because fieldname is set only then; the choice
                                // replaces the typed value.
                                if (ddl.SelectedIndex != 0 && !string.IsNullOrEmpty(fieldname))
                                    commonfields[fieldname] = ddl.SelectedValue;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts one stored string to suit the field type before assigning it. A string
        /// containing ';' becomes a user collection, any other non-empty string a single user, and
        /// dates are parsed with Convert.ToDateTime. Empty strings clear user fields as empty and
        /// date fields as null, and every other type takes the string unchanged.
        /// </summary>
        private void UpdateItemWithNewMetadata(SPWeb web, SPListItem item, KeyValuePair<string, string> kvp)
        {
            if (item.Fields.GetFieldByInternalName(kvp.Key).Type == SPFieldType.User)
            {
                if (!string.IsNullOrEmpty(kvp.Value))
                {
                    if (kvp.Value.Contains(";"))
                    {
                        SPFieldUserValueCollection usercol = new SPFieldUserValueCollection();
                        string[] users = kvp.Value.Split(';');
                        // The login string built by SaveControlValues ends with ';', so splitting
                        // "userA;userB;" yields a trailing empty entry that the loop bound of
                        // Length - 1 skips.
                        for (int i = 0; i < users.Length - 1; i++)
                        {
                            SPFieldUserValue newvalue = ConvertLoginName(web, users[i]);
                            usercol.Add(newvalue);
                        }
                        item[kvp.Key] = usercol;
                    }
                    else
                    {
                        SPUser user = web.EnsureUser(kvp.Value);
                        item[kvp.Key] = user;
                    }
                }
                else
                {
                    item[kvp.Key] = string.Empty;
                }
            }
            else if (item.Fields.GetFieldByInternalName(kvp.Key).Type == SPFieldType.DateTime)
            {
                if (!string.IsNullOrEmpty(kvp.Value))
                {
                    item[kvp.Key] = Convert.ToDateTime(kvp.Value);
                }
                else
                {
                    item[kvp.Key] = null;
                }
            }
            else
            {
                item[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// EnsureUser resolves the login name on this web, and the result is wrapped with the
        /// user's ID and login name as the value form used in a multi-user field.
        /// </summary>
        private SPFieldUserValue ConvertLoginName(SPWeb web, string userid)
        {
            SPUser user = web.EnsureUser(userid);
            return new SPFieldUserValue(web, user.ID, user.LoginName);
        }

        /// <summary>
        /// Keeps the first occurrence of each text and removes later copies; after a removal j is
        /// decremented so the item that moved into that slot is also compared. For example,
        /// [placeholder, a, b, a] becomes [placeholder, a, b] when i = 1 matches j = 3.
        /// </summary>
        private void RemoveDuplicateItems(DropDownList ddl)
        {
            for (int i = 0; i < ddl.Items.Count; i++)
            {
                // Items are read through SelectedItem, which is why the caller reselects index 0
                // afterwards.
                ddl.SelectedIndex = i;
                string val1 = ddl.SelectedItem.ToString();

                for (int j = i+1; j < ddl.Items.Count; j++)
                {
                    ddl.SelectedIndex = j;
                    string val2 = ddl.SelectedItem.ToString();
                    if (val1 == val2)
                    {
                        ddl.Items.RemoveAt(j);
                        j--;
                    }
                }
            }
        }
    }

}
