<%@ Page Language="C#" Inherits="CreateCertificate" %>
<!DOCTYPE html>
<html>
<head><title>Time Stamp Server - Create a TSA certificate</title></head>
<body>
<form id="form1" runat="server">
    <h1>Create a time stamping certificate</h1>
    <p><asp:Label ID="LabelInfo" runat="server" Visible="false" />
    <asp:Button ID="ButtonDownloadCertificate" runat="server" Text="Download" Visible="false" OnClick="ButtonDownloadCertificate_Click" /></p>
    <p>TSA name (CN): <asp:TextBox ID="CN" runat="server" /></p>
    <p>Organization (O): <asp:TextBox ID="O" runat="server" /></p>
    <p>Organizational unit (OU): <asp:TextBox ID="OU" runat="server" /></p>
    <p>E-mail (E): <asp:TextBox ID="E" runat="server" /></p>
    <p>Country (C): <asp:TextBox ID="C" runat="server" /></p>
    <p>Validity: <asp:TextBox ID="TextBoxPeriod" runat="server" Text="1" />
    <asp:DropDownList ID="DropDownListPeriod" runat="server">
        <asp:ListItem>Days</asp:ListItem>
        <asp:ListItem>Months</asp:ListItem>
        <asp:ListItem Selected="True">Years</asp:ListItem>
    </asp:DropDownList></p>
    <p>Key: <asp:DropDownList ID="DropDownListKeyAlgorithm" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownListKeyAlgorithm_SelectedIndexChanged">
        <asp:ListItem>RSA</asp:ListItem>
        <asp:ListItem>Elliptic Curves</asp:ListItem>
    </asp:DropDownList>
    <asp:DropDownList ID="DropDownListKeySize" runat="server">
        <asp:ListItem>1024</asp:ListItem>
        <asp:ListItem Selected="True">2048</asp:ListItem>
        <asp:ListItem>4096</asp:ListItem>
        <asp:ListItem>8192</asp:ListItem>
    </asp:DropDownList></p>
    <p>Hash: <asp:DropDownList ID="DropDownListSHAAlgorithm" runat="server">
        <asp:ListItem>SHA1</asp:ListItem>
        <asp:ListItem Selected="True">SHA256</asp:ListItem>
        <asp:ListItem>SHA384</asp:ListItem>
        <asp:ListItem>SHA512</asp:ListItem>
    </asp:DropDownList></p>
    <p>PFX password: <asp:TextBox ID="Password" runat="server" TextMode="Password" /></p>
    <p><input type="checkbox" id="CheckBoxSaveAsDefaultCertificate" runat="server" /> Save as the default TSA certificate</p>
    <p><asp:Button ID="ButtonGenerateCertificate" runat="server" Text="Generate" OnClick="ButtonGenerateCertificate_Click" />
    <asp:Button ID="ButtonCancel" runat="server" Text="Cancel" OnClick="ButtonCancel_Click" /></p>
</form>
</body>
</html>
