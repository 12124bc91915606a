<%@ Page Language="C#" Inherits="SelectTSACertificate" %>
<!DOCTYPE html>
<html>
<head><title>Time Stamp Server - Select the TSA certificate</title></head>
<body>
<form id="form1" runat="server" enctype="multipart/form-data">
    <h1>Time stamping certificate</h1>
    <p><asp:Label ID="LabelProcessType" runat="server" /></p>
    <p><asp:Label ID="LabelInfo" runat="server" Visible="false" /></p>
    <p><input type="radio" id="RadioButtonMSStore" name="CertificateSource" runat="server" onclick="this.form.submit();" onserverchange="RadioButtonCertificate_CheckedChanged" /> Microsoft certificate store
    <input type="radio" id="RadioButtonPFX" name="CertificateSource" runat="server" onclick="this.form.submit();" onserverchange="RadioButtonCertificate_CheckedChanged" /> PFX file
    <input type="radio" id="RadioButtonPKCS11" name="CertificateSource" runat="server" onclick="this.form.submit();" onserverchange="RadioButtonCertificate_CheckedChanged" /> PKCS#11 device</p>
    <asp:Panel ID="PanelCertificateStore" runat="server">
        <p>Store: <asp:DropDownList ID="DropDownListStore" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownListStore_SelectedIndexChanged">
            <asp:ListItem>Current User</asp:ListItem>
            <asp:ListItem>Local Machine</asp:ListItem>
        </asp:DropDownList></p>
        <p>Certificate: <asp:DropDownList ID="DropDownListCertificate" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownListCertificate_SelectedIndexChanged" /></p>
    </asp:Panel>
    <asp:Panel ID="PanelPFX" runat="server" Visible="false">
        <p>PFX file: <asp:FileUpload ID="FileUploadPFX" runat="server" /></p>
        <p>Password: <asp:TextBox ID="PFXPassword" runat="server" TextMode="Password" />
        <asp:Button ID="ButtonLoadCertificate" runat="server" Text="Load" OnClick="ButtonLoadCertificate_Click" /></p>
    </asp:Panel>
    <asp:Panel ID="PanelPKCS11" runat="server" Visible="false">
        <p>Driver (PKCS#11 module): <asp:TextBox ID="TextBoxDriverPath" runat="server" Columns="60" /></p>
        <p>Slot number: <asp:TextBox ID="TextBoxSlotNumber" runat="server" Text="0" /></p>
        <p>PIN: <asp:TextBox ID="TextBoxPin" runat="server" TextMode="Password" /></p>
        <p>Certificate (.cer): <asp:FileUpload ID="FileUploadCER" runat="server" />
        <asp:Button ID="ButtonTestPKCS11Certificate" runat="server" Text="Test" OnClick="ButtonTestPKCS11Certificate_Click" /></p>
    </asp:Panel>
    <asp:Label ID="LabelInfoCertificate" runat="server" />
    <p><asp:Button ID="ButtonSaveConfig" runat="server" Text="Save" OnClick="ButtonSaveConfig_Click" />
    <asp:Button ID="ButtonCancel" runat="server" Text="Cancel" OnClick="ButtonCancel_Click" /></p>
</form>
</body>
</html>
