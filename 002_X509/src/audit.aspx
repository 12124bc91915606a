<%@ Page Language="C#" Inherits="Audit" %>
<!DOCTYPE html>
<html>
<head><title>Time Stamp Server - Audit</title></head>
<body>
<form id="form1" runat="server">
    <h1>Audit log</h1>
    <p><asp:Label ID="LabelInfo" runat="server" Visible="false" /></p>
    <p><asp:Button ID="ButtonRefresh" runat="server" Text="Refresh" OnClick="ButtonRefresh_Click" />
    <asp:Button ID="ButtonDownloadCSV" runat="server" Text="Download CSV" OnClick="ButtonDownloadCSV_Click" />
    <asp:Button ID="ButtonReturn" runat="server" Text="Back" OnClick="ButtonReturn_Click" /></p>
    <table>
        <tr><th>No.</th><th>Date</th><th>IP</th><th>Event</th><th>Message</th></tr>
        <asp:Repeater ID="Repeater1" runat="server">
            <ItemTemplate>
                <tr><td><%# Eval("No") %></td><td><%# Eval("Date") %></td><td><%# HttpUtility.HtmlEncode(Eval("IP")) %></td><td><%# Eval("Event") %></td><td><%# HttpUtility.HtmlEncode(Eval("Message")) %></td></tr>
            </ItemTemplate>
        </asp:Repeater>
    </table>
</form>
</body>
</html>
