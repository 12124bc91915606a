/*
 * Answers time-stamp requests posted as a raw body. Page_Load reads the body, loads the cached
 * settings and writes whatever getTSAResponse returns. getTSAResponse tries to parse the body as
 * an RFC 3161 TimeStampRequest and picks the signing hash. It then checks the trial state, a
 * clock-fault flag file, optional user credentials with a per-user quota, and the nonce and policy
 * rules; obtainTimeStampToken turns each refusal into a signed rejection. A body that does not
 * parse goes to obtainTimeStampTokenForAuthenticode, whose CMS reply is sent as base64 unless
 * configured otherwise. The per-request fields tsaSettings, hashAlgorithmTSA and currentUserForLog
 * must be set before the issuing and logging methods read them, while serial numbers come from one
 * counter shared by every request in the process.
 */
using System;
using X509;
using System.Collections;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.IO;
using System.Threading;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Collections.Specialized;

public partial class Get : System.Web.UI.Page
{
    /// <summary>
    /// Replaced at the start of Page_Load; the initializer only supplies a value before that.
    /// </summary>
    DateTime RequestTime = DateTime.Now;

    // tsa settings
    private TSASettings tsaSettings;

    // request and responses
    private byte[] TSARequest;
    private byte[] TSAResponse;

    /// <summary>
    /// Static, so every request in the process draws from it. It starts at the UTC tick count when
    /// the type is initialized, and Interlocked.Increment hands each caller a distinct value even
    /// when requests run at once: a seed of N gives N+1 and N+2 to two requests.
    /// </summary>
    private static long _lastSerialNumber = DateTime.UtcNow.Ticks;
    private long getSerialNumber()
    {
        return Interlocked.Increment(ref _lastSerialNumber);
    }
    /// <summary>
    /// Set to the issue time on a granted token; rejections log whatever value it holds, which is
    /// the creation time of this page instance.
    /// </summary>
    private DateTime ResponseTime = DateTime.UtcNow;
    private String ResponseString = String.Empty;

    private String PolicyId = String.Empty;

    private byte[] TSACertificate;
    /// <summary>
    /// Digest algorithm OID used to sign responses; getTSAResponse replaces it from the settings
    /// before any token is built, and the log names it through Log.FromOIDToName.
    /// </summary>
    private String hashAlgorithmTSA = "1.3.14.3.2.26";

    /// <summary>
    /// Stays "-" unless an internal token or a user name is found, and is written into each
    /// response log line.
    /// </summary>
    private String currentUserForLog = "-";

    #region Auxiliary methods

    /// <summary>
    /// Write TSA response log
    /// </summary>
    private void writeTSAResponseLog(DateTime TSATime, String responseCode, String responseMessage, String hashAlgorithm, X509Certificate2 TSACertificate, String TSARespSerialNumber, String account, String IP)
    {
        try
        {
            // Nothing is recorded unless the settings enable logging of all responses.
            if (tsaSettings.LogAllTSAResponses)
            {
                // Time parts are not zero-padded: 9 h 5 min 3 s 7 ms gives "9:5:3.7ms" after the
                // short date.
                String timeIssued = TSATime.ToShortDateString() + " " + TSATime.Hour.ToString() + ":" + TSATime.Minute.ToString() + ":" + TSATime.Second.ToString() + "." + TSATime.Millisecond.ToString() + "ms";
                // Appends one CSV row of ten quoted fields: logging time, issue time, status code,
                // message, hash name, response serial, TSA certificate subject and serial, account
                // and IP.
                TSAResponseLog.Append("\"" + System.DateTime.Now.ToString() + "\"," + "\"" + timeIssued + "\"," + "\"" + responseCode + "\"," + "\"" + responseMessage + "\"," + "\"" + Log.FromOIDToName(hashAlgorithmTSA) + "\"," + "\"" + TSARespSerialNumber + "\"," + "\"" + TSACertificate.Subject + "\"," + "\"" + TSACertificate.SerialNumber + "\"," + "\"" + account + "\"," + "\"" + IP + "\"");
            }
        }
        catch (Exception ex)
        {
            // A logging failure is recorded in the general log and swallowed, so it never blocks
            // the reply.
            Log.WriteLog(Log._IO_OPERATION, "Error on writing the TSA Response:" + ex.Message, "localhost");
        }
    }

