<%@ Page Language="C#" Inherits="BulkListActions.UpdateMetadata" %>
<html>
<head><title>Update metadata</title></head>
<body>
<form runat="server">
    <asp:Literal ID="litMessages" runat="server" />
    <asp:Panel ID="inputForm" runat="server">
        <asp:Panel ID="pnlMetadata" runat="server" />
        <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="BtnSubmit_Click" />
        <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="BtnCancel_Click" />
    </asp:Panel>
</form>
</body>
</html>
