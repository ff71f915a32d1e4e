<%@ Page Language="C#" Inherits="BulkListActions.Move" %>
<html>
<head><title>Move</title></head>
<body>
<form runat="server">
    <p>Destination web:</p>
    <asp:RadioButtonList ID="cbWebs" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DisplayLibraries" />
    <p>Destination library:</p>
    <asp:DropDownList ID="ddlDestination" runat="server" />
    <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="BtnSubmit_Click" />
    <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="BtnCancel_Click" />
</form>
</body>
</html>
