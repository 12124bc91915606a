<%@ Page Language="C#" Inherits="Login" %>
<!DOCTYPE html>
<html>
<head><title>Time Stamp Server - Login</title></head>
<body>
<form id="form1" runat="server">
    <h1>Administrator login</h1>
    <p><asp:Label ID="LabelInfo" runat="server" Visible="false" /></p>
    <p>Password: <asp:TextBox ID="TextBoxPassword" runat="server" TextMode="Password" />
    <asp:Button ID="ButtonLogin" runat="server" Text="Login" OnClick="ButtonLogin_Click" /></p>
</form>
</body>
</html>
