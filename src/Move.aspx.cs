/*
 * Moves items chosen in a SharePoint list into a document library of any web in the same site
 * collection. On every request, OnInit reads the item unique IDs, the list ID and the referrer URL
 * from the query string. It resolves the source web and the default view URL, and collects the
 * content type name of each item. The first load fills the web choices, and a chosen web fills the
 * library dropdown. Submit checks permissions, adds any content types the destination lacks,
 * copies each file and deletes the source item, and moves folders with Helper.Move.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Collections;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace BulkListActions
{
    public partial class Move : LayoutsPageBase
    {
        private const string MAIN_TABLE_ID = "tblMain";
        private const string LABEL = "lbl{0}";
        private const string FIELD = "fld{0}";
        private const string CHECK = "cb{0}";
        private const string DROPDOWN = "ddl{0}";
        private const string LABEL_CSS = "ms-formlabel";
        private const string FIELD_CSS = "ms-formbody";

        //Controls
        protected Literal litMessages;
        protected Panel pnlMetadata, inputForm;
        protected DropDownList ddlDestination;
        protected Button btnSave, btnCancel;

        //private vars
        private string[] IDs;
        private string listID;
        /// <summary>
        /// Holds one name per item that has a content type, so it can hold the same name more than
        /// once; the content type step then just checks that name again.
        /// </summary>
        private ArrayList CTNames = new ArrayList();
        private string referrer, webID, webUrl, listUrl;
        private bool canManageDestination;
		protected RadioButtonList cbWebs;


        //events
        protected override void OnInit(EventArgs e)
        {

            //get ids and listID from query string
            string itemIDs = Page.Request.QueryString["IDs"];
            listID = Page.Request.QueryString["ListID"];
            // The referrer is both the URL the site collection is opened from and the return link
            // on every error page.
            referrer = Page.Request.QueryString["referrer"];
            using (SPSite site = new SPSite(referrer))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // The web opened from this URL must be the referrer web itself, so the
                    // referrer has to be that web's full URL for webID and listUrl to be set.
                    if (web.Url == referrer)
                    {
                        webID = web.ID.ToString();
                        webUrl = web.Url;
                        // The default view URL is where both Save and Cancel send the user.
                        listUrl = web.Lists[new Guid(listID)].DefaultViewUrl;
                    }
                }
            }

            // Item unique IDs come joined by underscores, so "g1_g2" gives two GUID strings.
            IDs = itemIDs.Split('_');

            using (SPSite site = new SPSite(referrer))
            {
                using (SPWeb web = site.OpenWeb(new Guid(webID)))
                {
                    SPList list = web.Lists[new Guid(listID)];

                    foreach (string id in IDs)
                    {
                        try
                        {
                            // A malformed GUID throws as well as an unknown ID, and the catch
                            // below turns either into an error page.
                            SPListItem item = list.GetItemByUniqueId(new Guid(id));
                            if (item != null)
                            {
                                if (item.ContentType != null)
                                {
                                    CTNames.Add(item.ContentType.Name);
                                }
                            }
                        }
                        catch
                        {
                            SPUtility.TransferToErrorPage(
                                    "List item doesn't exist. {0} {1}",
                                    "Click here to go back to the list.",
                                    referrer
                                    );
                        }
                    }
                }
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // Each post must carry a valid form digest before any button handler runs.
            if (Request.HttpMethod == "POST")
                SPUtility.ValidateFormDigest();

            if (!Page.IsPostBack)
            {
                // Webs are listed only on the first load, so the user's choice survives postbacks.
                DisplayWebs();
            }
        }
        protected void BtnSubmit_Click(Object sender, EventArgs e)
        {
            try
            {
                using (SPSite site = new SPSite(referrer))
                {
                    using (SPWeb webSource = site.OpenWeb(new Guid(webID)))
                    {
                        // Exactly one web is opened here. A different web chosen in cbWebs is
                        // reached through AllWebs, and either way the destination library is found
                        // by the title picked in ddlDestination.
                        SPList listSource = webSource.Lists[new Guid(listID)];
                        SPList listTarget;
							if(cbWebs.SelectedValue != webSource.ID.ToString())
								listTarget = site.AllWebs[new Guid(cbWebs.SelectedValue)].Lists[ddlDestination.SelectedValue];
							else
								listTarget = webSource.Lists[ddlDestination.SelectedValue];

                        //check that current user has rights to create items in destination library
                        if (listTarget.DoesUserHavePermissions(SPBasePermissions.AddListItems) &&
                            listTarget.DoesUserHavePermissions(SPBasePermissions.EditListItems) &&
                            listSource.DoesUserHavePermissions(SPBasePermissions.DeleteListItems)
                            )
                        {
                            // This right is captured here for the content type step, which runs
                            // with elevated privileges and so cannot test the user's own rights.
                            canManageDestination = listTarget.DoesUserHavePermissions(SPBasePermissions.ManageLists);
                            // When no item had a content type, the destination list is left
                            // unchanged.
                            if (CTNames.Count > 0)
                                AddMissingContentTypesToList(cbWebs.SelectedValue);

                            MoveItems(listSource, listTarget);
                        }
                        else
                        {
                            SPUtility.TransferToErrorPage(
                                "You don't have sufficient rights to move documents. {0} {1}",
                                "Click here to go back to the list.",
                                referrer
                                );
                        }

                    }
                }

                // Response.Redirect ends the request with a ThreadAbortException, which the empty
                // catch below lets through so that it is not shown as an error.
                Response.Redirect(listUrl);
            }
            catch (System.Threading.ThreadAbortException) { }
            catch (Exception ex)
            {
                // Braces in the message are doubled because the text is used as a format string
                // whose {0} and {1} take the link text and URL.
                SPUtility.TransferToErrorPage(
                    ex.Message.Replace("{", "{{").Replace("}", "}}") + " {0} {1}",
                    "Click here to go back to the list.",
                    referrer
                    );
            }
        }


        protected void BtnCancel_Click(Object sender, EventArgs e)
        {
            Response.Redirect(listUrl);
        }

        /// <summary>
        /// The libraries are listed by title, and BtnSubmit, AddMissingContentTypesToList and
        /// CopyFile look up the destination by that same title.
        /// </summary>
        protected void DisplayLibraries(object sender, EventArgs e)
        {
            using (SPSite site = new SPSite(SPContext.Current.Site.Url))
            {
                using (SPWeb web = site.OpenWeb(new Guid(cbWebs.SelectedValue)))
                {
                    ddlDestination.Items.Clear();

                    foreach (SPList list in web.Lists)
                    {
                        if (list.BaseType == SPBaseType.DocumentLibrary && !list.Hidden)
                            ddlDestination.Items.Add(list.Title);
                    }
                }
            }
        }

        /// <summary>
        /// The work runs elevated, and any failure inside it, including the
        /// UnauthorizedAccessException thrown when the user lacks ManageLists, ends on the error
        /// page.
        /// </summary>
        private void AddMissingContentTypesToList(string destWebID)
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    using (SPSite site = new SPSite(referrer))
                    {
                        using (SPWeb web = site.OpenWeb(new Guid(destWebID)))
                        {
                            SPList destList = web.Lists[ddlDestination.SelectedValue];
                            if (destList.ContentTypesEnabled)
                            {
                                ArrayList destListCTs = new ArrayList();
                                foreach (string ct in CTNames)
                                {
                                    // The destination's names are read again for each wanted name,
                                    // from destList.ContentTypes at that moment.
                                    destListCTs.Clear();
                                    foreach (SPContentType t in destList.ContentTypes)
                                        destListCTs.Add(t.Name);

                                    if (!destListCTs.Contains(ct))
                                    {
                                        if (!canManageDestination) throw new UnauthorizedAccessException();
                                        // The content type is looked up by name among those
                                        // available to the destination web.
                                        SPContentType siteCT = web.AvailableContentTypes[ct];
                                        destList.ContentTypes.Add(siteCT);
                                    }
                                }
                                destList.Update();
                            }
                            else
                            {
                                if (!canManageDestination) throw new UnauthorizedAccessException();
                                destList.ContentTypesEnabled = true;
                                destList.Update();
                                // Once content types are enabled and saved, calling again takes
                                // the enabled branch and adds the missing types.
                                this.AddMissingContentTypesToList(destWebID);
                            }
                        }
                    }
                });
            }
            catch
            {
                SPUtility.TransferToErrorPage(
                            "Can not add content types to destination library. {0} {1}",
                            "Click here to go back to the list.",
                            referrer
                            );
            }
        }

        private void MoveItems(SPList srcList, SPList destList)
        {
            foreach (string itemID in IDs)
            {
                Guid itemGUID = new Guid(itemID);
                SPListItem li = srcList.GetItemByUniqueId(itemGUID);
                // Items with no content type go down the folder branch, as folders do.
                if (li.ContentType != null && li.ContentType.Name != "Folder")
                {
                    CopyFile(li, destList.Title);
                    li.Delete();
                }
                else
                {
                    string sourceUrl = this.Web.Url + "/" + li.Folder.Url;
                    String destinationFolderUrl = destList.ParentWeb.Url + "/" + destList.RootFolder.Url + "/" + li.Folder.Name;
                    if (!Helper.Move(sourceUrl, destinationFolderUrl))
                        throw new Exception("Can not move folder " + li.Folder.Name + ".");
                }
            }
        }
        private void CopyFile(SPListItem li, string destListTitle)
        {
            // the library of that title in the chosen web, with the content type and the fields that it also holds
            using (SPWeb web = this.Site.AllWebs[new Guid(cbWebs.SelectedValue)])
            {
                SPList destList = web.Lists[destListTitle];
                // Files always land in the destination's root folder, and an existing file of the
                // same name is overwritten.
                SPListItem newItem = destList.RootFolder.Files.Add(li.File.Name, li.File.OpenBinary(), true).Item;
                // The content type is set by name, so the destination needs a content type of that
                // name, which AddMissingContentTypesToList supplies.
                newItem["ContentType"] = li.ContentType.Name;
                foreach (SPField field in li.Fields)
                {
                    if (destList.Fields.ContainsField(field.InternalName))
                        newItem[field.InternalName] = li[field.InternalName];
                }
                // Field values copied above are saved together by this single update.
                newItem.Update();
            }
        }
		protected void DisplayWebs()
		{
			using (SPSite site = new SPSite(SPContext.Current.Site.Url))
            {
                    cbWebs.Items.Clear();
                    foreach (SPWeb subWeb in site.AllWebs)
                    {
                        // Each web yielded by AllWebs is disposed once its entry has been added.
                        using (subWeb)
                        {
							// The server-relative URL is shown to the user, and the web ID is
							// stored as the value that DisplayLibraries and BtnSubmit turn back
							// into a Guid.
							System.Web.UI.WebControls.ListItem subWebItem = new System.Web.UI.WebControls.ListItem(subWeb.ServerRelativeUrl, subWeb.ID.ToString());

							cbWebs.Items.Add(subWebItem);
                        }
					}
            }
		}
}
}
