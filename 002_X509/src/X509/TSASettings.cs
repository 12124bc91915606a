/*
 * Holds every time-stamp server setting and moves it to and from the encrypted XML config file
 * through XMLConfig. Constructing a TSASettings creates the file from default values when it is
 * missing. ReadConfiguration overwrites the fields from the file, and SaveConfiguration writes all
 * of them back. CertificateLocation, one of the DigitalCertificateLocation strings, decides which
 * certificate-source fields matter.
 */
using System;
using System.IO;
using System.Web.Hosting;


namespace X509
{
	/// <summary>
	/// These strings are saved as the CertificateLocation value and compared by value when read
	/// back, so changing them makes existing files no longer match.
	/// </summary>
	class DigitalCertificateLocation{
		public DigitalCertificateLocation() {}
		internal static string microsoftStore = "Microsoft Store";
		internal static string pfxFile = "PFX File";
		internal static string pkcs11 = "PKCS11";
	}

	public class TSASettings{
        public string CertificateThumbprint;
        /// <summary>
        /// Saved as "0" or "1". The certificate cache treats "1" as the machine store.
        /// </summary>
        public string CertificateStore = "0";
        public string CertificateLocation = DigitalCertificateLocation.microsoftStore;
        public string PKCS11DriverPath;
        public int PKCS11SlotNumber;
        public string PKCS11Pin;
        public string PKCS11CertificateFile;
        public string PFXFileName;
        public string PFXPassword;
        public int TSAResponseHashAlgorithm;
        public string CertificatePolicyID = "1.3.6.1.4.1.13762.3";
        public bool RejectRequestsWithDifferentPolicyID;
        public bool SetOrdering;
        public bool RequireNonce;
        public bool IncludeWholeChain;
        public bool IncludeEssCertId;
        public bool IncludeQcStatements;
        public bool NotEncodeAsBase64;
        public bool SetAccuracy;
        public int SetAccuracySeconds;
        public int SetAccuracyMilliseconds;
        public int SetAccuracyMicroseconds;
        public bool AuthenticationIsRequired;
		public bool LogAllTSAResponses;
        
        /// <summary>
        /// Constructor
        /// </summary>
        public TSASettings(){
            // Every new instance checks the disk. A missing file is written at once from this
            // object's defaults, so the first read afterwards sees those defaults.
            if (!File.Exists(HostingEnvironment.MapPath("~/" + Helper._CONFIG_FILE_)))
                SaveConfiguration();
        }

        #region public methods
        /// <summary>
        /// Required booleans and accuracy integers use Parse, so a missing key (null) or bad text
        /// aborts the read. Optional booleans keep their current value, and the slot number and
        /// hash algorithm fall back to 0. Fields are assigned in order, so a failure partway leaves
        /// the earlier ones already changed.
        /// </summary>
        public void ReadConfiguration(){
            try{
                XMLConfig xmlconfig = new XMLConfig(HostingEnvironment.MapPath("~/" + Helper._CONFIG_FILE_), Helper._GENERAL_PASSWD_);
                xmlconfig.ReadConfiguration();
                CertificateStore = xmlconfig.GetConfigValue("CertificateStore");
                // A value saved as null is written as an empty element and comes back here as an
                // empty string. A key absent from the file yields null, replacing the field's
                // default.
                CertificateThumbprint = xmlconfig.GetConfigValue("CertificateThumbprint");
                CertificateLocation = xmlconfig.GetConfigValue("CertificateLocation");
                PFXFileName = xmlconfig.GetConfigValue("PFXFileName");
                PFXPassword = xmlconfig.GetConfigValue("PFXPassword");
                PKCS11DriverPath = xmlconfig.GetConfigValue("PKCS11DriverPath");
                try { PKCS11SlotNumber = Int32.Parse(xmlconfig.GetConfigValue("PKCS11SlotNumber")); } catch { PKCS11SlotNumber = 0; }
                PKCS11Pin = xmlconfig.GetConfigValue("PKCS11Pin");
                PKCS11CertificateFile = xmlconfig.GetConfigValue("PKCS11CertificateFile");
                try { TSAResponseHashAlgorithm = Int32.Parse(xmlconfig.GetConfigValue("TSAResponseHashAlgorithm")); } catch { TSAResponseHashAlgorithm = 0; }
                CertificatePolicyID = xmlconfig.GetConfigValue("CertificatePolicyID");
                // Boolean.Parse accepts the True/False text written by SaveConfiguration, in any
                // letter case.
                RejectRequestsWithDifferentPolicyID = Boolean.Parse(xmlconfig.GetConfigValue("RejectRequestsWithDifferentPolicyID"));
                SetOrdering = Boolean.Parse(xmlconfig.GetConfigValue("SetOrdering"));
                RequireNonce = Boolean.Parse(xmlconfig.GetConfigValue("RequireNonce"));
                IncludeWholeChain = Boolean.Parse(xmlconfig.GetConfigValue("IncludeWholeChain"));
                try { IncludeEssCertId = Boolean.Parse(xmlconfig.GetConfigValue("IncludeEssCertId")); } catch { }
                try { IncludeQcStatements = Boolean.Parse(xmlconfig.GetConfigValue("IncludeQcStatements")); } catch { }
                try { NotEncodeAsBase64 = Boolean.Parse(xmlconfig.GetConfigValue("NotEncodeAsBase64")); } catch { }
                SetAccuracy = Boolean.Parse(xmlconfig.GetConfigValue("SetAccuracy"));
                SetAccuracySeconds = int.Parse(xmlconfig.GetConfigValue("SetAccuracySeconds"));
                SetAccuracyMilliseconds = int.Parse(xmlconfig.GetConfigValue("SetAccuracyMilliseconds"));
                SetAccuracyMicroseconds = int.Parse(xmlconfig.GetConfigValue("SetAccuracyMicroseconds"));
                AuthenticationIsRequired = Boolean.Parse(xmlconfig.GetConfigValue("AuthenticationIsRequired"));
				try { LogAllTSAResponses = Boolean.Parse(xmlconfig.GetConfigValue("LogAllTSAResponses")); } catch { }
            }
            catch (Exception ex){
                // Every failure is rethrown as a plain Exception carrying only the inner message.
                throw new Exception("Time Stamp Server configuration file read error. Rebuild the configuration file: " + ex.Message);
            }
        }


