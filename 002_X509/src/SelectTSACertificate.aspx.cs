/*
 * Lets a logged-in user choose the certificate the time-stamping service signs with, from three
 * sources: a personal store of the current user or local machine, an uploaded PFX file, or a
 * PKCS#11 device paired with an uploaded public .cer file. On the first request the saved settings
 * are read back into the form. After that, each handler refreshes the chosen source, and
 * GetCertInfo shows the certificate's details and uses TspUtil.ValidateCertificate to decide
 * whether saving is allowed. Uploaded files are written under a random name. That name, with the
 * password or PIN, is carried across postbacks in the CommandArgument and CommandName of
 * ButtonSaveConfig and ButtonTestPKCS11Certificate until SaveConfiguration stores them and writes
 * the public certificate to a fixed path.
 */
using System;
using X509;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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

public class SelectTSACertificate : System.Web.UI.Page
{
    /// <summary>
    /// Only GetCertificates fills this field, and it is not kept between requests, because each
    /// postback gets a new page object. Every handler that indexes it therefore calls
    /// GetCertificates first, directly or through SelectCertificateStore. It stays null when that
    /// call fails on a fresh page.
    /// </summary>
    X509Certificate2Collection certificates;

    protected HtmlForm form1;
    protected Label LabelInfo;
    protected Label LabelInfoCertificate;
    protected Label LabelProcessType;
    /// <summary>
    /// The three radio buttons choose the certificate source. SetCertificateInterface,
    /// LoadConfiguration and SaveConfiguration each test them one after another, so exactly one is
    /// expected to be checked.
    /// </summary>
    protected HtmlInputRadioButton RadioButtonPFX;
    protected HtmlInputRadioButton RadioButtonMSStore;
    protected HtmlInputRadioButton RadioButtonPKCS11;
    protected Panel PanelPFX;
    protected FileUpload FileUploadPFX;
    protected TextBox PFXPassword;
    protected Button ButtonLoadCertificate;
    protected Panel PanelCertificateStore;
    protected DropDownList DropDownListStore;
    protected DropDownList DropDownListCertificate;
    protected Panel PanelPKCS11;
    protected TextBox TextBoxDriverPath;
    protected TextBox TextBoxSlotNumber;
    protected TextBox TextBoxPin;
    protected FileUpload FileUploadCER;
    protected Button ButtonTestPKCS11Certificate;
    protected Button ButtonCancel;
    protected Button ButtonSaveConfig;

    private string prevPage
    {
        // Holds the referrer of the first GET in view state, so it survives postbacks. It is empty
        // when none was recorded, and Cancel then goes to the main page.
        get { return this.ViewState["prevPage"] as string ?? string.Empty; }
        set { this.ViewState["prevPage"] = value; }
    }

