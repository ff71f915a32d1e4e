// Stand-in for the SharePoint host's page bases, field controls and list view web part:
// not SharePoint, only the members that src/ calls, over the site file of SharePoint.cs.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode { Display, Edit }

    public class LayoutsPageBase : Page
    {
        public SPWeb Web => SPContext.Current.Web;
        public new SPSite Site => SPContext.Current.Site;
    }

    public abstract class FieldMetadata : Control
    {
        public SPControlMode ControlMode { get; set; }
        public int ItemId { get; set; }
        public Guid ListId { get; set; }
        public string FieldName { get; set; }
        public SPContext ItemContext { get; set; }
        public SPContext RenderContext { get; set; }
        public SPField Field => ItemContext.Web.Lists[ListId].Fields.GetFieldByInternalName(FieldName);
    }

    /// <summary>Renders the field's title.</summary>
    public class FieldLabel : FieldMetadata
    {
        protected override void Render(HtmlTextWriter writer) => writer.WriteEncodedText(Field.Title);
    }

    /// <summary>The item's value of the field: in Edit mode an edit box, whose posted text Value gives back.</summary>
    public class FormField : FieldMetadata, IPostBackDataHandler
    {
        string posted;
        public object Value => posted ?? ItemContext.Web.Lists[ListId].Items.Cast<SPListItem>().First(i => i.ID == ItemId)[FieldName];

        protected override void Render(HtmlTextWriter writer)
        {
            if (ControlMode != SPControlMode.Edit) { writer.WriteEncodedText(Convert.ToString(Value)); return; }
            writer.Write("<input type=\"text\" id=\"" + ClientID + "\" name=\"" + UniqueID + "\" value=\""
                + HttpUtility.HtmlAttributeEncode(Convert.ToString(Value)) + "\" />");
        }
        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            posted = postCollection[postDataKey];
            return false;
        }
        public void RaisePostDataChangedEvent() { }
    }
}

namespace Microsoft.SharePoint.ApplicationPages
{
    public class WebAdminPageBase : WebControls.LayoutsPageBase { }
}

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>Renders its children inside the element of id "WebPart" + Qualifier.</summary>
    public class ListViewWebPart : Control
    {
        public string Qualifier { get; set; }
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div id=\"WebPart" + Qualifier + "\">");
            RenderChildren(writer);
            writer.Write("</div>");
        }
    }
}
