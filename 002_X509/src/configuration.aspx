<%@ Page Language="C#" Inherits="Configuration" %>
<!DOCTYPE html>
<html>
<head><title>Time Stamp Server - Configuration</title></head>
<body>
<form id="form1" runat="server">
    <h1>Configuration</h1>
    <p><asp:Label ID="LabelInfo" runat="server" Visible="false" /></p>
    <h2>Time stamping certificate</h2>
    <p><asp:Label ID="LabelInfoCertificate" runat="server" /></p>
    <p><asp:Button ID="ButtonSelectTSACertificate" runat="server" Text="Select certificate" OnClick="ButtonSelectTSACertificate_Click" />
    <asp:Button ID="ButtonCreateCertificate" runat="server" Text="Create certificate" OnClick="ButtonCreateCertificate_Click" />
    <asp:Button ID="ButtonRunTest" runat="server" Text="Run test" OnClick="ButtonRunTest_Click" /></p>
    <h2>Time stamp responses</h2>
    <p>Hash algorithm of the response:
    <asp:DropDownList ID="DropDownListHashAlgorithm" runat="server">
        <asp:ListItem>Same as the request</asp:ListItem>
        <asp:ListItem>SHA1</asp:ListItem>
        <asp:ListItem>SHA256</asp:ListItem>
        <asp:ListItem>SHA512</asp:ListItem>
    </asp:DropDownList></p>
    <p>TSA policy OID: <asp:TextBox ID="TextBoxTSAPolicyOID" runat="server" /></p>
    <p><input type="checkbox" id="CheckBoxRejectRequestsWithDifferentPolicyID" runat="server" /> Reject requests with a different policy OID</p>
    <p><input type="checkbox" id="CheckBoxSetOrdering" runat="server" /> Set ordering</p>
    <p><input type="checkbox" id="CheckBoxRequireNonce" runat="server" /> Require a nonce</p>
    <p><input type="checkbox" id="CheckBoxIncludeWholeChain" runat="server" /> Include the whole certificate chain</p>
    <p><input type="checkbox" id="CheckBoxEssCertId" runat="server" /> Include ESSCertIDv2 (SHA-256) instead of ESSCertID</p>
    <p><input type="checkbox" id="CheckBoxQcStatements" runat="server" /> Include qcStatements (qualified time stamp)</p>
    <p><input type="checkbox" id="CheckBoxNotEncodeAsBase64" runat="server" /> Do not encode Authenticode responses as Base64</p>
    <p><input type="checkbox" id="CheckBoxSetAccuracy" runat="server" onclick="this.form.submit();" onserverchange="CheckBoxAccuracy_CheckedChanged" /> Set accuracy:
    <asp:TextBox ID="TextBoxSecs" runat="server" Columns="6" /> seconds
    <asp:TextBox ID="TextBoxMillis" runat="server" Columns="6" /> milliseconds
    <asp:TextBox ID="TextBoxMicros" runat="server" Columns="6" /> microseconds</p>
    <h2>Users and logs</h2>
    <p><input type="checkbox" id="CheckBoxAuthentication" runat="server" onclick="this.form.submit();" onserverchange="CheckBoxAuthentication_CheckedChanged" /> Clients must authenticate
    <asp:Button ID="ButtonTSAUsers" runat="server" Text="Users" OnClick="ButtonManageTSAUsers_Click" /></p>
    <p><input type="checkbox" id="CheckBoxLogAllTSAResponses" runat="server" onclick="this.form.submit();" onserverchange="CheckBoxDownloadLog_CheckedChanged" /> Log all TSA responses
    <asp:Button ID="ButtonDownloadTSAResponseLog" runat="server" Text="Download responses log" OnClick="ButtonDownloadTSAResponseLog_Click" /></p>
    <p><asp:Button ID="ButtonSaveConfig" runat="server" Text="Save" OnClick="ButtonSaveConfig_Click" />
    <asp:Button ID="ButtonRestoreDefaults" runat="server" Text="Restore Defaults" OnClick="ButtonRestoreDefaults_Click" />
    <asp:Button ID="ButtonRestoreDefaultsConfirm" runat="server" Text="Confirm" Visible="false" />
    <asp:Button ID="ButtonCreateAdminAccount" runat="server" Text="Create admin account" OnClick="ButtonCreateAdminAccount_Click" />
    <asp:Button ID="ButtonRegister" runat="server" Text="Register" OnClick="ButtonRegister_Click" />
    <asp:Button ID="ButtonBack" runat="server" Text="Back" OnClick="ButtonBack_Click" />
    <asp:Button ID="ButtonLogout" runat="server" Text="Logout" OnClick="ButtonLogout_Click" /></p>
</form>
</body>
</html>
