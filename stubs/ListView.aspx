<%-- Example of the host's part: a list view page, SharePoint's own in a real site, with a SelectItemsAction in its web part. --%>
<%@ Page Language="C#" %>
<%@ Register TagPrefix="wp" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="bla" Namespace="BulkListActions" Assembly="BulkListActions" %>
<html>
<head><title>Documents</title><script src="/_layouts/jquery.js"></script></head>
<body>
<form runat="server">
    <wp:ListViewWebPart ID="lvwp" runat="server" Qualifier="1">
        <bla:SelectItemsAction ID="selectAll" runat="server" Text="Select all" />
        <p><input type="checkbox" name="item1" /> report.txt</p>
        <p><input type="checkbox" name="item2" /> contract.txt</p>
        <p><input type="checkbox" name="item3" /> Plans</p>
    </wp:ListViewWebPart>
</form>
</body>
</html>