    // obtain time stamp token as byte array
    private byte[] obtainTimeStampToken(byte[] requestBytes, Boolean error, String message)
    {
        // Returns a DER TimeStampResp, granted or rejected, or null on a configuration problem or
        // any exception; null makes Page_Load answer with plain text.
        try
        {
            // Certificates from the store are found by thumbprint, so an empty thumbprint stops
            // here before the cache is asked.
            if (tsaSettings.CertificateLocation == DigitalCertificateLocation.microsoftStore)
            {
                if (String.IsNullOrEmpty(tsaSettings.CertificateThumbprint))
                {
                    Log.WriteLog(Log._TSA_CONFIGURATION_ERROR, "The TSA certificate thumbprint saved on the configuration file is null or empty", getIP());
                    return null;
                }
            }

            X509Certificate2 tsaCertificate;
            IList tsaCertificateChain;
            // TSACertificateCache.Get fills both out values from the settings; the certificate
            // signs, and the chain is embedded in the token.
            TSACertificateCache.Get(tsaSettings, out tsaCertificate, out tsaCertificateChain); 
            if (tsaCertificate == null)
            {
                Log.WriteLog(Log._TSA_CONFIGURATION_ERROR, "The TSA Certificate cannot be found.", getIP());
                return null;
            }

            Org.BouncyCastle.X509.X509CertificateParser certificateParser = new Org.BouncyCastle.X509.X509CertificateParser();

            PolicyId = tsaSettings.CertificatePolicyID;

            TSACertificate = tsaCertificate.RawData;

            // The same certificate is passed twice, as the .NET object and as a BouncyCastle
            // certificate parsed from its DER bytes; hashAlgorithmTSA is the signing digest and
            // PolicyId the token's policy.
            TimeStampTokenGenerator generator = new TimeStampTokenGenerator(tsaCertificate, certificateParser.ReadCertificate(tsaCertificate.RawData), hashAlgorithmTSA, PolicyId, null, null);

            // Both flags are static members, so these lines set them process-wide and repeat the
            // assignment before every token.
            Org.BouncyCastle.Cms.CmsSignedDataGenerator.AddEssCertIDv2 = tsaSettings.IncludeEssCertId;

            Org.BouncyCastle.Tsp.TimeStampRequest.IncludeQcStatements = tsaSettings.IncludeQcStatements;

            // The token's TSA name is the certificate's subject DN.
            generator.SetTsa(new GeneralName(certificateParser.ReadCertificate(tsaCertificate.RawData).SubjectDN));

            if (tsaSettings.SetOrdering == true)
            {
                generator.SetOrdering(true);
            }

            // Accuracy is added only when enabled, with all three parts taken from the settings.
            if (tsaSettings.SetAccuracy)
            {
                generator.SetAccuracySeconds(tsaSettings.SetAccuracySeconds);
                generator.SetAccuracyMillis(tsaSettings.SetAccuracyMilliseconds);
                generator.SetAccuracyMicros(tsaSettings.SetAccuracyMicroseconds);
            }

            // The cached chain is packed into the token's certificate set.
            generator.SetCertificates(Org.BouncyCastle.X509.Store.X509StoreFactory.Create(
                      "Certificate/Collection",
                      new Org.BouncyCastle.X509.Store.X509CollectionStoreParameters(tsaCertificateChain)));

            TimeStampResponseGenerator timeStampResponseGenerator = new TimeStampResponseGenerator(generator, TspAlgorithms.Allowed);
            timeStampResponseGenerator.AddStatusStringOperationOkay = false;

            TimeStampResponse response;
            if (!error)
            {
                // Each granted token takes a fresh serial, passed to BouncyCastle as its decimal
                // text, and a UTC genTime that is also the logged issue time.
                long serialNumber = getSerialNumber();
                ResponseString = "OK";
                ResponseTime = DateTime.UtcNow;
                response = timeStampResponseGenerator.Generate(new TimeStampRequest(requestBytes), new Org.BouncyCastle.Math.BigInteger(serialNumber.ToString()), ResponseTime);

                writeTSAResponseLog(ResponseTime, PkiStatus.Granted.ToString(), "OK", hashAlgorithmTSA, tsaCertificate, serialNumber.ToString(), currentUserForLog, getIP());
            }
            else
            {
                // Every refusal gets a rejection status; only the invalid-time message carries the
                // timeNotAvailable failure info, any other gets systemFailure, and the message
                // text becomes the status string. This path does not parse the request, so even an
                // Authenticode body gets an RFC 3161 rejection.
                PkiStatus errorStatus = PkiStatus.Rejection;
                if (message == Log._INVALID_TSA_TIME_ERROR_STATUS)
                {
                    response = timeStampResponseGenerator.GenerateFailResponse(errorStatus, PkiFailureInfo.TimeNotAvailable, message);
                    writeTSAResponseLog(ResponseTime, errorStatus.ToString(), message, hashAlgorithmTSA, tsaCertificate, "-", currentUserForLog, getIP()); 
                }     
                else
                {
                    response = timeStampResponseGenerator.GenerateFailResponse(errorStatus, PkiFailureInfo.SystemFailure, message);
                    writeTSAResponseLog(ResponseTime, errorStatus.ToString(), message, hashAlgorithmTSA, tsaCertificate, "-", currentUserForLog, getIP());
                }
                
            }

            // increase the counter of TimeStamps issued
            Helper.IncreaseTSACounter();

            // Granted and rejected responses alike pass the counter increment above before being
            // encoded.
            return response.GetEncoded();
        }
        catch (Exception ex)
        {
            // Any exception, whether from parsing the request or from signing, is logged and turns
            // into null.
            Log.WriteLog(Log._ISSUING_TSA_RESPONSE_ERROR, "ObtainTimeStampToken error: " + ex.Message, getIP());
            return null;
        }
    }

