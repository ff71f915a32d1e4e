using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace BulkListActions
{
    /// <summary>
    /// The check box that stands in a list view web part
    /// and selects or clears all of its items
    /// </summary>
    public class SelectItemsAction : CheckBox
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ListViewWebPart lvwp = Helper.FindListView(this);
            if (lvwp != null) Helper.RegisterScript(Page, ClientID, lvwp);
        }
    }
}
