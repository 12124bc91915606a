/*
 * Shows and changes whether the Time Stamp Server is registered, for a logged-in user only. The
 * registration is one file under the site root holding a serial number encrypted with
 * Helper._GENERAL_PASSWD_. IsRegistered decrypts that file and checks the serial with
 * Helper.IsValidSerialNumber. ButtonRegister_Click runs the same check before writing the file.
 * After a successful write, the page stores a flash message and redirects to itself, so the next
 * Page_Load reports the new state.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Collections;
using System.Security.Cryptography.X509Certificates;

public class Register : System.Web.UI.Page
{
    protected HtmlForm form1;
    protected Label LabelInfo;
    protected Label LabelEnterRegistrationCode;
    protected TextBox TextBoxLicense;
    protected Button ButtonRegister;
    protected HyperLink HyperLinkBuy;
    protected Button ButtonBack;

    /// <summary>
    /// A missing file, or a file whose decrypted text fails the serial check, gives false. Any read
    /// or decrypt failure is rethrown as a new Exception with a "Registration error: " prefix that
    /// keeps only the message. Page_Load then shows that message in LabelInfo.
    /// </summary>
    private bool IsRegistered()
    {
        try
        {
            if (!File.Exists(Server.MapPath(Helper._REGISTRATION_FILE_)))
            {
                return false;
            }
            else 
            {
                string serialNumber = Helper.Decrypt(Helper._GENERAL_PASSWD_, File.ReadAllBytes(Server.MapPath(Helper._REGISTRATION_FILE_)));
                if (Helper.IsValidSerialNumber(serialNumber))
                {
                    return true;
                }
                else 
                {
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            throw new Exception("Registration error: " + ex.Message);
        }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            if (!Helper.ReadLoginCookie(Request))
            {
                // Redirect with endResponse false does not stop this method, so the return is what
                // keeps the registration check from running for a user who is not logged in.
                Response.Redirect(Helper._PAGE_LOGIN_, false);
                return;
            }

            if (this.IsRegistered())
            {
                LabelEnterRegistrationCode.Visible = false; TextBoxLicense.Visible = false; ButtonRegister.Visible = false; HyperLinkBuy.Visible = false;
                Helper.ShowMessage(LabelInfo, false, "Time Stamp Server is registered.");
            }
            else
            {
                Helper.ShowMessage(LabelInfo, true, "Time Stamp Server is NOT registered.");
            }

            // Called after the status text is set, so the flash message stored by
            // ButtonRegister_Click before its redirect is handled on the following request.
            Helper.ShowFlashMessage(this.Context, LabelInfo);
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
            if (String.IsNullOrEmpty(TextBoxLicense.Text))
            {
                Helper.ShowMessage(LabelInfo, true, "License key cannot be empty.");
                return;
            }

            string serial=TextBoxLicense.Text;
            if (Helper.IsValidSerialNumber(serial))
            {
                // The serial is encrypted with the same key IsRegistered decrypts with, and any
                // existing registration file is replaced.
                File.WriteAllBytes(Server.MapPath(Helper._REGISTRATION_FILE_), Helper.Encrypt(Helper._GENERAL_PASSWD_, serial));

                Helper.SetFlashMessage(this.Context, false, "The Time Stamp Server was succesfully registered.");

                // Redirecting to the same URL turns the postback into a fresh GET, whose Page_Load
                // rereads the file and hides the entry controls.
                Response.Redirect(Request.RawUrl, false);
            }
            else
            {
                Helper.ShowMessage(LabelInfo, true, "Invalid license key.");
            }
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, ex.Message);
        }
    }
    protected void ButtonBack_Click(object sender, EventArgs e)
    {
        try
        {
            // This Redirect ends the response, and the empty catch keeps any exception it raises
            // from reaching the page.
            Response.Redirect(Helper._PAGE_MAIN_);
        }
        catch
        {
        }
    }
}