    /// <summary>
    /// Obtain time stamp token for Authenticode as byte array
    /// </summary>
    private byte[] obtainTimeStampTokenForAuthenticode(byte[] requestBytes)
    {
        // Makes the same configuration checks as obtainTimeStampToken but answers with a CMS
        // SignedData instead of an RFC 3161 response; returns null on any failure.
        try
        {
            if (tsaSettings.CertificateLocation == DigitalCertificateLocation.microsoftStore)
            {
                if (String.IsNullOrEmpty(tsaSettings.CertificateThumbprint))
                {
                    Log.WriteLog(Log._TSA_CONFIGURATION_ERROR, "The TSA certificate thumbprint saved on the configuration file is null or empty", getIP());
                    return null;
                }
            }

            // get the TSA digital certificate
            X509Certificate2 tsaCertificate;
            IList tsaCertificateChain;
            TSACertificateCache.Get(tsaSettings, out tsaCertificate, out tsaCertificateChain);
            if (tsaCertificate == null)
            {
                Log.WriteLog(Log._TSA_CONFIGURATION_ERROR, "The TSA Certificate cannot be found.", getIP());
                return null;
            }

            Org.BouncyCastle.X509.X509CertificateParser certificateParser = new Org.BouncyCastle.X509.X509CertificateParser();

            TSACertificate = tsaCertificate.RawData;

            // The body is base64 text, possibly broken into lines, so control characters are
            // stripped before decoding. The signature to stamp is taken as the octets inside the
            // tagged element at index 1 of the sequence at index 1 of the outer sequence; any
            // other layout throws and ends in null.
            byte[] messageAuthenticode = Asn1OctetString.GetInstance(Asn1TaggedObject.GetInstance(Asn1Sequence.GetInstance(Asn1Sequence.GetInstance(new Asn1InputStream(Convert.FromBase64String(removeNonPrintableCharacters(TSARequest))).ReadObject())[1])[1]).GetObject()).GetOctets();
           
            // add digest
            CmsSignedDataGenerator generator = new CmsSignedDataGenerator();

            Org.BouncyCastle.X509.Store.IX509Store x509Certs = Org.BouncyCastle.X509.Store.X509StoreFactory.Create(
                      "Certificate/Collection",
                      new Org.BouncyCastle.X509.Store.X509CollectionStoreParameters(tsaCertificateChain));
            generator.AddCertificates(x509Certs);

            // The signer uses hashAlgorithmTSA with no extra signed or unsigned attributes, and
            // the Generate call below embeds the octets as signed content (its true argument)
            // rather than signing them detached.
            generator.AddSigner(tsaCertificate, certificateParser.ReadCertificate(tsaCertificate.RawData), hashAlgorithmTSA, null, null);

            // issue TSA response
            byte[] response = generator.Generate(tsaCertificate, "1.2.840.113549.1.7.1", new CmsProcessableByteArray(messageAuthenticode), true).GetEncoded();

            // Logged with status "0", no serial, and the UTC time of logging as the issue time.
            writeTSAResponseLog(DateTime.UtcNow, "0", "Authenticode", hashAlgorithmTSA, tsaCertificate, "-", currentUserForLog, getIP());

            // increase the counter of TimeStamps issued
            Helper.IncreaseTSACounter();

            return response;
        }
        catch (Exception ex)
        {
            Log.WriteLog(Log.ISSUING_TSA_AUTHENTICODE_RESPONSE_ERROR, "Authenticode error: " + ex.Message, getIP());
            return null;
        }
    }

