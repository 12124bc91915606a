<%@ Page Language="C#" Inherits="Verify" %>
<!DOCTYPE html>
<html>
<head><title>Time Stamp Server - Verify a time stamp</title></head>
<body>
<form id="form1" runat="server" enctype="multipart/form-data">
    <h1>Verify a time stamp</h1>
    <p><asp:Label ID="LabelInfo" runat="server" Visible="false" /></p>
    <p>Time stamp response (.tsr) or token: <asp:FileUpload ID="FileUploadTSR" runat="server" />
    <asp:Button ID="ButtonVerify" runat="server" Text="Verify" OnClick="ButtonVerify_Click" /></p>
    <p><asp:Label ID="LabelFileTsrData" runat="server" /></p>
    <p><asp:LinkButton ID="LinkButtonTSACertificate" runat="server" Text="TSA certificate" Visible="false" OnClick="LinkButtonTSACertificate_Click" /></p>
    <asp:HiddenField ID="HiddenFieldTSA" runat="server" />
    <p><asp:Button ID="ButtonCancel" runat="server" Text="Back" OnClick="ButtonCancel_Click" /></p>
</form>
</body>
</html>
