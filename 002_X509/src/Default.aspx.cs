/*
 * Builds the main administration page. On every load it shows the issued time-stamp counter, the
 * server version and a link to the time-stamp endpoint. It then either labels the site as the
 * online demo or, after confirming the login cookie, shows the license or trial state and the
 * logout button. Errors during loading appear in LabelInfo instead of failing the page. The
 * register and logout buttons only redirect, and logout first rewrites the login cookie.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Security.Cryptography.X509Certificates;

public partial class Default : System.Web.UI.Page
{
    #region Auxiliary methods

    private String GetSiteRoot()
    {
        return Request.Url.GetLeftPart(UriPartial.Path).Replace(Request.AppRelativeCurrentExecutionFilePath.Replace("~/", ""), "");
    }

    #endregion

    #region Events methods

    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            LabelNoOfIssuedTimestamps.Text = Helper.GetTSACounter().ToString();

            LabelServerVersion.Text = Helper._SERVER_VERSION_;

            // Text and NavigateUrl get the same address, so the link shows exactly the endpoint
            // URL that clients post requests to.
            HyperLinkServerAddress.Text = this.GetSiteRoot() + Helper._PAGE_SERVER_ADDRESS_;
            HyperLinkServerAddress.Target = "_blank";
            HyperLinkServerAddress.NavigateUrl = GetSiteRoot() + Helper._PAGE_SERVER_ADDRESS_;

            // The demo site skips the login check, the licensing display and the logout handling
            // entirely.
            if (Helper._ISWebsiteDemoVersion_)
            {
                LabelLicensing.Text = "Online Version";
            }
            else
            {
                if (!Helper.ReadLoginCookie(Request))
                {
                    // Ending the response keeps the postback's button events from running.
                    Response.Redirect(Helper._PAGE_LOGIN_, true);
                    return;
                }

                // displaying the configuration information
                if (Helper.IsRegistered())
                {
                    LabelLicensing.Text = "Registered Version";
                }
                else
                {
                    PanelRegistered.Visible = true;

                    // Only an exact match of the expired text turns red, through HTML placed
                    // inside the label; any other returned text is shown as it is.
                    string expiringInfo = Helper.TrialVerisonIsExpired();
                    if (expiringInfo == "The trial version is expired.")
                    {
                        LabelLicensing.Text = "<font color='red'>" + expiringInfo + "</font>";
                    }
                    else
                    {
                        LabelLicensing.Text = expiringInfo;
                    }
                }

                if (Helper.BypassAuthentication())
                {
                    this.ButtonLogout.Visible = false;
                }
                else
                {
                    this.ButtonLogout.Visible = true;
                }
            }
        }
        catch (System.Threading.ThreadAbortException)
        {
            // The login redirect's end of the response: Mono does not always raise it again after a
            // catch, and the postback's button events would then run.
            throw;
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, ex.Message);
        }
    }

    protected void ButtonRegister_Click(object sender, EventArgs e)
    {
        try
        {
            Response.Redirect(Helper._PAGE_REGISTER_);
        }
        catch
        {
        }
    }

    protected void ButtonLogout_Click(object sender, EventArgs e)
    {
        try
        {
            Helper.WriteLoginCookie(Response, null, false);
            Response.Redirect(Helper._PAGE_LOGIN_);
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, ex.Message);
        }
    }

    #endregion
}