    // remove the non-printable caracters
    private string removeNonPrintableCharacters(Byte[] s)
    {
        StringBuilder stringBuilder = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            // Bytes below 32, such as CR, LF and tab, are dropped, and each other byte becomes one
            // char, so "QUJD\r\n" turns into "QUJD"; this only suits ASCII base64 text.
            if (s[i] < 32) continue;
            else stringBuilder.Append((char)s[i]);
        }
        return stringBuilder.ToString();
    }

    // get the IP Address when possible
    private string getIP()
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

    // return an error response in ASCII
    private byte[] returnErrorResponse(String response)
    {
        // Characters outside ASCII turn into '?'; every caller here passes fixed English text.
        return System.Text.Encoding.ASCII.GetBytes(response);
    }

    // read configuration
    private void readConfiguration()
    {
        try
        {
            // Any failure reaches Page_Load, which logs it as a configuration error.
            tsaSettings = TSASettingsCache.Get();
        }
        catch
        {
            throw;
        }
    }

    // get TSA response
    private byte[] getTSAResponse()
    {
        try
        {
            TSAUser pUser = null;

            TimeStampRequest request = null;
            // A body that is not an RFC 3161 request leaves request null, which later selects the
            // Authenticode path.
            try
            {
                request = new TimeStampRequest(TSARequest);
            }
            catch
            {
            }

            // Setting 0 follows the request's message imprint algorithm, or sha1 when there is no
            // request; 1, 2 and 3 fix sha1, sha256 and sha512, and any other value keeps the
            // field's initial OID.
            if (tsaSettings.TSAResponseHashAlgorithm == 0)
            {
                if (request != null)
                    hashAlgorithmTSA = request.MessageImprintAlgOid;
                else
                    hashAlgorithmTSA = Log.FromNameToOID("sha1");
            }
            if (tsaSettings.TSAResponseHashAlgorithm == 1)
            {
                hashAlgorithmTSA = Log.FromNameToOID("sha1");
            }
            if (tsaSettings.TSAResponseHashAlgorithm == 2)
            {
                hashAlgorithmTSA = Log.FromNameToOID("sha256");
            }
            if (tsaSettings.TSAResponseHashAlgorithm == 3)
            {
                hashAlgorithmTSA = Log.FromNameToOID("sha512");
            }

            // if trial period is expired
            if (!Helper.IsRegistered())
            {
                if (Helper.TrialVerisonIsExpired() == "The trial version is expired.")
                {
                    Log.WriteLog(Log._ISSUING_TSA_RESPONSE_ERROR, "The trial version is expired.", getIP());
                    return obtainTimeStampToken(TSARequest, true, "The trial version is expired.");
                }
            }

            // if the system time is not valid
            if (File.Exists(Server.MapPath(Helper._INVALID_TSA_TIME_FILE)))
            {
                Log.WriteLog(Log._INVALID_TSA_TIME_ERROR, Log._INVALID_TSA_TIME_ERROR_STATUS, getIP());
                return obtainTimeStampToken(TSARequest, true, Log._INVALID_TSA_TIME_ERROR_STATUS);
            }

            Boolean skipUserAuthentication = false;

            try
            {
                // A query value equal to the internal token skips user authentication; the two
                // parameters differ only in the account name written to the log.
                if (!String.IsNullOrEmpty(Request.QueryString["test"]))
                {
                    if (Request.QueryString["test"] == Helper._INTERNAL_REQUEST_TOKEN_)
                    {
                        skipUserAuthentication = true;
                        currentUserForLog = "internalTestOperation";
                    }
                }
            }
            catch { }

            try
            {
                if (!String.IsNullOrEmpty(Request.QueryString["onlineTSARequest"]))
                {
                    if (Request.QueryString["onlineTSARequest"] == Helper._INTERNAL_REQUEST_TOKEN_)
                    {
                        skipUserAuthentication = true;
                        currentUserForLog = "internalTsaRequest";
                    }
                }
            }
            catch { }

            // read the TSA response
            byte[] response = null;

            // Authentication applies to both request kinds when the settings require it and no
            // internal token matched.
            if (tsaSettings.AuthenticationIsRequired && skipUserAuthentication == false)
            {
                String userName = null;
                String password = null;

                NameValueCollection headers = Request.Headers;
                for (int index = 0; index < headers.Count; index++)
                {
                    string key = headers.GetKey(index);
                    string value = headers.Get(index);
                    if (key == "Authorization")
                    {
                        // Get the login and password from the authentication header.
                        String credentials = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(value.Replace("Basic ", String.Empty)));
                        // Basic credentials are split at the first colon: "alice:pa:ss" gives user
                        // "alice" and password "pa:ss". Without any colon the Substring call
                        // throws, and the request ends in the outer catch.
                        userName = credentials.Split(':')[0];
                        password = credentials.Substring(userName.Length + 1);
                    }
                }

                // authentication using query string parameters
                if (String.IsNullOrEmpty(userName))
                {
                    // The query parameters u and p are consulted only when no header name was
                    // found. Either one being present copies both, so p alone leaves userName null
                    // and the caller is refused below.
                    if (!String.IsNullOrEmpty(Request.QueryString["u"]) || !String.IsNullOrEmpty(Request.QueryString["p"]))
                    {
                        userName = Request.QueryString["u"];
                        password = Request.QueryString["p"];
                    }
                }

                // Unknown users and wrong passwords get the same generic rejection text, while the
                // log records which check failed.
                if (userName == null)
                {
                    Log.WriteLog(Log._ISSUING_TSA_RESPONSE_ERROR, "User cannot be empty (invalid credentials).", getIP());
                    return obtainTimeStampToken(TSARequest, true, "Invalid credentials to login to the TSA server.");
                }

                currentUserForLog = userName;
                // The user record is looked up by name in the users file under the application
                // path.
                pUser = TSAUserCounters.GetUser(Server.MapPath(Helper._TSA_USERS_), userName);

                if (pUser == null)
                {
                    Log.WriteLog(Log._ISSUING_TSA_RESPONSE_ERROR, "User not exist (invalid credentials).", getIP());
                    return obtainTimeStampToken(TSARequest, true, "Invalid credentials to login to the TSA server.");
                }

                if (!pUser.IsActive)
                {
                    Log.WriteLog(Log._ISSUING_TSA_RESPONSE_ERROR, "User is not active.", getIP());
                    return obtainTimeStampToken(TSARequest, true, "User is not active.");
                }

                if (!TSAUserCounters.VerifyPassword(userName, pUser.Password, password))
                {
                    Log.WriteLog(Log._ISSUING_TSA_RESPONSE_ERROR, "Incorrect password (invalid credentials).", getIP());
                    return obtainTimeStampToken(TSARequest, true, "Invalid credentials to login to the TSA server.");
                }

                // try to consume trials
                if (!TSAUserCounters.TryConsumeRequest(Server.MapPath(Helper._TSA_USERS_), userName))
                {
                    // The quota is consumed only after the password check passes, so failed logins
                    // spend nothing; a caller whose quota is exhausted is refused here.
                    Log.WriteLog(Log._ISSUING_TSA_RESPONSE_ERROR, "Not enough time stamp requests.", getIP());
                    return obtainTimeStampToken(TSARequest, true, "Not enough time stamp requests.");
                }
            }

            if (request != null)
            {
                // Nonce and policy checks apply only to RFC 3161 requests. With
                // RejectRequestsWithDifferentPolicyID set, a missing policy gets its own message,
                // and any present policy must equal the configured certificate policy ID exactly.
                if (tsaSettings.RequireNonce && request.Nonce == null)
                {
                    ResponseString = "Invalid TSA Request. NONCE field must be set.";
                    Log.WriteLog(Log._ISSUING_TSA_RESPONSE_ERROR, ResponseString, getIP());
                    return obtainTimeStampToken(TSARequest, true, ResponseString);
                }

                if (tsaSettings.RejectRequestsWithDifferentPolicyID)
                {
                    if (String.IsNullOrEmpty(request.ReqPolicy))
                    {
                        ResponseString = "Invalid TSA Request. TSA Policy ID field must be set.";
                        Log.WriteLog(Log._ISSUING_TSA_RESPONSE_ERROR, ResponseString, getIP());
                        return obtainTimeStampToken(TSARequest, true, ResponseString);
                    }

                    if (request.ReqPolicy != tsaSettings.CertificatePolicyID)
                    {
                        ResponseString = "Invalid TSA Request. The TSA Policy ID is not accepted by the TSA Server.";
                        Log.WriteLog(Log._ISSUING_TSA_RESPONSE_ERROR, ResponseString, getIP());
                        return obtainTimeStampToken(TSARequest, true, ResponseString);
                    }
                }

                // Only a request that passes every check gets a granted token.
                response = obtainTimeStampToken(TSARequest, false, String.Empty);
            }
            else
            {
                // Repeats the hash choice made above; with no parsed request, setting 0 gives sha1
                // here as well.
                if (tsaSettings.TSAResponseHashAlgorithm == 0)
                {
                    hashAlgorithmTSA = Log.FromNameToOID("sha1");
                }
                if (tsaSettings.TSAResponseHashAlgorithm == 1)
                {
                    hashAlgorithmTSA = Log.FromNameToOID("sha1");
                }
                if (tsaSettings.TSAResponseHashAlgorithm == 2)
                {
                    hashAlgorithmTSA = Log.FromNameToOID("sha256");
                }
                if (tsaSettings.TSAResponseHashAlgorithm == 3)
                {
                    hashAlgorithmTSA = Log.FromNameToOID("sha512");
                }

                // Authenticode requests skip the nonce and policy checks but go through the same
                // license, clock, authentication and quota steps.
                response = obtainTimeStampTokenForAuthenticode(TSARequest);

                // response to authenticode request
                Response.Clear();
                // This content type is the signal that Page_Load uses to send the reply as base64.
                Response.ContentType = "application/octet-stream";
            }

            return response;
        }
        catch (Exception ex)
        {
            // Rethrown so that Page_Load logs it again and answers with plain text.
            Log.WriteLog(Log._ISSUING_TSA_RESPONSE_ERROR, "Time stamp request token error: " + ex.Message, getIP());
            throw;
        }
    }

    #endregion

    #region Events methods

    // issue the TSA response
    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            RequestTime = System.DateTime.Now;

            TSARequest = Request.BinaryRead(Request.TotalBytes);

            // A request with no body, such as a browser visit, gets only a text banner and no
            // token.
            if (TSARequest.Length == 0)
            {
                Response.BinaryWrite(returnErrorResponse("RFC 3161 and Authenticode TSA Server"));
                return;
            }

            // default content type
            Response.ContentType = "application/timestamp-reply";
            // The RFC 3161 content type is the default; getTSAResponse changes it only for
            // Authenticode.
            Response.Clear();

            // read the configuration file
            try
            {
                this.readConfiguration();
            }
            catch (Exception ex)
            {
                // A settings failure ends the request with plain text and no token.
                Log.WriteLog(Log._TSA_CONFIGURATION_ERROR, "Invalid configuration file. Rebuild the configuration file from configuration page." + ex.Message, getIP());
                Response.BinaryWrite(returnErrorResponse("TSA Response error."));
                return;
            }

            this.TSAResponse = getTSAResponse();
            // Null means no response could be built, including configuration errors already logged
            // inside the issuing methods.
            if (this.TSAResponse == null)
            {
                Response.BinaryWrite(returnErrorResponse("TSA Response error."));
                return;
            }

            // Authenticode replies are base64 text unless NotEncodeAsBase64 is set; RFC 3161
            // replies go out as raw DER below.
            if (Response.ContentType == "application/octet-stream" && !tsaSettings.NotEncodeAsBase64)
            {
                Response.Write(Convert.ToBase64String(this.TSAResponse));
                return;
            }

            Response.BinaryWrite(this.TSAResponse);
        }
        catch (Exception ex)
        {
            // The error text goes out as ASCII bytes under whatever content type was already set.
            Log.WriteLog(Log._ISSUING_TSA_RESPONSE_ERROR, "Time stamp token error: " + ex.Message, getIP());
            Response.BinaryWrite(returnErrorResponse("TSA Response error."));
        }
    }

    #endregion
}
