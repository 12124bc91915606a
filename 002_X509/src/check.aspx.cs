/*
 * Generates a time-stamping certificate and key pair as a password-protected PFX from the form,
 * stores it under the PFX folder with a random name and offers it for download. The generate click
 * runs CheckConfiguration, then CreateTSACertificate, writes the file and puts its name in the
 * download button's CommandArgument, which the download click reads on a later postback. With the
 * default box checked, it also repoints the saved TSA settings at the new file, rewrites the
 * public TSA certificate file and logs the change. Page_Load requires the login cookie and keeps
 * the referring page in view state for Cancel. Changing the key algorithm refills the key size
 * list, whose indexes CreateTSACertificate maps to sizes.
 */
using System;
using X509;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.IO;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

public partial class CreateCertificate : System.Web.UI.Page
{
    /// <summary>
    /// Kept in view state so it survives postbacks; a missing entry reads as empty, which sends
    /// Cancel to the main page.
    /// </summary>
    private string prevPage
    {
        get { return ViewState["prevPage"] as string ?? string.Empty; }
        set { ViewState["prevPage"] = value; }
    }

    /// <summary>
    /// Throws the message that the generate click shows; only the common name, a whole-number
    /// period and the password are required, and the other subject fields are optional.
    /// </summary>
    private void CheckConfiguration()
    {
        if (string.IsNullOrEmpty(CN.Text))
        {
            throw new Exception("TSA Server Name field cannot be empty.");
        }

        try
        {
            // Only the format is checked and the value is discarded: "abc", an empty box or a
            // number beyond int range fails, while zero or a negative number passes and is parsed
            // again in CreateTSACertificate.
            int.Parse(TextBoxPeriod.Text);
        }
        catch
        {
            throw new Exception("Invalid numeric parameter for Validity Period.");
        }

        if (string.IsNullOrEmpty(Password.Text))
        {
            throw new Exception("PFX password field cannot be empty.");
        }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            if (!Helper.ReadLoginCookie(Request))
            {
                // Ending the response keeps the postback's button events from running.
                Response.Redirect(Helper._PAGE_LOGIN_, true);
                return;
            }

            // Read only on the first request, because on a postback the referrer is this page
            // itself.
            if (!IsPostBack)
            {
                // UrlReferrer is null when the browser sent no Referer header; the resulting
                // exception is swallowed and prevPage stays empty.
                try { this.prevPage = Request.UrlReferrer.ToString(); }
                catch { }
            }
        }
        catch (System.Threading.ThreadAbortException)
        {
            // The login redirect's end of the response: Mono does not always raise it again after a
            // catch, and the postback's button events would then run.
            throw;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Every setting is read straight from the form, and any failure, including one inside the
    /// generator, is replaced by one generic message, so the cause is not shown to the user. The
    /// returned bytes are the PFX protected by Password.Text.
    /// </summary>
    private byte[] CreateTSACertificate()
    {
        try
        {
            X509CertificateGenerator certificateGenerator = new X509CertificateGenerator("YOUR_LICENSE_KEY");

            certificateGenerator.AddToSubject(SubjectType.CommonName, CN.Text.Trim());
            // Optional subject parts are added only when non-blank after trimming, in the order O,
            // OU, E, C after the common name.
            if (!string.IsNullOrEmpty(O.Text.Trim()))
            {
                certificateGenerator.AddToSubject(SubjectType.Organization, O.Text.Trim());
            }
            if (!string.IsNullOrEmpty(OU.Text.Trim()))
            {
                certificateGenerator.AddToSubject(SubjectType.OrganizationalUnit, OU.Text.Trim());
            }
            if (!string.IsNullOrEmpty(E.Text.Trim()))
            {
                certificateGenerator.AddToSubject(SubjectType.EmailAddress, E.Text.Trim());
            }
            if (!string.IsNullOrEmpty(C.Text.Trim()))
            {
                certificateGenerator.AddToSubject(SubjectType.CountryCode, C.Text.Trim());
            }
            // The period unit list gives days, months or years by index 0, 1 or 2; a period of 3
            // with index 1 ends three calendar months after ValidFrom. Any other index leaves
            // ValidTo as the generator has it.
            certificateGenerator.ValidFrom = System.DateTime.Now;
            if (this.DropDownListPeriod.SelectedIndex == 0)
            {
                certificateGenerator.ValidTo = certificateGenerator.ValidFrom.AddDays(int.Parse(TextBoxPeriod.Text));
            }
            if (this.DropDownListPeriod.SelectedIndex == 1)
            {
                certificateGenerator.ValidTo = certificateGenerator.ValidFrom.AddMonths(int.Parse(TextBoxPeriod.Text));
            }
            if (this.DropDownListPeriod.SelectedIndex == 2)
            {
                certificateGenerator.ValidTo = certificateGenerator.ValidFrom.AddYears(int.Parse(TextBoxPeriod.Text));
            }
            // The algorithm is chosen by the list item's text, which must match exactly; the key
            // size indexes follow the lists filled in
            // DropDownListKeyAlgorithm_SelectedIndexChanged, with RSA indexes 0 to 3 meaning 1024,
            // 2048, 4096 and 8192 bits.
            if (DropDownListKeyAlgorithm.Text == "RSA")
            {
                certificateGenerator.KeyAlgorithm = KeyAlgorithm.RSA;
                if (DropDownListKeySize.SelectedIndex == 0)
                {
                    certificateGenerator.KeySize = KeySize.RSA1024;
                }
                if (DropDownListKeySize.SelectedIndex == 1)
                {
                    certificateGenerator.KeySize = KeySize.RSA2048;
                }
                if (DropDownListKeySize.SelectedIndex == 2)
                {
                    certificateGenerator.KeySize = KeySize.RSA4096;
                }
                if (DropDownListKeySize.SelectedIndex == 3)
                {
                    certificateGenerator.KeySize = KeySize.RSA8192;
                }
                // Hash list indexes 0 to 3 pick SHA-1, SHA-256, SHA-384 and SHA-512 for the RSA
                // signature.
                if (DropDownListSHAAlgorithm.SelectedIndex == 0)
                {
                    certificateGenerator.SignatureAlgorithm = SignatureAlgorithm.RSA_SHA1;
                }
                if (DropDownListSHAAlgorithm.SelectedIndex == 1)
                {
                    certificateGenerator.SignatureAlgorithm = SignatureAlgorithm.RSA_SHA256;
                }
                if (DropDownListSHAAlgorithm.SelectedIndex == 2)
                {
                    certificateGenerator.SignatureAlgorithm = SignatureAlgorithm.RSA_SHA384;
                }
                if (DropDownListSHAAlgorithm.SelectedIndex == 3)
                {
                    certificateGenerator.SignatureAlgorithm = SignatureAlgorithm.RSA_SHA512;
                }
            }
            if (DropDownListKeyAlgorithm.Text == "Elliptic Curves")
            {
                certificateGenerator.KeyAlgorithm = KeyAlgorithm.ECC;
                // Curve indexes 0 to 2 match the list items 192, 239 and 256.
                if (DropDownListKeySize.SelectedIndex == 0)
                {
                    certificateGenerator.KeySize = KeySize.ECNistP192;
                }
                if (DropDownListKeySize.SelectedIndex == 1)
                {
                    certificateGenerator.KeySize = KeySize.ECNistP239;
                }
                if (DropDownListKeySize.SelectedIndex == 2)
                {
                    certificateGenerator.KeySize = KeySize.ECNistP256;
                }
                // The signature algorithm names the key's curve: SHA1 is offered on P-192 only, every
                // other choice signs with SHA256.
                if (DropDownListKeySize.SelectedIndex == 0 && DropDownListSHAAlgorithm.SelectedIndex == 0)
                {
                    certificateGenerator.SignatureAlgorithm = SignatureAlgorithm.ECDSA_SHA1_P192;
                }
                if (DropDownListKeySize.SelectedIndex == 0 && DropDownListSHAAlgorithm.SelectedIndex != 0)
                {
                    certificateGenerator.SignatureAlgorithm = SignatureAlgorithm.ECDSA_SHA256_P192;
                }
                if (DropDownListKeySize.SelectedIndex == 1)
                {
                    certificateGenerator.SignatureAlgorithm = SignatureAlgorithm.ECDSA_SHA256_P239;
                }
                if (DropDownListKeySize.SelectedIndex == 2)
                {
                    certificateGenerator.SignatureAlgorithm = SignatureAlgorithm.ECDSA_SHA256_P256;
                }
            }

            // RFC 3161 requires a TSA certificate to carry the time-stamping extended key usage
            // marked critical; key usage is limited to digital signature, also critical.
            certificateGenerator.Extensions.AddKeyUsage(CertificateKeyUsage.DigitalSignature);
            certificateGenerator.Extensions.KeyUsageIsCritical = true;
            certificateGenerator.Extensions.AddEnhancedKeyUsage(CertificateEnhancedKeyUsage.TimeStamping);
            certificateGenerator.Extensions.EnhancedKeyUsageIsCritical = true;

            // The same password protects the PFX and is later saved with the settings when this
            // becomes the default certificate.
            return certificateGenerator.GenerateCertificate(Password.Text);
        }
        catch
        {
            throw new Exception("Error generating the time stamping certificate.");
        }
    }

    /// <summary>
    /// Validation runs before anything is written, so an invalid form leaves no file behind; an
    /// exception in any step ends the click with its message in LabelInfo.
    /// </summary>
    protected void ButtonGenerateCertificate_Click(object sender, EventArgs e)
    {
        try
        {
            this.CheckConfiguration();

            // GetRandomFileName gives a name like "k3j2h1gf.q2w"; dropping its extension and
            // adding ".pfx" yields "k3j2h1gf.pfx".
            string pfxFileName = System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetRandomFileName()) + ".pfx";

            // create PFX file
            System.IO.File.WriteAllBytes(Server.MapPath(Helper._PFX_PATH_ + pfxFileName), CreateTSACertificate());

            // The file name travels in CommandArgument, which view state carries to the download
            // click.
            ButtonDownloadCertificate.Visible = true;
            ButtonDownloadCertificate.CommandArgument = pfxFileName;

            // The current settings are read first, so that only the certificate location, file
            // name and password change when they are saved again.
            if (CheckBoxSaveAsDefaultCertificate.Checked)
            {
                // save certificate configuration in configuration file
                TSASettings tsaSettings = new TSASettings();
                tsaSettings.ReadConfiguration();
                tsaSettings.CertificateLocation = DigitalCertificateLocation.pfxFile;
                tsaSettings.PFXFileName = pfxFileName;
                tsaSettings.PFXPassword = Password.Text;
                tsaSettings.SaveConfiguration();

                // rewrite TSA public key; a failure is shown instead of the success
                try
                {
                    // Runs after SaveConfiguration and reads the PFX back by the saved name.
                    // RawData is the DER certificate without the private key, and MachineKeySet
                    // places the imported key in the machine key store rather than the user's.
                    System.IO.File.WriteAllBytes(Server.MapPath(Helper._TSA_CERTIFICATE_), new X509Certificate2(System.IO.File.ReadAllBytes(Server.MapPath(Helper._PFX_PATH_ + tsaSettings.PFXFileName)), tsaSettings.PFXPassword, X509KeyStorageFlags.MachineKeySet).RawData);
                }
                catch (Exception ex)
                {
                    // The settings are already saved at this point; the thrown message replaces
                    // the success text, and the log entry below is skipped.
                    throw new Exception("The public TSA certificate cannot be written: " + ex.Message);
                }

                // add log entry
                Log.WriteLog(Log._TSA_CERTIFICATE_CREATED, "The TSA certificate was changed with: " + Helper.GetTSACertificateDetails(), GetIP());
            }

            Helper.ShowMessage(LabelInfo, false, "Time Stamping certificate was generated succesfully.");
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, ex.Message);
            return;
        }
    }

    private string GetIP()
    {
        try
        {
            return Request.UserHostAddress;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The file is sent under the fixed name TSAServerCertificate.pfx whatever its stored random
    /// name is; Response.End raises ThreadAbortException, which the empty catch absorbs along with
    /// any other failure.
    /// </summary>
    protected void ButtonDownloadCertificate_Click(object sender, EventArgs e)
    {
        try
        {
            Response.ContentType = "Security Certificate";
            Response.AppendHeader("Content-Disposition", "attachment;filename=TSAServerCertificate.pfx");
            Response.TransmitFile(Server.MapPath(Helper._PFX_PATH_ + ButtonDownloadCertificate.CommandArgument));
            Response.Flush(); Response.SuppressContent = true; // Mono goes on rendering the page after End
            Response.End();
        }
        catch { }
    }

    /// <summary>
    /// Response.Redirect ends the response with a ThreadAbortException, which the empty catch takes
    /// in.
    /// </summary>
    protected void ButtonCancel_Click(object sender, EventArgs e)
    {
        try
        {
            if (!string.IsNullOrEmpty(prevPage))
            {
                Response.Redirect(prevPage);
            }
            else
            {
                Response.Redirect(Helper._PAGE_MAIN_);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Item order must match the index mapping in CreateTSACertificate; the defaults are 2048 bits
    /// for RSA and the 256 curve.
    /// </summary>
    protected void DropDownListKeyAlgorithm_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (DropDownListKeyAlgorithm.Text == "RSA")
        {
            DropDownListKeySize.Items.Clear();
            DropDownListKeySize.Items.Add("1024");
            DropDownListKeySize.Items.Add("2048");
            DropDownListKeySize.Items.Add("4096");
            DropDownListKeySize.Items.Add("8192");
            DropDownListKeySize.SelectedIndex = 1;
        }
        if (DropDownListKeyAlgorithm.Text == "Elliptic Curves")
        {
            DropDownListKeySize.Items.Clear();
            DropDownListKeySize.Items.Add("192");
            DropDownListKeySize.Items.Add("239");
            DropDownListKeySize.Items.Add("256");
            DropDownListKeySize.SelectedIndex = 2;
        }
    }
}
