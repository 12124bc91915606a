/*
 * Reads an uploaded timestamp file, either as a full RFC 3161 response or as a bare CMS-signed
 * token, and lists its contents in LabelFileTsrData. The signature is checked together with the
 * signing certificate's chain. The token's fields are appended one at a time, each in its own try
 * block so that a missing field does not stop the rest. The embedded signer certificate is stored
 * base64-encoded in HiddenFieldTSA for LinkButtonTSACertificate_Click to download on a later
 * postback.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;

using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;

public class Verify : System.Web.UI.Page
{
    protected HtmlForm form1;
    protected Label LabelInfo;
    protected FileUpload FileUploadTSR;
    protected Label LabelFileTsrData;
    protected LinkButton LinkButtonTSACertificate;
    protected HiddenField HiddenFieldTSA;
    protected Button ButtonCancel;
    protected Button ButtonVerify;

    /// <summary>
    /// Page load event
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        //Nothing to do here
    }

    /// <summary>
    /// Starts the validation of the timestamping response file
    /// </summary>
    protected void ButtonVerify_Click(object sender, EventArgs e)
    {
        try
        {
            //Validations
            this.LabelInfo.Text = String.Empty;
            this.LabelInfo.Visible = false;
            this.LinkButtonTSACertificate.Visible = false;
            // With no file chosen the handler stops after clearing and hiding the previous output.
            if (String.IsNullOrEmpty(this.FileUploadTSR.FileName))
            {
                return;
            }

            //Analyze TSP response
            TimeStampToken timeStampToken = null;
            TimeStampResponse response = null;
            try
            {
                // If the bytes do not parse as a full response, the catch reads them as a bare CMS
                // token and drops the status line.
                response = new TimeStampResponse(this.FileUploadTSR.FileBytes);
                String statusString = response.GetStatusString();
                if (!String.IsNullOrEmpty(statusString))
                {
                    // The authority's free-text status is HTML-encoded because the label renders
                    // markup. It is added only when present.
                    statusString = "; <b>Response message:</b> " + HttpUtility.HtmlEncode(statusString);
                }
                this.LabelFileTsrData.Visible = true;
                this.LabelFileTsrData.Text = "<b>Response status:</b> " + response.Status.ToString() + statusString + "<br>";
                if (response.TimeStampToken == null)
                {
                    // A response with no token, such as a rejection, shows only its status.
                    return;
                }
                timeStampToken = response.TimeStampToken;
            }
            catch
            {
                // If this second parse also throws, the outer catch reports the file as an invalid
                // time stamping response.
                timeStampToken = new TimeStampToken(new CmsSignedData(this.FileUploadTSR.FileBytes));
                this.LabelFileTsrData.Text = String.Empty;
            }

            //Verify TSP signature
            String hashFromResponse = null; //Save the TSP response hash algorithme
            try
            {
                SignedCms signedCms = new SignedCms();
                signedCms.Decode(timeStampToken.GetEncoded());
                // Saves the digest algorithm that the first signer used to sign the token, so it
                // can be shown next to the imprint algorithm below.
                hashFromResponse = signedCms.SignerInfos[0].DigestAlgorithm.FriendlyName;
                try
                {
                    // The false argument verifies the signature and the signing certificate's chain
                    // up to a trusted root.
                    signedCms.CheckSignature(false);
                    this.LabelFileTsrData.Text += "<b>Is TSA Response valid:</b> True<br>";
                }
                catch (Exception ex)
                {
                    // A failed signature or chain check is shown in red as a warning. The
                    // remaining fields are still listed.
                    this.LabelFileTsrData.Text += "<font color='red'><b>TSA Response might not be valid:</b> " + HttpUtility.HtmlEncode(ex.Message) + "<br></font>";
                }
            }
            catch
            {
            }

            //Obter Time Stamp Generalized Time
            try
            {
                DateTime dTimeStamp = timeStampToken.TimeStampInfo.GenTime;
                // Parts are printed without zero padding, so 09:05:03.007 shows as 9:5:3.7ms.
                this.LabelFileTsrData.Text += "<b>Time Stamp Generalized Time (UTC): </b>" + dTimeStamp.ToShortDateString() + " " + dTimeStamp.Hour.ToString() + ":" + dTimeStamp.Minute.ToString() + ":" + dTimeStamp.Second.ToString() + "." + dTimeStamp.Millisecond.ToString() + "ms<br>";
            }
            catch
            {
            }

            //Obter Serial number
            try
            {
                this.LabelFileTsrData.Text += "<b>Serial number:</b> " + timeStampToken.TimeStampInfo.SerialNumber.ToString() + "<br>";
            }
            catch
            {
            }

            //Obter Nonce
            try
            {
                this.LabelFileTsrData.Text += "<b>Nonce:</b> " + timeStampToken.TimeStampInfo.Nonce.ToString() + "<br>";
            }
            catch
            {
            }

            //Obter IsOrdered
            try
            {
                this.LabelFileTsrData.Text += "<b>Is ordered:</b> " + timeStampToken.TimeStampInfo.IsOrdered.ToString() + "<br>";
            }
            catch
            {
            }

            //Obter Hash algorithm
            try
            {
                // This is the algorithm of the message imprint inside the token, which came from
                // the request. The signer's digest algorithm follows on the next line.
                this.LabelFileTsrData.Text += "<b>Hash algorithm (from TSA Request):</b> " + new Oid(timeStampToken.TimeStampInfo.HashAlgorithm.ObjectID.Id).FriendlyName + "<br>";
            }
            catch
            {
            }

            //Obter Hash from TSA response
            try
            {
                if (!string.IsNullOrEmpty(hashFromResponse))
                {
                    this.LabelFileTsrData.Text += "<b>Hash algorithm (from TSA Response):</b> " + HttpUtility.HtmlEncode(hashFromResponse) + "<br>";
                }
            }
            catch
            {
            }

            //Obter TSA policy
            try
            {
                this.LabelFileTsrData.Text += "<b>TSA Policy:</b> " + HttpUtility.HtmlEncode(timeStampToken.TimeStampInfo.Policy) + "<br>";
            }
            catch
            {
            }

            //Obter accuracy
            String sSeconds = String.Empty;
            // Each accuracy part stays empty whenever reading it throws.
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
                // The Accuracy heading is written only when at least one part was read.
                if (sSeconds != string.Empty || sMillisecons != string.Empty || sMicroseconds != string.Empty)
                {
                    this.LabelFileTsrData.Text += "<b>Accuracy:</b> ";
                }

                if (sSeconds != string.Empty)
                {
                    this.LabelFileTsrData.Text += sSeconds + " seconds; ";
                }
                if (sMillisecons != string.Empty)
                {
                    this.LabelFileTsrData.Text += sMillisecons + " milliseconds; ";
                }
                if (sMicroseconds != string.Empty)
                {
                    this.LabelFileTsrData.Text += sMicroseconds + " microseconds; ";
                }
            }
            catch
            {
            }

            //Obter identificação do PFX
            try
            {
                SignedCms signedCms = new SignedCms();
                signedCms.Decode(timeStampToken.GetEncoded());
                // Takes the first certificate embedded in the token. A token with no certificates
                // throws here, and the error is logged while the download link stays hidden.
                this.HiddenFieldTSA.Value = Convert.ToBase64String(signedCms.Certificates[0].RawData);
                this.LinkButtonTSACertificate.Visible = true;
            }
            catch (Exception ex)
            {
                Log.WriteLog(Log._VERIFY_RESPONSE_ERROR, "Error obtaining the TSA certificate from the TSA response: " + ex.Message, GetIP());
            }
        }
        catch (Exception ex)
        {
            // Reached when the whole parse fails. The log entry keeps the detail, and the user
            // sees only a generic message.
            Log.WriteLog(Log._VERIFY_RESPONSE_ERROR, "Verification error: " + ex.Message, GetIP());

            this.LabelFileTsrData.Text = String.Empty;
            Helper.ShowMessage(this.LabelInfo, true, "Invalid time stamping response file.");
        }
    }

    /// <summary>
    /// Gets the IP
    /// </summary>
    private String GetIP()
    {
        // Returns the client address for log entries, or an empty string if the request cannot
        // supply one.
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
    /// Allows the download of the TSA timestap certificate
    /// </summary>
    protected void LinkButtonTSACertificate_Click(object sender, EventArgs e)
    {
        try
        {
            Response.ContentType = "Security Certificate";
            Response.AppendHeader("Content-Disposition", "attachment;filename=TSACertificate.cer");
            // Writes the stored base64 text itself, not decoded bytes, so the downloaded .cer file
            // holds the certificate in base64 form without PEM header lines.
            Response.Write(this.HiddenFieldTSA.Value);
            Response.Flush(); Response.SuppressContent = true; // Mono goes on rendering the page after End
            Response.End();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Cancels the timestamping validation operation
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