    /*Get the X509Certificate2 certificates from Local Computer or Local User Windows store.
     */
    private void GetCertificates()
    {
        // Created empty so the finally block has an object to close even when choosing or opening
        // the real store throws.
        X509Store storeOpen = new X509Store();

        try
        {
            StoreLocation store = StoreLocation.CurrentUser;
            // Index 0 of DropDownListStore means the current user's store and index 1 the local
            // machine. SaveConfiguration stores this index as a string and LoadConfiguration
            // parses it back.
            if (DropDownListStore.SelectedIndex == 1)
            {
                store = StoreLocation.LocalMachine;
            }

            storeOpen = new X509Store(StoreName.My, store);
            // OpenExistingOnly makes Open throw rather than create a missing store. The error is
            // shown in LabelInfo and certificates keeps its previous value.
            storeOpen.Open(OpenFlags.OpenExistingOnly);

            // DropDownListCertificate is filled in this collection's order, and handlers map the
            // list's SelectedIndex back into a freshly read collection. Both rely on the store
            // enumerating the same certificates in the same order across requests.
            certificates = storeOpen.Certificates.Find(
                X509FindType.FindBySubjectName, "", false);
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, "Certificate selection error: " + ex.Message);
        }
        finally
        {
            storeOpen.Close();
        }
    }

    /// <summary>
    /// Refills the certificate list for the selected store and shows the first certificate's
    /// details. On an empty store it disables saving instead.
    /// </summary>
    private void SelectCertificateStore()
    {
        try
        {
            LabelInfo.Visible = false;

            DropDownListCertificate.Items.Clear();
            LabelInfoCertificate.Text = string.Empty;

            this.GetCertificates();

            if (certificates.Count == 0)
            {
                ButtonSaveConfig.Enabled = false;
                LabelInfoCertificate.Text = "<font color='#dc3545'><b>No certificates was found on this certificate store.</b></font>";
            }
            else
            {
                // Enabled here, but GetCertInfo below turns it off again if the first certificate
                // fails the time-stamping check, so the final state follows that check.
                ButtonSaveConfig.Enabled = true;

                X509Certificate2Enumerator et;
                for (et = certificates.GetEnumerator(); et.MoveNext(); )
                {
                    X509Certificate2 certificate = et.Current;
                    // Only the subject is listed, so two certificates with the same subject appear
                    // as entries told apart solely by position.
                    DropDownListCertificate.Items.Add(certificate.Subject);
                }

                LabelInfoCertificate.Text = GetCertInfo(certificates[0], "The certificate is on Microsoft Store");
            }
        } catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, "Certificate error: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns an HTML block describing the certificate. As a side effect it sets LabelInfo and
    /// ButtonSaveConfig.Enabled from the time-stamping check, so every caller that shows a
    /// certificate also decides whether it can be saved.
    /// </summary>
    private string GetCertInfo(X509Certificate2 certificate, string location)
    {
        string tooltip = "<font color='darkgrey'><b>Certificate location: </b>" + location;

        tooltip = tooltip + "<br><b>Certificate subject: </b>" + HttpUtility.HtmlEncode(certificate.Subject);

        tooltip = tooltip + "<br><b>Serial number: </b>" + certificate.SerialNumber;

        tooltip = tooltip + "<br><b>Thumbprint: </b>" + certificate.Thumbprint;

        tooltip = tooltip + "<br><b>Valid from </b>" + certificate.NotBefore.ToShortDateString() + "<b> to </b>" + certificate.NotAfter.ToShortDateString();

        // The provider line is added only when a private key is reachable through a CSP.
        string csp = this.CSPName(certificate);
        if (!String.IsNullOrEmpty(csp))
        {
            tooltip = tooltip + "<br><b>Certificate service provider: </b>" + csp;
        }

        tooltip += "</font>";

        try
        {
            // The subject is HTML-encoded above; the other fields are hex, dates or fixed text.
            TspUtil.ValidateCertificate(new X509CertificateParser().ReadCertificate(certificate.RawData));
            // Reached only when the BouncyCastle validation above returned without throwing.
            // Converting through RawData gives that library its own parsed form of the same DER
            // bytes.
            Helper.ShowMessage(LabelInfo, false, "The selected certificate can be used for Timestamping.");
            ButtonSaveConfig.Enabled = true;
        }
        catch (Exception ex)
        { 
            // Any exception, from parsing or from validation, ends here and keeps saving blocked.
            Helper.ShowMessage(LabelInfo, true, "The selected certificate cannot be used for Timestamping: " + ex.Message);
            ButtonSaveConfig.Enabled = false;
        }

        return "<h5>Certificate Information</h5><p><i>" + tooltip + "</i></p>";
    }

    /// <summary>
    /// Name of certificate provider.
    /// </summary>
    /// <param name="cert">The cert.</param>
    /// <returns></returns>
    private string CSPName(X509Certificate2 cert)
    {
        // The result is null when there is no private key or the key is not an
        // RSACryptoServiceProvider. In the second case the as-cast yields null and the member
        // access throws, which the catch turns into null.
        try
        {
            if (cert.HasPrivateKey)
            {
                return (cert.PrivateKey as RSACryptoServiceProvider).CspKeyContainerInfo.ProviderName;
            }
            else
            {
                return null;
            }
        }
        catch
        {
            return null;
        }

    }

    /// <summary>
    /// Writes the checked source's selection into TSASettings and copies the public certificate to
    /// Helper._TSA_CERTIFICATE_. Any failure propagates to ButtonSaveConfig_Click, so no success
    /// message or log entry follows it.
    /// </summary>
    private void SaveConfiguration()
    {
        // The store is reloaded because certificates does not survive the postback, and the store
        // branch below indexes into it.
        this.GetCertificates();

        try
        {
            TSASettings tsaSettings = new TSASettings();

            // The existing settings are read first, so the fields of sources other than the
            // checked one keep their saved values.
            tsaSettings.ReadConfiguration();

            if (RadioButtonMSStore.Checked)
            {
                tsaSettings.CertificateStore = DropDownListStore.SelectedIndex.ToString();
                // LoadConfiguration later searches by this thumbprint, not by the list index.
                tsaSettings.CertificateThumbprint = certificates[DropDownListCertificate.SelectedIndex].Thumbprint;
                tsaSettings.CertificateLocation = DigitalCertificateLocation.microsoftStore;

                try
                {
                    // A copy of the public certificate is written for other code; a failure here
                    // stops the settings from being saved.
                    File.WriteAllBytes(Server.MapPath(Helper._TSA_CERTIFICATE_), certificates[DropDownListCertificate.SelectedIndex].RawData);
                }
                catch (Exception ex)
                {
                    throw new Exception("The public TSA certificate cannot be written: " + ex.Message);
                }
            }

            if (RadioButtonPFX.Checked)
            {
                // ButtonLoadCertificate_Click set this file name and password on an earlier
                // postback. Page_Load keeps the button disabled while the file name is empty.
                tsaSettings.PFXFileName = ButtonSaveConfig.CommandArgument;
                tsaSettings.PFXPassword = ButtonSaveConfig.CommandName;
                tsaSettings.CertificateLocation = DigitalCertificateLocation.pfxFile;
                try
                {
                    // Reopens the stored PFX with its password and writes only its public DER
                    // bytes.
                    File.WriteAllBytes(Server.MapPath(Helper._TSA_CERTIFICATE_), 
                        new X509Certificate2(File.ReadAllBytes(Server.MapPath(Helper._PFX_PATH_ + tsaSettings.PFXFileName)), tsaSettings.PFXPassword, X509KeyStorageFlags.MachineKeySet ).RawData);
                }
                catch (Exception ex)
                {
                    throw new Exception("The public TSA certificate cannot be written: " + ex.Message);
                }
            }

            if (RadioButtonPKCS11.Checked)
            {
                tsaSettings.CertificateLocation = DigitalCertificateLocation.pkcs11;
                tsaSettings.PKCS11DriverPath = TextBoxDriverPath.Text;
                // A non-numeric slot throws FormatException, which the click handler reports as a
                // save error.
                tsaSettings.PKCS11SlotNumber = int.Parse(TextBoxSlotNumber.Text);
                // The PIN and .cer file name come from the last successful device test, not from
                // the text boxes.
                tsaSettings.PKCS11Pin = ButtonTestPKCS11Certificate.CommandName;
                tsaSettings.PKCS11CertificateFile = ButtonTestPKCS11Certificate.CommandArgument;
                try
                {
                    // The .cer file kept from the device test is read back and written out as the
                    // public certificate.
                    File.WriteAllBytes(Server.MapPath(Helper._TSA_CERTIFICATE_),
                        new X509Certificate2(File.ReadAllBytes(Server.MapPath(Helper._PFX_PATH_ + tsaSettings.PKCS11CertificateFile))).RawData);
                }
                catch (Exception ex)
                {
                    throw new Exception("The public TSA certificate cannot be written: " + ex.Message);
                }
            }

            // Runs only after the public certificate file was written, because each branch's write
            // failure throws before this point.
            tsaSettings.SaveConfiguration();
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Sets the radio buttons, panels and detail text from the saved settings on the first request.
    /// Errors, such as a missing PFX file, propagate to Page_Load.
    /// </summary>
    private void LoadConfiguration()
    {
        try
        {          
            TSASettings tsaSettings = new TSASettings();

            tsaSettings.ReadConfiguration();

            if (tsaSettings.CertificateLocation == DigitalCertificateLocation.microsoftStore)
            {
                RadioButtonMSStore.Checked = true;
                RadioButtonPFX.Checked = false;
                RadioButtonPKCS11.Checked = false;

                PanelCertificateStore.Visible = true;
                PanelPFX.Visible = false;
                PanelPKCS11.Visible = false;

                // Must be set before SetCertificateInterface, which opens the store chosen by this
                // index.
                DropDownListStore.SelectedIndex = int.Parse(tsaSettings.CertificateStore);

                // Fills both the certificate list and the certificates field that the search below
                // walks, and shows the first certificate. A match then replaces that text.
                SetCertificateInterface();

                bool certificateFound = false;

                // There is no break, so if several certificates share the thumbprint, the last one
                // becomes the selection.
                for (int i = 0; i < certificates.Count; i++)
                {
                    if (certificates[i].Thumbprint == tsaSettings.CertificateThumbprint)
                    {
                        DropDownListCertificate.SelectedIndex = i;
                        LabelInfoCertificate.Text = GetCertInfo(certificates[DropDownListCertificate.SelectedIndex], "The certificate is on Microsoft Store");
                        certificateFound = true;
                    }
                }

                if (!certificateFound)
                {
                    Helper.ShowMessage(LabelInfo, true, "The Timestaping certificate cannot be found on Microsoft Certificate Store. Please select a certificate.");
                }
            }

            if (tsaSettings.CertificateLocation == DigitalCertificateLocation.pfxFile)
            {
                RadioButtonPFX.Checked = true;
                RadioButtonMSStore.Checked = false;
                RadioButtonPKCS11.Checked = false;

                PanelPFX.Visible = true;
                PanelCertificateStore.Visible = false;
                PanelPKCS11.Visible = false;

                // Opening the saved PFX with its password throws when, for example, the file is
                // gone. Page_Load then shows the message.
                LabelInfoCertificate.Text = GetCertInfo(new X509Certificate2(File.ReadAllBytes(Server.MapPath(Helper._PFX_PATH_ + tsaSettings.PFXFileName)), tsaSettings.PFXPassword, X509KeyStorageFlags.MachineKeySet), "The certificate is a PFX file");
                if (RadioButtonPFX.Checked)
                {
                    // On a fresh page the command argument is empty, so even a valid saved PFX
                    // cannot be saved again until a file is loaded in this session.
                    if (String.IsNullOrEmpty(ButtonSaveConfig.CommandArgument))
                    {
                        ButtonSaveConfig.Enabled = false;
                    }
                }
            }

            if (tsaSettings.CertificateLocation == DigitalCertificateLocation.pkcs11)
            {
                RadioButtonPFX.Checked = false;
                RadioButtonMSStore.Checked = false;
                RadioButtonPKCS11.Checked = true;

                PanelPKCS11.Visible = true;

                PanelPFX.Visible = false;
                PanelCertificateStore.Visible = false;

                // Shows the saved public certificate only; the device itself is not contacted
                // here.
                LabelInfoCertificate.Text = GetCertInfo(new X509Certificate2(File.ReadAllBytes(Server.MapPath(Helper._PFX_PATH_ + tsaSettings.PKCS11CertificateFile))), "The certificate is loaded using PKCS#11");
                TextBoxDriverPath.Text = tsaSettings.PKCS11DriverPath;
                TextBoxPin.Text = tsaSettings.PKCS11Pin;
                TextBoxSlotNumber.Text = tsaSettings.PKCS11SlotNumber.ToString();
                // As for a PFX file, saving stays disabled until the device is tested in this session.
                if (String.IsNullOrEmpty(ButtonTestPKCS11Certificate.CommandArgument))
                {
                    ButtonSaveConfig.Enabled = false;
                }
            }
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Checks the login cookie on every request, then applies the save gates before any event
    /// handler runs. Saved settings are loaded only on the first request.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {         
        try
        {
            if (!Helper.ReadLoginCookie(Request))
            {
                // The true argument ends the response by throwing ThreadAbortException, which the
                // dedicated catch below lets through.
                Response.Redirect(Helper._PAGE_LOGIN_, true);
                return;
            }

            if (Environment.Is64BitProcess)
            {
                LabelProcessType.Text = "(x64) 64 bit process type";
            }
            else
            {
                LabelProcessType.Text = "(x86) 32 bit process type";
            }

            // Checked on every request so a PFX choice without a loaded file, or a PKCS#11 choice
            // without a device test, can never be saved.
            if (RadioButtonPFX.Checked)
            {
                if (String.IsNullOrEmpty(ButtonSaveConfig.CommandArgument))
                {
                    ButtonSaveConfig.Enabled = false;
                }
            }
            if (RadioButtonPKCS11.Checked && String.IsNullOrEmpty(ButtonTestPKCS11Certificate.CommandArgument))
            {
                ButtonSaveConfig.Enabled = false;
            }

            // Loading only on the first request keeps the user's postback choices from being
            // overwritten.
            if (!this.IsPostBack)
            {
                this.LoadConfiguration();

                try
                {
                    // UrlReferrer is null when the browser sent no referrer. The resulting
                    // exception is swallowed and prevPage stays empty.
                    prevPage = Request.UrlReferrer.ToString();
                }
                catch { ;}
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

    /// <summary>
    /// Reloads the list for the newly chosen store. SelectCertificateStore already reports its own
    /// errors.
    /// </summary>
    protected void DropDownListStore_SelectedIndexChanged(object sender, EventArgs e)
    {
        try
        {
           this.SelectCertificateStore(); 
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, ex.Message);
        } 
    }
    protected void DropDownListCertificate_SelectedIndexChanged(object sender, EventArgs e)
    {
        try
        {
            // Rebuilds certificates for this request before the list's SelectedIndex is used on
            // it.
            this.GetCertificates();

            LabelInfoCertificate.Text = string.Empty;
            LabelInfo.Visible = false;

            // An empty store leaves both labels cleared and the save button's state unchanged.
            if (certificates.Count == 0)
            {
                return;
            }

            LabelInfoCertificate.Text = GetCertInfo(certificates[DropDownListCertificate.SelectedIndex], "The certificate is on Microsoft Store");
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, ex.Message);
        } 
    }

    /// <summary>
    /// Returns the client address for the audit log, or an empty string when it cannot be read.
    /// </summary>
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

    protected void ButtonSaveConfig_Click(object sender, EventArgs e)
    {
        try
        {
            this.SaveConfiguration();

            // The log entry uses the details Helper.GetTSACertificateDetails reports after the
            // save has completed.
            Log.WriteLog(Log._TSA_CERTIFICATE_CHANGED, "The TSA certificate was changed with: " + Helper.GetTSACertificateDetails(), this.GetIP());

            Helper.ShowMessage(LabelInfo, false, "Timestamping certificate was set succesfully.");
        }
        catch( Exception ex)
        {
            Helper.ShowMessage(LabelInfo,true, "Error saving the Timestamping certificate configuration: " + ex.Message);
        }
    }

    /*Set interface controls.
     */ 
    private void SetCertificateInterface()
    {
        // Clears the message and details, then shows only the checked source's panel. Switching to
        // the store also refills its certificate list, while the other sources wait for their
        // buttons.
        LabelInfo.Visible = false;
        LabelInfoCertificate.Text = string.Empty;
        
        if (RadioButtonMSStore.Checked)
        {
            PanelCertificateStore.Visible = true;
            PanelPFX.Visible = false;
            PanelPKCS11.Visible = false;

            this.SelectCertificateStore();
        }

        if (RadioButtonPFX.Checked)
        {
            PanelPFX.Visible = true;
            PanelCertificateStore.Visible = false;
            PanelPKCS11.Visible = false;
        }

        if (RadioButtonPKCS11.Checked)
        {
            PanelPKCS11.Visible = true;
            PanelPFX.Visible = false;
            PanelCertificateStore.Visible = false;
        }
    }
    protected void RadioButtonCertificate_CheckedChanged(object sender, EventArgs e)
    {
        this.SetCertificateInterface();
    }
    protected void ButtonCancel_Click(object sender, EventArgs e)
    {
        try
        {
            // Goes back to the page recorded on the first request, or to the main page when none
            // was recorded.
            if (prevPage != String.Empty)
            {
                Response.Redirect(prevPage);
            }
            else
            {
                Response.Redirect(Helper._PAGE_MAIN_);
            }
        }
        catch { ;}
    }

    /*Load certificate from a file PFX.
     */
    protected void ButtonLoadCertificate_Click(object sender, EventArgs e)
    {
        try
        {
            // Saving is disabled first so any failure below leaves it off. Only GetCertInfo's
            // successful validation turns it back on.
            LabelInfo.Visible = false;
            ButtonSaveConfig.Enabled = false;

            // GetRandomFileName yields a random name; its extension is dropped and .pfx added, so
            // each upload gets its own file name.
            string pfxFileName = Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + ".pfx";

            File.WriteAllBytes(Server.MapPath(Helper._PFX_PATH_ + pfxFileName), FileUploadPFX.FileBytes);

            // Keeping the file name and password on ButtonSaveConfig carries them to
            // SaveConfiguration on the later save postback and satisfies Page_Load's gate.
            ButtonSaveConfig.CommandArgument = pfxFileName;
            ButtonSaveConfig.CommandName = PFXPassword.Text;

            // Parsing with the password is what checks it. A wrong password throws here and is
            // reported below.
            LabelInfoCertificate.Text = GetCertInfo(new X509Certificate2(FileUploadPFX.FileBytes, PFXPassword.Text, X509KeyStorageFlags.MachineKeySet), "The certificate is a PFX file");
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, "Error on PFX file: " + ex.Message);
        }
    }

    /*Load certificate from PKCS#11 device.
     */
    protected void ButtonTestPKCS11Certificate_Click(object sender, EventArgs e)
    {
        try
        {
            LabelInfo.Visible = false;
            ButtonSaveConfig.Enabled = false;

            // The checks run in order: driver path given and present, numeric slot, uploaded .cer
            // present and parseable. The first one that fails throws with its own message.
            if (String.IsNullOrEmpty(TextBoxDriverPath.Text.Trim()))
            {
                throw new Exception("Please select the PKCS#11 device driver file (e.g. C:\\Program Files\\SafeNet\\LunaClient\\cryptoki.dll).");
            }

            if (!File.Exists(TextBoxDriverPath.Text))
            {
                throw new Exception("Driver file not exists.");
            }

            int slotN;

            try
            {
                slotN = int.Parse(TextBoxSlotNumber.Text.Trim());
            }
            catch (Exception ex)
            {
                throw new Exception("Slot mumber must be numeric (e.g. 0): " + ex.Message);
            }

            if (FileUploadCER.FileBytes.Length == 0)
            {
                throw new Exception("Please select the .CER certificate file (public part).");
            }

            try
            {
                new X509Certificate2(FileUploadCER.FileBytes);
            }
            catch (Exception ex)
            {
                throw new Exception("Invalid certificate file: " + ex.Message);
            }

            string cerFileName = Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + ".cer";

            try
            {
                File.WriteAllBytes(Server.MapPath(Helper._PFX_PATH_ + cerFileName), FileUploadCER.FileBytes);
            }
            catch (Exception ex)
            {
                throw new Exception("The certificate file cannot be written: " + ex.Message);
            }

            // The lines after this run only when the test returns normally, so the PIN and .cer
            // name are recorded for saving only then.
            SignatureHelper.TestPkcs11Connection(TextBoxDriverPath.Text.Trim(), slotN, TextBoxPin.Text, new X509Certificate2(FileUploadCER.FileBytes));

            Helper.ShowMessage(LabelInfo, false, "PKCS#11 Device works as it should and contains the corresponding private key.");

            // Page_Load keeps saving disabled while this argument is empty, and SaveConfiguration
            // reads the .cer name and PIN from here.
            ButtonTestPKCS11Certificate.CommandArgument = cerFileName;
            ButtonTestPKCS11Certificate.CommandName = TextBoxPin.Text;

            // Re-parses the uploaded bytes for display and for the time-stamping check, which
            // decides whether saving is enabled.
            LabelInfoCertificate.Text = GetCertInfo(new X509Certificate2(FileUploadCER.FileBytes) , "The certificate is loaded using PKCS#11");
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, "PKCS#11 error: " + ex.Message);
        }
    }
}
