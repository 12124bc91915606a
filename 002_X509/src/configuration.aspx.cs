/*
 * Lets an administrator configure the timestamp server and test it. On the first request it loads
 * the stored settings into the form controls and describes the signing certificate, which can come
 * from the certificate store, a PFX file or a PKCS#11 token. Save checks the policy OID and the
 * accuracy values, copies the controls back into TSASettings, and redirects so the next GET
 * reloads with a flash message. Run Test saves, signs a fixed sample with the configured
 * certificate, then posts a SHA-256 timestamp request to this site's own server page and shows the
 * generation time from the reply. GetCertificates fills the shared certificates field, which its
 * callers read right after the call; the other handlers redirect, stream the responses log as CSV,
 * or reset the admin account files.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using System;
using X509;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

public class Configuration : System.Web.UI.Page
{
    /// <summary>
    /// Holds the result of the latest GetCertificates call. Pages are created per request, so it
    /// starts null, and it keeps that value if opening the store fails.
    /// </summary>
    private X509Certificate2Collection certificates;

    protected HtmlForm form1;
    protected Label LabelInfo;
    protected Label LabelInfoCertificate;
    protected Button ButtonSelectTSACertificate;
    protected Button ButtonCreateCertificate;
    protected Button ButtonRunTest;
    protected DropDownList DropDownListHashAlgorithm;
    protected TextBox TextBoxTSAPolicyOID;
    protected HtmlInputCheckBox CheckBoxRejectRequestsWithDifferentPolicyID;
    protected HtmlInputCheckBox CheckBoxSetOrdering;
    protected HtmlInputCheckBox CheckBoxRequireNonce;
    protected HtmlInputCheckBox CheckBoxIncludeWholeChain;
    protected HtmlInputCheckBox CheckBoxEssCertId;
    protected HtmlInputCheckBox CheckBoxQcStatements;
    protected HtmlInputCheckBox CheckBoxNotEncodeAsBase64;
    protected HtmlInputCheckBox CheckBoxSetAccuracy;
    protected TextBox TextBoxSecs;
    protected TextBox TextBoxMillis;
    protected TextBox TextBoxMicros;
    protected HtmlInputCheckBox CheckBoxAuthentication;
    protected Button ButtonTSAUsers;
    protected HtmlInputCheckBox CheckBoxLogAllTSAResponses;
    protected Button ButtonDownloadTSAResponseLog;
    protected Button ButtonBack;
    protected Button ButtonCreateAdminAccount;
    protected Button ButtonSaveConfig;
    protected Button ButtonRestoreDefaults;
    protected Button ButtonLogout;
    protected Button ButtonRestoreDefaultsConfirm;

    #region Methods

    /// <summary>
    /// A store value of 1 selects LocalMachine and any other value selects CurrentUser; the
    /// personal (My) store is then searched. Errors are shown in LabelInfo instead of being thrown,
    /// so callers go on with whatever certificates holds.
    /// </summary>
    private void GetCertificates(int store)
    {        
        // Created before the try so the finally block has a store to close even when the
        // constructor for the chosen location or Open throws.
        X509Store certStore = new X509Store();
        try
        {
            StoreLocation sl = StoreLocation.CurrentUser;
           
            if (store == 1) // 1 --> LocalMachine
            {
                sl = StoreLocation.LocalMachine;
            }
            certStore = new X509Store(StoreName.My, sl);
            // OpenExistingOnly makes Open fail instead of creating a store that is not there.
            certStore.Open(OpenFlags.OpenExistingOnly);

            // validOnly is false, so expired or untrusted certificates are returned too and can
            // still be matched by thumbprint.
            certificates = certStore.Certificates.Find(X509FindType.FindBySubjectName, "", false);
        }
        catch(Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, "Certificate selection error: " + ex.Message);                   
        }
        finally
        {
            certStore.Close();
        } 
    }

    /// <summary>
    /// Builds an HTML fragment for a label. The subject is HTML-encoded; the other certificate fields
    /// are hex or dates. The provider line is added only when a CSP name is returned.
    /// </summary>
    private string GetCertInfo(X509Certificate2 certificate, string location)
    {
        string certInfo = "<font color='darkgrey'>";
        certInfo += "<b>Certificate Subject: </b>" + HttpUtility.HtmlEncode(certificate.Subject);
        certInfo += "; <b>Valid From </b>" + certificate.NotBefore.ToShortDateString() + "<b> to </b>" + certificate.NotAfter.ToShortDateString();
        certInfo += "<br><b>Serial Number: </b>" + certificate.SerialNumber;
        certInfo += "; <b>Thumbprint: </b>" + certificate.Thumbprint;
        string cspName = SignatureHelper.GetCSPName(certificate);
        if (!string.IsNullOrEmpty(cspName))
        {
            certInfo += "<br><b>Certificate Service Provider: </b>" + cspName + "; ";
        }
        certInfo += "<b>Certificate Location: </b>" + location;

        return "<i>" + certInfo + "</i></font>";
    }

    /// <summary>
    /// Returns the 32-byte SHA-256 digest of msg, or null if anything throws. It supplies the
    /// message imprint for the test timestamp request, so it must stay SHA-256 to match the hash
    /// OID used in GetTimestampToken.
    /// </summary>
    private byte[] ComputeHash(Byte[] msg)
    {
        try
        {
            SHA256Managed sha = new SHA256Managed();
            return sha.ComputeHash(msg);
        }
        catch { return null; }
    }

    /// <summary>
    /// Posts an already DER-encoded timestamp request as application/timestamp-query and returns
    /// the whole response body. A Basic Authorization header is added only when a user name is
    /// given; network and HTTP errors propagate to the caller.
    /// </summary>
    private byte[] GetTSAResponse(string tsaURL, string tsaUserName, string tsaPassword, byte[] requestBytes)
    {
        try
        {
            try
            {
                // The OR keeps the protocols already enabled and adds TLS 1.2; a failure here is
                // ignored so the request still goes out with the existing setting.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch { }

            // Build webrequest
            HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(tsaURL);
            myRequest.ContentType = "application/timestamp-query";
            myRequest.Method = "POST";
            if (tsaUserName != null && tsaUserName != "")
            {
                // Credentials are "user:password" as ASCII, then Base64; for example user "a" with
                // password "b" gives "Basic YTpi".
                myRequest.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(tsaUserName + ":" + tsaPassword)));
            }
            // ContentLength has to be set before GetRequestStream and must equal the number of
            // bytes written below.
            myRequest.ContentLength = requestBytes.Length;
            
            // Add request to DataStream
            Stream dataStream = myRequest.GetRequestStream();
            dataStream.Write(requestBytes, 0, requestBytes.Length);
            dataStream.Close();
            
            // Get response 
            WebResponse myResponse = myRequest.GetResponse();
            Stream responseStream = myResponse.GetResponseStream();

            byte[] receiveBuffer = new byte[4096];

            byte[] content;
            // Read bytes
            using (MemoryStream stream = new MemoryStream())
            {
                int read;
                // Reads 4096-byte chunks until Read returns 0; a 5000-byte body is read as 4096,
                // then 904, then 0, and writing the final zero-length chunk adds nothing.
                do
                {
                    read = responseStream.Read(receiveBuffer, 0, receiveBuffer.Length);
                    stream.Write(receiveBuffer, 0, read);
                }
                while (read != 0);
                content = stream.ToArray();
            }

            // Closing the response also closes its stream and frees the connection.
            myResponse.Close();
            return content;
        }
        catch
        {
            throw;
        }

    }

    /// <summary>
    /// Builds a request that asks the server to include its certificate, adds the policy OID when
    /// one is given, and uses SHA-256 with the caller's imprint. The nonce is the current DateTime
    /// ticks, so two requests in the same tick would carry the same nonce. The response is parsed
    /// and validated against the request, and the full response bytes are returned, not only the
    /// token.
    /// </summary>
    private Byte[] GetTimestampToken(string tsaURL, string tsaUserName, string tsaPassword, Byte[] imprint, string TSAPolicy)
    {
        try
        {
            // SetCertReq(true) asks for the signing certificate inside the token.
            TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);

            if (!string.IsNullOrEmpty(TSAPolicy))
            {
                generator.SetReqPolicy(TSAPolicy);
            }

            // Get request as byte[]
            TimeStampRequest request = generator.Generate(CryptoConfig.MapNameToOID("SHA256"), imprint, BigInteger.ValueOf(DateTime.Now.Ticks));
            Byte[] requestBytes = request.GetEncoded();

            Byte[] tsBytes = GetTSAResponse(tsaURL, tsaUserName, tsaPassword, requestBytes);

            TimeStampResponse response = new TimeStampResponse(tsBytes);

            // Validate throws when the response does not match the request, for example a
            // different imprint or nonce.
            response.Validate(request);

            // A rejected request carries failure info; the message reports its status and status
            // text.
            if (response.GetFailInfo() != null)
            {
                throw new Exception("Invalid TSA Response. Status: " + response.Status.ToString() + ", Status info: " + response.GetStatusString());
            }
            if (response.TimeStampToken == null)
            {
                throw new Exception("Invalid Time Stamp Token.");
            }
            return tsBytes;
        }
        catch (Exception ex)
        {
            // Only the message survives this rethrow; the original exception type and stack trace
            // are dropped.
            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// Formats the token's GenTime as a culture-dependent short date followed by unpadded time
    /// parts, so 9:05:07.030 becomes "9:5:7.30ms". Returns null when the bytes cannot be parsed or
    /// hold no token.
    /// </summary>
    private String GetTimeStampDate(byte[] tsaResponse)
    {
        try
        {
            var response = new TimeStampResponse(tsaResponse);
            var timeresult = response.TimeStampToken.TimeStampInfo.GenTime;

            return timeresult.ToShortDateString() + " " + timeresult.Hour.ToString() + ":" + timeresult.Minute.ToString() + ":" + timeresult.Second.ToString() + "." + timeresult.Millisecond.ToString() + "ms";
        }
        catch
        {
            return null;
        }
    }

    private string GetSiteRoot()
    {
        return Request.Url.GetLeftPart(UriPartial.Path).Replace(Request.AppRelativeCurrentExecutionFilePath.Replace("~/", ""), "");
    }


    /// <summary>
    /// With restoreDefaults true, ReadConfiguration is skipped and the controls show the values of
    /// a fresh TSASettings; nothing is stored until Save. Errors thrown here reach the caller,
    /// which shows them in LabelInfo.
    /// </summary>
    private void LoadConfiguration(bool restoreDefaults)
    {
        try
        {
            TSASettings _settings = new TSASettings();
            if (!restoreDefaults)
            {
                _settings.ReadConfiguration();
            }

            // Set Hash Algorithm
            DropDownListHashAlgorithm.SelectedIndex = _settings.TSAResponseHashAlgorithm;


            // Set TSA Policy
            TextBoxTSAPolicyOID.Text = _settings.CertificatePolicyID;

            // Set Reject Requests With Different Policy ID
            CheckBoxRejectRequestsWithDifferentPolicyID.Checked = _settings.RejectRequestsWithDifferentPolicyID;

            // Set Set Ordering
            CheckBoxSetOrdering.Checked = _settings.SetOrdering;

            // Set Require Nonce
            CheckBoxRequireNonce.Checked = _settings.RequireNonce;

            // Set Include Whole Chain
            CheckBoxIncludeWholeChain.Checked = _settings.IncludeWholeChain;

            // Set Include ESS Cert ID
            CheckBoxEssCertId.Checked = _settings.IncludeEssCertId;

            // Set Include Cualified Statements
            CheckBoxQcStatements.Checked = _settings.IncludeQcStatements;

            // Set Not Encode as Base 64
            CheckBoxNotEncodeAsBase64.Checked = _settings.NotEncodeAsBase64;

            // Set Accuracy checbox option
            CheckBoxSetAccuracy.Checked = _settings.SetAccuracy;
            // Must follow the assignment of CheckBoxSetAccuracy.Checked, because it reads that
            // value to enable the three text boxes.
            SetAccuracyInterface();

            // Set Accuracy
            TextBoxSecs.Text = _settings.SetAccuracySeconds.ToString();
            TextBoxMillis.Text = _settings.SetAccuracyMilliseconds.ToString();
            TextBoxMicros.Text = _settings.SetAccuracyMicroseconds.ToString();

            // Set Authenticate Admin checkbox option
            CheckBoxAuthentication.Checked = _settings.AuthenticationIsRequired;

            // Set if it is necessary to log all TSA responses
            CheckBoxLogAllTSAResponses.Checked = _settings.LogAllTSAResponses;

            // Enable or Disable button for downloading TSA responses log
            ButtonDownloadTSAResponseLog.Enabled = _settings.LogAllTSAResponses;

            // Enable or Disable users manages (visible TSA users)
            SetAuthenticationUsersInterface();


            // Cleared first so the label stays empty when no certificate branch below sets it.
            LabelInfoCertificate.Text = "";
            if (_settings.CertificateLocation == DigitalCertificateLocation.microsoftStore)
            {
                // CertificateStore is parsed as an int, so "1" selects LocalMachine and any other
                // number CurrentUser; non-numeric text throws and the error is shown by the
                // caller.
                GetCertificates(int.Parse(_settings.CertificateStore));
                bool certificateExists = false;
                // There is no break: if several certificates share the thumbprint, the last one is
                // described, and any match re-enables Save.
                for (int i = 0; i < certificates.Count; i++)
                {
                    if (certificates[i].Thumbprint == _settings.CertificateThumbprint)
                    {
                        LabelInfoCertificate.Text = GetCertInfo(certificates[i], "The certificate is on Microsoft Store");
                        certificateExists = true;
                        ButtonSaveConfig.Enabled = true;
                    }                    
                }
                if (!certificateExists)
                {
                    Helper.ShowMessage(LabelInfo, true, "The Timestamping certificate cannot be found. Please select or create the Timestamping certificate.");
                    ButtonSaveConfig.Enabled = false;
                }
            }

            // The three location checks are independent ifs; a location matching none of them
            // leaves the label empty and Save unchanged.
            if (_settings.CertificateLocation == DigitalCertificateLocation.pfxFile)
            {
                try
                {
                    if (!File.Exists(Server.MapPath(Helper._PFX_PATH_ + _settings.PFXFileName)))
                    {
                        throw new Exception("The PFX Timestamping certificate cannot be found. Please select or create the Timestamping certificate.");
                    }
                    // The PFX is opened with its stored password and MachineKeySet, so the private
                    // key goes into the machine key store instead of the user profile.
                    LabelInfoCertificate.Text = GetCertInfo(new X509Certificate2(System.IO.File.ReadAllBytes(Server.MapPath(Helper._PFX_PATH_ + _settings.PFXFileName)), _settings.PFXPassword, X509KeyStorageFlags.MachineKeySet), "The certificate is a PFX file");
                }
                catch (Exception ex)
                {
                    ButtonSaveConfig.Enabled = false;
                    throw new Exception("PFX Timestamping certificate error: " + ex.Message);
                }
            }

            if (_settings.CertificateLocation == DigitalCertificateLocation.pkcs11)
            {
                try
                {
                    if (!File.Exists(Server.MapPath(Helper._PFX_PATH_ + _settings.PKCS11CertificateFile)))
                    {
                        throw new Exception("The PKCS#11 Timestamping certificate cannot be found. Please select or create the Timestamping certificate.");
                    }
                    // The PKCS#11 certificate file is opened without a password; only the
                    // certificate is read here, while the key is used through ExternalSignature
                    // during the test.
                    LabelInfoCertificate.Text = GetCertInfo(new X509Certificate2(System.IO.File.ReadAllBytes(Server.MapPath(Helper._PFX_PATH_ + _settings.PKCS11CertificateFile))), "The certificate is loaded using PKCS#11");                   
                }
                catch (Exception ex)
                {
                    // Save is disabled before the error is rethrown with a prefix, so the message
                    // is shown and a configuration without a readable certificate cannot be saved
                    // from this load.
                    ButtonSaveConfig.Enabled = false;
                    throw new Exception("PKCS#11 Timestamping certificate error: " + ex.Message);
                }
            }
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Throws on the first invalid value and leaves settings untouched. The policy text must parse
    /// as an OID, so "1.2.3" passes and "abc" fails. Accuracy fields are checked only while
    /// accuracy is on; otherwise invalid text passes here and SaveConfiguration stores 0 for it.
    /// </summary>
    private void CheckConfiguration()
    {
        LabelInfo.Text = string.Empty;

        // Check TSA Policy OID
        try
        {

            // Only the constructor's validation matters: it throws on a malformed OID.
            DerObjectIdentifier poid = new DerObjectIdentifier(TextBoxTSAPolicyOID.Text);
        }
        catch (Exception ex)
        {
            throw new Exception("Time Stamp Server Policy ID is not valid: " + ex.Message);
        }

        // Check accuracy values
        if (CheckBoxSetAccuracy.Checked)
        {
            CheckAccuracy("seconds", TextBoxSecs.Text);
            CheckAccuracy("milliseconds", TextBoxMillis.Text);
            CheckAccuracy("microseconds", TextBoxMicros.Text);
        }
    }

    /// <summary>
    /// Reads the stored settings first so fields not on this page, such as certificate location,
    /// thumbprint, PFX name and passwords, keep their values; only the page's fields are
    /// overwritten before saving. It does no validation itself; only the Save and Run Test handlers
    /// call CheckConfiguration before it.
    /// </summary>
    private void SaveConfiguration()
    {
        try
        {
            TSASettings _settings = new TSASettings();
            _settings.ReadConfiguration();

            // The hash algorithm is stored as the drop-down index, so reordering the drop-down
            // items changes what stored values mean.
            _settings.TSAResponseHashAlgorithm = DropDownListHashAlgorithm.SelectedIndex;

            _settings.CertificatePolicyID = TextBoxTSAPolicyOID.Text;

            _settings.RejectRequestsWithDifferentPolicyID = CheckBoxRejectRequestsWithDifferentPolicyID.Checked;
            _settings.SetOrdering = CheckBoxSetOrdering.Checked;
            _settings.RequireNonce = CheckBoxRequireNonce.Checked;
            _settings.IncludeWholeChain = CheckBoxIncludeWholeChain.Checked;
            _settings.IncludeEssCertId = CheckBoxEssCertId.Checked;
            _settings.IncludeQcStatements = CheckBoxQcStatements.Checked;
            _settings.NotEncodeAsBase64 = CheckBoxNotEncodeAsBase64.Checked;

            _settings.SetAccuracy = CheckBoxSetAccuracy.Checked;
            // Text that does not parse as an int is stored as 0, for example "" or "1.5".
            try
            {
                _settings.SetAccuracySeconds = int.Parse(TextBoxSecs.Text);
            }
            catch
            {
                _settings.SetAccuracySeconds = 0;
            }
            try
            {
                _settings.SetAccuracyMilliseconds = int.Parse(TextBoxMillis.Text);
            }
            catch
            {
                _settings.SetAccuracyMilliseconds = 0;
            }
            try
            {
                _settings.SetAccuracyMicroseconds = int.Parse(TextBoxMicros.Text);
            }
            catch
            {
                _settings.SetAccuracyMicroseconds = 0;
            }

            _settings.AuthenticationIsRequired = CheckBoxAuthentication.Checked;
            _settings.LogAllTSAResponses = CheckBoxLogAllTSAResponses.Checked;
            _settings.SaveConfiguration();
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Validation only: the parsed value is discarded and SaveConfiguration parses the text again.
    /// "500" passes, "-1" fails, and "3000000000" parses as UInt32 but fails the checked cast; the
    /// thrown message names the accuracy part.
    /// </summary>
    private void CheckAccuracy(string accuracyPart, string accuracy)
    {
        try
        {
            // UInt32 parsing rejects negative numbers and empty text; the checked conversion rejects
            // values above 2147483647, which the int settings cannot hold.
            int value = checked((int)UInt32.Parse(accuracy));
        }
        catch (Exception ex)
        {
            throw new Exception("Accuracy value (" + accuracyPart + ") is not valid: " + ex.Message);
        }
    }
    #endregion

    #region Web events

    /// <summary>
    /// In demo mode the visibility rules and the login check are skipped. Otherwise the logout and
    /// create-admin buttons are shown or hidden, and a missing login cookie redirects to the login
    /// page. The configuration is loaded only on the first request, and any pending flash message
    /// is shown on every load.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            if (!Helper._ISWebsiteDemoVersion_)
            {
                // Logout is hidden whenever BypassAuthentication returns true.
                if (Helper.BypassAuthentication())
                {
                    ButtonLogout.Visible = false;
                }
                else
                {
                    ButtonLogout.Visible = true;
                }

                // The create-admin button shows only while the enable-authentication file is
                // missing; the check below can hide it again.
                if (System.IO.File.Exists(Server.MapPath(Helper._ENABLE_AUTHENTICATION_FILE)))
                {
                    ButtonCreateAdminAccount.Visible = false; //Not required in initial configuration
                }
                else
                {
                    ButtonCreateAdminAccount.Visible = true;
                }

                if (System.IO.File.Exists(Server.MapPath(Helper._WEBSITE_DEMO_VERSION_)))
                {
                    // Hide Create Admin Account button in demo version
                    ButtonCreateAdminAccount.Visible = false;
                }

                if (!Helper.ReadLoginCookie(Request))
                {
                    Response.Redirect(Helper._PAGE_LOGIN_, true);
                    return;
                }
            }

            // On postback the controls already hold the posted values; reloading here would
            // overwrite the user's edits before the click handlers read them.
            if (!IsPostBack)
            {
                LoadConfiguration(false);
            }

            // Shows a message stored before a redirect, such as the one set by
            // ButtonSaveConfig_Click.
            Helper.ShowFlashMessage(this.Context, LabelInfo);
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
    /// Validation runs before saving, so an invalid OID or accuracy value stores nothing.
    /// Redirecting to the same URL makes the next GET reload from the saved settings, and the flash
    /// message carries the confirmation across the redirect.
    /// </summary>
    protected void ButtonSaveConfig_Click(object sender, EventArgs e)
    {
        try
        {
            CheckConfiguration();
            SaveConfiguration();
            Helper.SetFlashMessage(this.Context, false, "Configuration saved successfully.");
            Response.Redirect(Request.RawUrl, false);

        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, "Unable to save the configuration: " + ex.Message);
        }
    }
    /// <summary>
    /// Only toggles the accuracy text boxes; the checkbox value itself is saved with the rest on
    /// Save.
    /// </summary>
    protected void CheckBoxAccuracy_CheckedChanged(object sender, EventArgs e)
    {
        try
        {
            SetAccuracyInterface();
        }
        catch { }
    }

    private void SetAccuracyInterface()
    {
        TextBoxSecs.Enabled = CheckBoxSetAccuracy.Checked;
        TextBoxMillis.Enabled = CheckBoxSetAccuracy.Checked;
        TextBoxMicros.Enabled = CheckBoxSetAccuracy.Checked;
    }

    private void SetAuthenticationUsersInterface()
    {
        ButtonTSAUsers.Enabled = CheckBoxAuthentication.Checked;
    }

    /// <summary>
    /// Fills the controls with defaults only; the stored settings change only when Save is pressed.
    /// </summary>
    protected void ButtonRestoreDefaults_Click(object sender, EventArgs e)
    {
        try
        {
            LoadConfiguration(true);
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, ex.Message);
        }
    }


    /// <summary>
    /// Saves every field on the page at once, not only this checkbox, and without
    /// CheckConfiguration, so invalid accuracy text is stored as 0; any error is silently ignored.
    /// </summary>
    protected void CheckBoxAuthentication_CheckedChanged(object sender, EventArgs e)
    {
        try
        {
            SaveConfiguration();
            SetAuthenticationUsersInterface();
        }
        catch { }
    }
    /// <summary>
    /// Same immediate save as the authentication checkbox; the download button follows the new
    /// checkbox state.
    /// </summary>
    protected void CheckBoxDownloadLog_CheckedChanged(object sender, EventArgs e)
    {
        try
        {
            SaveConfiguration();
            ButtonDownloadTSAResponseLog.Enabled = CheckBoxLogAllTSAResponses.Checked;
        }
        catch { }
    }

    protected void ButtonManageTSAUsers_Click(object sender, EventArgs e)
    {
        try
        {
            Response.Redirect(Helper._PAGE_MANAGE_USERS_);
        }
        catch { }
    }
    protected void ButtonSelectTSACertificate_Click(object sender, EventArgs e)
    {
        try
        {
            Response.Redirect(Helper._PAGE_SELECT_CERTIFICATE_);
        }
        catch { }
    }
    protected void ButtonCreateCertificate_Click(object sender, EventArgs e)
    {
        try
        {
            Response.Redirect(Helper._PAGE_CREATE_CERTIFICATE_);
        }
        catch { }
    }


    /// <summary>
    /// Pending log entries are flushed first so the download includes the latest responses. The
    /// file is sent with a header row added in front.
    /// </summary>
    protected void ButtonDownloadTSAResponseLog_Click(object sender, EventArgs e)
    {
        try
        {
            TSAResponseLog.FlushPending();
            if (!File.Exists(Server.MapPath(Helper.GetTSAResponsesLogPath())))
            {
                Helper.ShowMessage(LabelInfo, true, "The TSA responses server file log is not available.");
                return;
            }

            StringBuilder sb = new StringBuilder();
            string line = "";
            // The log file holds data rows only, so the ten column names here have to stay in the
            // same order as the fields written to that file.
            line += "\"Server Time\",\"UTC Time\",\"Response Code\",\"Response Message\",\"Hash Algorithm\",\"TSA Response Serial Number\",\"TSA Certificate\",\"TSA Certificate Serial Number\",\"Username\",\"IP\"" + Environment.NewLine;
            sb.Append(line);
            sb.Append(File.ReadAllText(Server.MapPath(Helper.GetTSAResponsesLogPath())));
            Response.ContentType = "application/CSV";
            Response.AppendHeader("Content-Disposition", "attachment;filename=TSAResponsesLog.csv");
            Response.Write(sb.ToString());
            Response.Flush(); Response.SuppressContent = true; // Mono goes on rendering the page after End
            Response.End();
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, "The TSA responses server file log cannot be sent: " + ex.Message);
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

    /// <summary>
    /// Saves the page first and reads the settings back, so the test uses the values on screen.
    /// Store and PFX certificates are tested through SignatureHelper; PKCS#11 goes through
    /// ExternalSignature with the driver path, PIN and slot. Each path then requests a timestamp
    /// from this site's own server page, and any failure is shown with a prefix.
    /// </summary>
    protected void ButtonRunTest_Click(object sender, EventArgs e)
    {
        try
        {
            // Prepare simulation of computing BASE64 ot signing hash
            Byte[] dataToBeSign = new byte[12] { 166, 100, 234, 184, 137, 4, 194, 172, 72, 67, 65, 14 };

            X509Certificate2 certificate = null;

            // An invalid value stops the test here, before anything is saved.
            CheckConfiguration();
            SaveConfiguration();

            TSASettings _settings = new TSASettings();
            _settings.ReadConfiguration();

            // Get certificate            
            if (_settings.CertificateLocation == DigitalCertificateLocation.microsoftStore)
            {
                GetCertificates(int.Parse(_settings.CertificateStore));
                // The last thumbprint match wins; no match leaves certificate null.
                for (int i = 0; i < certificates.Count; i++)
                {
                    if (certificates[i].Thumbprint == _settings.CertificateThumbprint)
                    {
                        certificate = certificates[i];
                    }
                }
            }
            if (_settings.CertificateLocation == DigitalCertificateLocation.pfxFile)
            {
                certificate = new X509Certificate2(System.IO.File.ReadAllBytes(Server.MapPath(Helper._PFX_PATH_ + _settings.PFXFileName)), _settings.PFXPassword, X509KeyStorageFlags.MachineKeySet);
            }
            if (_settings.CertificateLocation == DigitalCertificateLocation.microsoftStore || _settings.CertificateLocation == DigitalCertificateLocation.pfxFile)
            {
                // Test signature
                SignatureHelper.GetSignature(dataToBeSign, certificate, new Oid("SHA256").Value);
                Helper.ShowMessage(LabelInfo, false, "Digital signature was performed correctly with the current Timestamping certificate.");

                // Test Timestamping
                String stamptime = GetTimeStampDate(GetTimestampToken(GetSiteRoot() + Helper._PAGE_SERVER_ADDRESS_ + "?test=" + Helper._INTERNAL_REQUEST_TOKEN_, null, null, ComputeHash(dataToBeSign), _settings.CertificatePolicyID));
                // The imprint is the SHA-256 of the same sample bytes; if GetTimeStampDate returns
                // null, the message ends with no time.
                Helper.ShowMessage(LabelInfo, false, "Time stamping response was signed correctly with the current Timestamping certificate. Time Stamp Generalized Time (UTC): " + stamptime);
            }


            if (_settings.CertificateLocation == DigitalCertificateLocation.pkcs11)
            {
                // The certificate file is opened by path with no password; signing uses the token
                // through the driver, PIN and slot from the settings.
                certificate = new X509Certificate2(Server.MapPath(Helper._PFX_PATH_ + _settings.PKCS11CertificateFile));
                ExternalSignature externalSignature = new ExternalSignature(_settings.PKCS11DriverPath, _settings.PKCS11Pin, _settings.PKCS11SlotNumber);
                externalSignature.PKCS11SignatureCertificate = certificate;

                // Test signature on CMS
                byte[] signature = externalSignature.ApplySignature(dataToBeSign, new Oid(CryptoConfig.MapNameToOID("SHA256")));
                Helper.ShowMessage(LabelInfo, false, "Digital signature was performed correctly with the current Timestamping certificate loaded usign PKCS#11.");

                // Test Timestamping
                String stamptime = GetTimeStampDate(GetTimestampToken(GetSiteRoot() + Helper._PAGE_SERVER_ADDRESS_ + "?test=" + Helper._INTERNAL_REQUEST_TOKEN_, null, null, ComputeHash(dataToBeSign), _settings.CertificatePolicyID));
                Helper.ShowMessage(LabelInfo, false, "Time stamping response was signed correctly with the current Timestamping certificate. Time Stamp Generalized Time (UTC): " + stamptime);
            }
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, "Time stamping test error: " + ex.Message);
        }
    }

    protected void ButtonRegister_Click(object sender, EventArgs e)
    {
        try
        {
            Response.Redirect(Helper._PAGE_REGISTER_);
        }
        catch { }
    }

    protected void ButtonBack_Click(object sender, EventArgs e)
    {
        try
        {
            Response.Redirect(Helper._PAGE_MAIN_);
        }
        catch { }
    }

    /// <summary>
    /// When the enable-authentication file exists, it and the admin password file are deleted
    /// first. In every case the enable-authentication file is then written with the text "Admin"
    /// and the user is sent to the login page; failures are shown in LabelInfo.
    /// </summary>
    protected void ButtonCreateAdminAccount_Click(object sender, EventArgs e)
    {
        try
        {
            string fileEnableAuth = Server.MapPath(Helper._ENABLE_AUTHENTICATION_FILE);
            string fileAdminPasswd = Server.MapPath(Helper._ADM_PASSWD_);
            if (System.IO.File.Exists(fileEnableAuth))
            {
                // Delete the authenticate admin file and admin password file
                System.IO.File.Delete(fileEnableAuth);
                System.IO.File.Delete(fileAdminPasswd);
            }
            // Create the authenticate admin file
            File.WriteAllText(fileEnableAuth, "Admin");
            // Redirect to login page
            Response.Redirect(Helper._PAGE_LOGIN_);
        }
        catch (Exception ex)
        {
            Helper.ShowMessage(LabelInfo, true, "Error reating admin account: " + ex.Message);
        }
    }
    #endregion

}
