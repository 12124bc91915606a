<%@ Page Language="C#" Inherits="Users" %>
<!DOCTYPE html>
<html>
<head><title>Time Stamp Server - Users</title></head>
<body>
<form id="form1" runat="server">
    <h1>Users</h1>
    <p><asp:Label ID="LabelInfo" runat="server" Visible="false" /></p>
    <h2><asp:Label ID="LabelOperation" runat="server" Text="Add user to the TSA database" /></h2>
    <p>Username: <asp:TextBox ID="TextBoxUsername" runat="server" /></p>
    <p>Password: <asp:TextBox ID="TextBoxPasswd1" runat="server" /></p>
    <p>Maximum number of requests: <asp:TextBox ID="TextBoxMaximumReq" runat="server" Text="10000" />
    <input type="checkbox" id="CheckBoxUnlimitedReq" runat="server" onclick="this.form.submit();" onserverchange="CheckBoxUnlimitedReq_CheckedChanged" /> Unlimited</p>
    <p><input type="checkbox" id="CheckBoxIsActive" runat="server" checked="checked" /> Active</p>
    <p><asp:Button ID="ButtonAddChange" runat="server" Text="Add user" OnClick="ButtonAddUser_Click" />
    <asp:Button ID="ButtonCancelChange" runat="server" Text="Cancel" Visible="false" OnClick="ButtonCancelChange_Click" /></p>
    <table>
        <tr><th>No.</th><th>Username</th><th>Requests</th><th>Maximum</th><th>Creation date</th><th>Active</th><th></th></tr>
        <asp:Repeater ID="Repeater1" runat="server">
            <ItemTemplate>
                <tr><td><%# Eval("No") %></td><td><%# HttpUtility.HtmlEncode(Eval("Username")) %></td><td><%# Eval("Requests") %></td><td><%# Eval("Maximum") %></td><td><%# Eval("Date") %></td><td><%# Eval("IsActive") %></td>
                <td><asp:LinkButton ID="LinkButtonChange" runat="server" Text="Change" CommandName="Change" CommandArgument='<%# Eval("Username") %>' OnClick="LinkButtonChangeUser" />
                <asp:LinkButton ID="LinkButtonDelete" runat="server" Text="Delete" CommandName="Delete" CommandArgument='<%# Eval("Username") %>' OnClick="LinkButtonChangeUser" /></td></tr>
            </ItemTemplate>
        </asp:Repeater>
    </table>
    <p><asp:Button ID="ButtonExportList" runat="server" Text="Export" OnClick="ButtonExportList_Click" />
    <asp:Button ID="ButtonRefresh" runat="server" Text="Refresh" OnClick="ButtonRefresh_Click" />
    <asp:Button ID="ButtonReturn" runat="server" Text="Back" OnClick="ButtonReturn_Click" />
    <asp:Button ID="ButtonLogout" runat="server" Text="Logout" OnClick="ButtonLogout_Click" /></p>
</form>
</body>
</html>
