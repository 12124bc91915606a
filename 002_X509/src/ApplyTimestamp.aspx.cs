/*
 * Hashes an uploaded file with SHA-256, asks a timestamp authority for a token over that hash, and
 * shows the parsed result on the page. The authority's address is the site root plus Helper
 * constants, so the request goes back to an endpoint of this same site as an HTTP POST.
 * GetTimestampToken builds the RFC 3161 request, GetTSAResponse sends it and returns the raw
 * reply, and the click handler then re-parses that reply, checks its signature and appends each
 * token field to LabelInfo. The raw reply is kept base64-encoded in HiddenFieldTSA so that a later
 * postback can return it as a download.
 */
using System;
using X509;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;


using System.Net;
using System.IO;

using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Utilities.Collections;
using System.Text;

public class ApplyTimestamp : System.Web.UI.Page
{
    /// <summary>
    /// Filled by GetCertificates with the personal-store certificates that match its search.
    /// </summary>
    private X509Certificate2Collection certificates;

    protected HtmlForm form1;
    protected FileUpload FileUploadTSR;
    protected Label LabelError;
    protected Label LabelInfo;
    protected LinkButton LinkButtonTSACertificate;
    protected HiddenField HiddenFieldTSA;
    protected Button ButtonCancel;
    protected Button ButtonTimestamp;

