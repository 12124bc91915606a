using System;
using System.IO;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

/// <summary>
/// Admin login. After "Create admin account" the first password given becomes the admin password
/// (its Helper.PasswordHash, encrypted, in Helper._ADM_PASSWD_); later logins must give it.
/// </summary>
public class Login : System.Web.UI.Page
{
    protected HtmlForm form1;
    protected Label LabelInfo;
    protected TextBox TextBoxPassword;
    protected Button ButtonLogin;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack && !File.Exists(Server.MapPath(Helper._ADM_PASSWD_)))
            Helper.ShowMessage(LabelInfo, false, "Enter the password of the new admin account.");
    }

    protected void ButtonLogin_Click(object sender, EventArgs e)
    {
        try
        {
            if (String.IsNullOrEmpty(TextBoxPassword.Text))
            {
                Helper.ShowMessage(LabelInfo, true, "Password cannot be empty.");
                return;
            }

            string passwordFile = Server.MapPath(Helper._ADM_PASSWD_);
            string passwordHash = Helper.PasswordHash(TextBoxPassword.Text);
            if (!File.Exists(passwordFile))
            {
                File.WriteAllBytes(passwordFile, Helper.Encrypt(Helper._GENERAL_PASSWD_, passwordHash));
            }
            else if (Helper.Decrypt(Helper._GENERAL_PASSWD_, File.ReadAllBytes(passwordFile)) != passwordHash)
            {
                Helper.ShowMessage(LabelInfo, true, "Invalid password.");
                return;
            }

            Helper.WriteLoginCookie(Response, passwordHash, true);
            Response.Redirect(Helper._PAGE_MAIN_, false);
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, "Login error: " + ex.Message);
        }
    }
}
