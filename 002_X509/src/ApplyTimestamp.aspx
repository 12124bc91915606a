<%@ Page Language="C#" Inherits="ApplyTimestamp" %>
<!DOCTYPE html>
<html>
<head><title>Time Stamp Server - Apply a time stamp</title></head>
<body>
<form id="form1" runat="server" enctype="multipart/form-data">
    <h1>Apply a time stamp</h1>
    <p><asp:Label ID="LabelError" runat="server" ForeColor="Red" /></p>
    <p>File: <asp:FileUpload ID="FileUploadTSR" runat="server" />
    <asp:Button ID="ButtonTimestamp" runat="server" Text="Time stamp" OnClick="ButtonApplyTimestamp_Click" /></p>
    <p><asp:Label ID="LabelInfo" runat="server" /></p>
    <p><asp:LinkButton ID="LinkButtonTSACertificate" runat="server" Text="Download the time stamp response" Visible="false" OnClick="LinkButtonDownloadTSAResponse_Click" /></p>
    <asp:HiddenField ID="HiddenFieldTSA" runat="server" />
    <p><asp:Button ID="ButtonCancel" runat="server" Text="Back" OnClick="ButtonCancel_Click" /></p>
</form>
</body>
</html>
