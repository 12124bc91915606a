<%@ Page Language="C#" Inherits="Register" %>
<!DOCTYPE html>
<html>
<head><title>Time Stamp Server - Registration</title></head>
<body>
<form id="form1" runat="server">
    <h1>Registration</h1>
    <p><asp:Label ID="LabelInfo" runat="server" Visible="false" /></p>
    <p><asp:Label ID="LabelEnterRegistrationCode" runat="server" Text="Licence key:" />
    <asp:TextBox ID="TextBoxLicense" runat="server" />
    <asp:Button ID="ButtonRegister" runat="server" Text="Register" OnClick="ButtonRegister_Click" />
    <asp:HyperLink ID="HyperLinkBuy" runat="server" Text="Buy" /></p>
    <p><asp:Button ID="ButtonBack" runat="server" Text="Back" OnClick="ButtonBack_Click" /></p>
</form>
</body>
</html>