        /// <summary>
        /// Starts from an empty XMLConfig and adds every field, so the whole file is rewritten, not
        /// merged. The PFX password and PKCS11 PIN are saved along with the rest inside the
        /// encrypted file.
        /// </summary>
        public void SaveConfiguration(){
            try{
                XMLConfig xmlconfig = new XMLConfig(HostingEnvironment.MapPath("~/" + Helper._CONFIG_FILE_), Helper._GENERAL_PASSWD_);
                // Normalizes the store flag so that any value other than "0" is saved as "1".
                if(CertificateStore == "0")
                    xmlconfig.SetConfigValue("CertificateStore", "0");
                else
                    xmlconfig.SetConfigValue("CertificateStore", "1");

                xmlconfig.SetConfigValue("CertificateThumbprint", CertificateThumbprint);
                xmlconfig.SetConfigValue("CertificateLocation", CertificateLocation.ToString());
                xmlconfig.SetConfigValue("PFXFileName", PFXFileName);
                xmlconfig.SetConfigValue("PFXPassword", PFXPassword);
                xmlconfig.SetConfigValue("PKCS11DriverPath", PKCS11DriverPath);
                // Numbers and booleans are saved with ToString so ReadConfiguration can parse them
                // back.
                xmlconfig.SetConfigValue("PKCS11SlotNumber", PKCS11SlotNumber.ToString());
                xmlconfig.SetConfigValue("PKCS11Pin", PKCS11Pin);
                xmlconfig.SetConfigValue("PKCS11CertificateFile", PKCS11CertificateFile);
                xmlconfig.SetConfigValue("TSAResponseHashAlgorithm", TSAResponseHashAlgorithm.ToString());
                xmlconfig.SetConfigValue("CertificatePolicyID", CertificatePolicyID);
                xmlconfig.SetConfigValue("RejectRequestsWithDifferentPolicyID", RejectRequestsWithDifferentPolicyID.ToString());
                xmlconfig.SetConfigValue("SetOrdering", SetOrdering.ToString());
                xmlconfig.SetConfigValue("RequireNonce", RequireNonce.ToString());
                xmlconfig.SetConfigValue("IncludeWholeChain", IncludeWholeChain.ToString());
                xmlconfig.SetConfigValue("IncludeEssCertId", IncludeEssCertId.ToString());
                xmlconfig.SetConfigValue("IncludeQcStatements", IncludeQcStatements.ToString());
                xmlconfig.SetConfigValue("NotEncodeAsBase64", NotEncodeAsBase64.ToString());
                xmlconfig.SetConfigValue("SetAccuracy", SetAccuracy.ToString());
                xmlconfig.SetConfigValue("SetAccuracySeconds", SetAccuracySeconds.ToString());
                xmlconfig.SetConfigValue("SetAccuracyMilliseconds", SetAccuracyMilliseconds.ToString());
                xmlconfig.SetConfigValue("SetAccuracyMicroseconds", SetAccuracyMicroseconds.ToString());
                xmlconfig.SetConfigValue("AuthenticationIsRequired", AuthenticationIsRequired.ToString());
				xmlconfig.SetConfigValue("LogAllTSAResponses", LogAllTSAResponses.ToString());
                xmlconfig.SaveConfigFile("TSA Server Configuration");
            }
            catch(Exception ex){
                // Also wraps write errors from the constructor's first save.
                throw new Exception("TSA configuration file write error: " + ex.Message);
            }
        }
        #endregion
	}
}