    /// <summary>
    /// Page load event
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        //Nothing to do here
    }

    /// <summary>
    /// Gets the list of existing certificates
    /// </summary>
    private void GetCertificates(int store)
    {
        // Created before the try so that the finally block always has a store to close, even when
        // choosing or opening the real store throws.
        X509Store st = new X509Store();
        try
        {
            StoreLocation loc = StoreLocation.CurrentUser;
            // A configured value of 1 selects the machine store. Any other number leaves the
            // current user's store.
            if (store == 1)
            {
                loc = StoreLocation.LocalMachine;
            }

            st = new X509Store(StoreName.My, loc);
            // OpenExistingOnly makes this throw instead of creating the store when it is missing.
            // The catch below rethrows that failure with a prefixed message.
            st.Open(OpenFlags.OpenExistingOnly);

            this.certificates = st.Certificates.Find(X509FindType.FindBySubjectName, "", false);
        }
        catch (Exception ex)
        {
            throw new Exception("Certificate selection error: " + ex.Message);
        }
        finally
        {
            st.Close();
        }

    }

    /// <summary>
    /// Computes the hash for a file
    /// </summary>
    private byte[] ComputeHash(byte[] msg)
    {
        try
        {
            // This must stay SHA-256 so that it agrees with the algorithm named in the request
            // that GetTimestampToken builds from this digest.
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(msg);
            }
        }
        catch
        {
            // Any hashing failure returns null instead of throwing, so the caller passes a null
            // imprint on to the request generator.
            return null;
        }
    }

    /// <summary>
    /// Obtains a response of a TSA
    /// </summary>
    private byte[] GetTSAResponse(String tsaURL, String tsaUserName, String tsaPassword, byte[] requestBytes)
    {
        try
        {
            // Set TLS 1.2 protocol            
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

            //Setup TSA request
            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(tsaURL);
            httpRequest.ContentType = "application/timestamp-query";
            httpRequest.Method = "POST";
            // Basic authentication is only added when a user name is given. The click handler
            // passes null, so requests from this page carry no Authorization header.
            if (!(String.IsNullOrEmpty(tsaUserName) || tsaUserName == ""))
            {
                httpRequest.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(ASCIIEncoding.ASCII.GetBytes(tsaUserName + ":" + tsaPassword)));
            }

            //Obtain TSA response
            httpRequest.ContentLength = requestBytes.Length;
            // The body has to be written and closed before GetResponse, which sends the request
            // and waits for the reply.
            Stream httpRequestStream = httpRequest.GetRequestStream();
            httpRequestStream.Write(requestBytes, 0, requestBytes.Length);
            httpRequestStream.Close();

            WebResponse response = httpRequest.GetResponse();
            Stream responseStream = response.GetResponseStream();

            //Load response content
            Byte[] buffer = new Byte[4096];
            byte[] bytes;
            using (MemoryStream ms = new MemoryStream())
            {
                int read = 0;
                // Copies the reply in 4096-byte chunks until a read returns 0. For a 5000-byte
                // body the reads return 4096, 904 and then 0, and the final zero-length write adds
                // nothing.
                do
                {
                    read = responseStream.Read(buffer, 0, buffer.Length);
                    ms.Write(buffer, 0, read);
                } while (read != 0);

                bytes = ms.ToArray();
            }
            
            //Fechar ligações
            response.Close();

            return bytes;
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Obtains a timestamp token from a TSA
    /// </summary>
    private byte[] GetTimestampToken(String tsaURL, String tsaUserName, String tsaPassword, byte[] imprint, String TSAPolicy)
    {
        try
        {
            //Setup TSA request
            TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
            // Asks the authority to embed its signing certificate in the token, which the
            // signature check in the click handler relies on to find the signer.
            generator.SetCertReq(true);
            if (!String.IsNullOrEmpty(TSAPolicy))
            {
                generator.SetReqPolicy(TSAPolicy);
            }
            // The nonce is the current tick count. Validate later compares it with the nonce
            // echoed in the reply.
            TimeStampRequest request = generator.Generate(TspAlgorithms.Sha256, imprint, BigInteger.ValueOf(DateTime.Now.Ticks));
            byte[] requestBytes = request.GetEncoded();

            //Obtain TSA response
            byte[] responseBytes = this.GetTSAResponse(tsaURL, tsaUserName, tsaPassword, requestBytes);

            //Read response
            TimeStampResponse response = new TimeStampResponse(responseBytes);
            // Throws when the reply does not match the request, for example a different imprint,
            // algorithm or nonce. This happens before the status checks below run.
            response.Validate(request);

            //Perform validations
            if (response.GetFailInfo() != null)
            {
                // A non-null failure info means the authority rejected the request. Its status and
                // text are put into the message shown to the user.
                throw new Exception("Invalid TSA Response. Status: " + response.Status.ToString() + ", Status info: " + response.GetStatusString());
            }
            if (response.TimeStampToken == null)
            {
                throw new Exception("Invalid Time Stamp Token.");
            }

            // Returns the whole encoded response, not just the token, so the caller can parse the
            // status again and offer the full file for download.
            return responseBytes;
        }
        catch (Exception ex)
        {
            // Any failure becomes a plain Exception that carries only the original message, which
            // the click handler writes to LabelError.
            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    /// Gets the site root
    /// </summary>
    private String GetSiteRoot()
    {
        return Request.Url.GetLeftPart(UriPartial.Path).Replace(Request.AppRelativeCurrentExecutionFilePath.Replace("~/", ""), "");
    }

    /// <summary>
    /// Starts the timestamping process
    /// </summary>
    protected void ButtonApplyTimestamp_Click(object sender, EventArgs e)
    {
        try
        {
            //Validations
            this.LabelError.Text = String.Empty;
            this.LinkButtonTSACertificate.Visible = false;
            // With no file chosen the handler stops quietly, after clearing any earlier error and
            // hiding the download link.
            if (String.IsNullOrEmpty(this.FileUploadTSR.FileName))
            {
                return;
            }


            //Config
            TSASettings tsaSettings = new TSASettings();
            tsaSettings.ReadConfiguration();


            //Search for certificates
            if (tsaSettings.CertificateLocation == DigitalCertificateLocation.microsoftStore)
            {
                // Int32.Parse throws on a non-numeric store setting. The outer catch logs that and
                // shows it.
                this.GetCertificates(Int32.Parse(tsaSettings.CertificateStore));
            }
            else if (tsaSettings.CertificateLocation == DigitalCertificateLocation.pfxFile) //PFX certificate
            {
                // Loading the PFX with the configured password throws into the outer catch when
                // the file is missing or the password is wrong. MachineKeySet keeps the private
                // key in the machine key store.
                X509Certificate2 tsaCertificate = new X509Certificate2(System.IO.File.ReadAllBytes(Server.MapPath(Helper._PFX_PATH_ + tsaSettings.PFXFileName))
                    , tsaSettings.PFXPassword, X509KeyStorageFlags.MachineKeySet);
            }


            //Process timestamp and send result to UI
            byte[] tspResponse = this.GetTimestampToken(this.GetSiteRoot() + Helper._PAGE_SERVER_ADDRESS_ + "?onlineTSARequest=" + Helper._INTERNAL_REQUEST_TOKEN_, null, null, this.ComputeHash(this.FileUploadTSR.FileBytes), tsaSettings.CertificatePolicyID);

            // The hidden field carries the reply across the postback to
            // LinkButtonDownloadTSAResponse_Click. The link is shown only after the value is
            // stored.
            try
            {
                this.HiddenFieldTSA.Value = Convert.ToBase64String(tspResponse);
                this.LinkButtonTSACertificate.Visible = true;
            }
            catch
            { 
            }


            //Analyze TSP response
            TimeStampToken timeStampToken = null;
            TimeStampResponse response = null;
            try
            {
                // Parses the bytes as a full timestamp response. If that fails, the catch reads
                // them as a bare CMS-signed token instead and shows no status line.
                response = new TimeStampResponse(tspResponse);
                this.LabelInfo.Text = "<b>Response status:</b> " + response.Status.ToString() + "<br>";
                if (response.TimeStampToken == null)
                {
                    // A response without a token still shows its status, but there are no fields
                    // to list.
                    return;
                }
                timeStampToken = response.TimeStampToken;
            }
            catch
            {
                timeStampToken = new TimeStampToken(new CmsSignedData(tspResponse));
                this.LabelInfo.Text = String.Empty;
            }

            //Verify TSP signature
            try
            {

                SignedCms signedCms = new SignedCms();
                signedCms.Decode(response.TimeStampToken.GetEncoded());
                try
                {
                    // Passing true checks only the cryptographic signature, not the signer
                    // certificate's chain. A failure is shown in red instead of stopping the page.
                    signedCms.CheckSignature(true);
                    this.LabelInfo.Text += "<b>Is TSA Response valid:</b> True<br>";
                }
                catch (Exception ex)
                {
                    this.LabelInfo.Text += "<font color='red'><b>TSA Response might not be valid:</b> " + ex.Message + "<br></font>";
                }
            }
            catch
            {
            }

            //Obter Time Stamp Generalized Time
            try
            {
                DateTime dTimeStamp = timeStampToken.TimeStampInfo.GenTime;
                // Each part is printed without zero padding, so a time of 09:05:03.007 appears as
                // 9:5:3.7ms.
                this.LabelInfo.Text += "<b>Time Stamp Generalized Time (UTC): </b>" + dTimeStamp.ToShortDateString() + " " + dTimeStamp.Hour.ToString() + ":" + dTimeStamp.Minute.ToString() + ":" + dTimeStamp.Second.ToString() + "." + dTimeStamp.Millisecond.ToString() + "ms<br>";
            }
            catch
            {
            }

            //Obter Serial number
            try
            {
                // Each field has its own try block so that one missing or unreadable field does
                // not stop the rest from being listed.
                this.LabelInfo.Text += "<b>Serial number:</b> " + timeStampToken.TimeStampInfo.SerialNumber.ToString() + "<br>";
            }
            catch
            {
            }

            //Obter Nonce
            try
            {
                this.LabelInfo.Text += "<b>Nonce:</b> " + timeStampToken.TimeStampInfo.Nonce.ToString() + "<br>";
            }
            catch
            {
            }

            //Obter IsOrdered
            try
            {
                this.LabelInfo.Text += "<b>Is ordered:</b> " + timeStampToken.TimeStampInfo.IsOrdered.ToString() + "<br>";
            }
            catch
            {
            }

            //Obter Hash algorithm
            try
            {
                this.LabelInfo.Text += "<b>Hash algorithm:</b> " + new Oid(timeStampToken.TimeStampInfo.HashAlgorithm.ObjectID.Id).FriendlyName + "<br>";
            }
            catch
            {
            }

            //Obter TSA policy
            try
            {
                // The policy is HTML-encoded because LabelInfo renders its text as markup.
                this.LabelInfo.Text += "<b>TSA Policy:</b> " + HttpUtility.HtmlEncode(timeStampToken.TimeStampInfo.Policy) + "<br>";
            }
            catch
            {
            }

            //Obter accuracy
            String sSeconds = String.Empty;
            // Each accuracy part keeps its empty default whenever reading it throws.
            String sMillisecons = String.Empty;
            String sMicroseconds = String.Empty;
            try
            {
                sSeconds = timeStampToken.TimeStampInfo.Accuracy.Seconds.ToString();
            }
            catch
            { }

            try
            {
                sMillisecons = timeStampToken.TimeStampInfo.Accuracy.Millis.ToString();
            }
            catch
            { }

            try
            {
                sMicroseconds = timeStampToken.TimeStampInfo.Accuracy.Micros.ToString();
            }
            catch
            { }

            try
            {
                // The Accuracy heading is written only when at least one part was read. Each part
                // present then follows it, ending with "; ".
                if (sSeconds != String.Empty || sMillisecons != String.Empty || sMicroseconds != String.Empty)
                {
                    this.LabelInfo.Text += "<b>Accuracy:</b> ";
                }

                if (sSeconds != String.Empty)
                {
                    this.LabelInfo.Text += sSeconds + " seconds; ";
                }
                if (sMillisecons != String.Empty)
                {
                    this.LabelInfo.Text += sMillisecons + " milliseconds; ";
                }
                if (sMicroseconds != String.Empty)
                {
                    this.LabelInfo.Text += sMicroseconds + " microseconds; ";
                }
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            // Any failure not handled by an inner block is logged with the caller's address. The
            // partial details are then cleared and replaced by the error message.
            Log.WriteLog(Log._ONLINE_TSA_REQUEST, "Obtaining TSA Error: " + ex.Message, GetIP());

            this.LabelInfo.Text = String.Empty;
            this.LabelError.Text = "An error has occurred: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns the client address for log entries, or an empty string if the request cannot supply
    /// one.
    /// </summary>
    private String GetIP()
    {
        try
        {
            return Request.UserHostAddress;
        }
        catch
        {
            return String.Empty;
        }
    }

    /// <summary>
    /// Handles the download TSA response file
    /// </summary>
    protected void LinkButtonDownloadTSAResponse_Click(object sender, EventArgs e)
    {
        try
        {
            Response.ContentType = "application/octet-stream";
            Response.AppendHeader("Content-Disposition", "attachment;filename=Response.tsr");
            // Decodes the reply that ButtonApplyTimestamp_Click stored and sends it as
            // Response.tsr. An empty or invalid field throws and is silently ignored.
            Response.BinaryWrite(Convert.FromBase64String(this.HiddenFieldTSA.Value));
            Response.Flush(); Response.SuppressContent = true; // Mono goes on rendering the page after End
            Response.End();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Cancels the timestamping request
    /// </summary>
    protected void ButtonCancel_Click(object sender, EventArgs e)
    {
        try
        {
            // Leaves for the main page without changing anything.
            Response.Redirect(Helper._PAGE_MAIN_);
        }
        catch { }
    }
}
