<%@ Page Language="C#" Inherits="Default" %>
<!DOCTYPE html>
<html>
<head><title>Time Stamp Server</title></head>
<body>
<form id="form1" runat="server">
    <h1>Time Stamp Server</h1>
    <p><asp:Label ID="LabelInfo" runat="server" Visible="false" /></p>
    <p>Licence: <asp:Label ID="LabelLicensing" runat="server" /></p>
    <asp:Panel ID="PanelRegistered" runat="server" Visible="false">
        <p><asp:Label ID="LabelRegistered" runat="server" Text="The Time Stamp Server is not registered." />
        <asp:Button ID="ButtonRegister" runat="server" Text="Register" OnClick="ButtonRegister_Click" />
        <asp:HyperLink ID="HyperLinkBuy" runat="server" Text="Buy" /></p>
    </asp:Panel>
    <p>Server version: <asp:Label ID="LabelServerVersion" runat="server" /></p>
    <p>Time stamping address: <asp:HyperLink ID="HyperLinkServerAddress" runat="server" /></p>
    <p>Issued time stamps: <asp:Label ID="LabelNoOfIssuedTimestamps" runat="server" /></p>
    <ul>
        <li><asp:HyperLink ID="HyperLink1" runat="server" NavigateUrl="configuration.aspx" Text="Configuration" /></li>
        <li><asp:HyperLink ID="HyperLink2" runat="server" NavigateUrl="Verify.aspx" Text="Verify a time stamp" /></li>
        <li><asp:HyperLink ID="HyperLink3" runat="server" NavigateUrl="ApplyTimestamp.aspx" Text="Apply a time stamp" /></li>
        <li><asp:HyperLink ID="HyperLink5" runat="server" NavigateUrl="audit.aspx" Text="Audit log" /></li>
        <li><asp:HyperLink ID="HyperLinkDownloadCert" runat="server" NavigateUrl="TSACertificate.cer" Text="Download the TSA certificate" /></li>
    </ul>
    <asp:Button ID="ButtonLogout" runat="server" Text="Logout" OnClick="ButtonLogout_Click" />
</form>
</body>
</html>
