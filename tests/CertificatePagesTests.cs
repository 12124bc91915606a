using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using X509;
using Xunit;

namespace Security.Tests
{
    // Certificate selection and creation, the PKCS#11 device (a SoftHSM2 token), Verify and Apply,
    // in the running site.
    [Collection("site")]
    public class CertificatePagesTests
    {
        private const string Module = "/usr/lib/softhsm/libsofthsm2.so";
        private readonly SiteFixture site;

        public CertificatePagesTests(SiteFixture site)
        {
            this.site = site;
            site.Configure();
        }

        private TimeStampToken Granted()
        {
            return site.Granted(TimeStampServerTests.NewRequest());
        }

        private Org.BouncyCastle.X509.X509Certificate PublicCertificateFile()
        {
            return new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(site.Site, "TSACertificate.cer")));
        }

        [Fact]
        public void CreatedCertificateDownloadsAndBecomesTheTsaCertificate()
        {
            Browser page = new Browser().Get(site.Url("check.aspx"));
            Assert.Equal("TSA Server Name field cannot be empty.", page.Post("ButtonGenerateCertificate", "CN", "", "Password", "made").Text("LabelInfo"));
            Assert.Equal("Invalid numeric parameter for Validity Period.", page.Post("ButtonGenerateCertificate", "CN", "Made TSA", "TextBoxPeriod", "x", "Password", "made").Text("LabelInfo"));
            Assert.Equal("PFX password field cannot be empty.", page.Post("ButtonGenerateCertificate", "CN", "Made TSA", "TextBoxPeriod", "2", "Password", "").Text("LabelInfo"));

            // A folder where the public certificate goes: its error, not the success.
            string publicCertificate = Path.Combine(site.Site, "TSACertificate.cer");
            File.Delete(publicCertificate);
            Directory.CreateDirectory(publicCertificate);
            Assert.StartsWith("The public TSA certificate cannot be written: ", page.Post("ButtonGenerateCertificate", "CN", "Made TSA", "Password", "made", "CheckBoxSaveAsDefaultCertificate", "on").Text("LabelInfo"));
            Directory.Delete(publicCertificate);

            page.Post("ButtonGenerateCertificate", "CN", "Made TSA", "O", "Made Org", "C", "PT", "TextBoxPeriod", "2", "DropDownListPeriod", "Months",
                "Password", "made", "CheckBoxSaveAsDefaultCertificate", "on");
            Assert.Equal("Time Stamping certificate was generated succesfully.", page.Text("LabelInfo"));

            X509Certificate2 made = new X509Certificate2(page.Post("ButtonDownloadCertificate").Bytes, "made");
            Assert.True(made.HasPrivateKey);
            Assert.Equal(new[] { "C=PT", "CN=Made TSA", "O=Made Org" }, made.Subject.Split(',').Select(part => part.Trim()).OrderBy(part => part));
            Assert.InRange(made.NotAfter, DateTime.Now.AddMonths(2).AddDays(-1), DateTime.Now.AddMonths(2).AddDays(1));
            X509Extension usage = made.Extensions["2.5.29.37"];
            Assert.True(usage.Critical);
            Assert.Equal("1.3.6.1.5.5.7.3.8", ((X509EnhancedKeyUsageExtension)usage).EnhancedKeyUsages[0].Value);

            Assert.Equal("PFX File", site.Setting("CertificateLocation"));
            Assert.Equal(made.Thumbprint, new X509Certificate2(PublicCertificateFile().GetEncoded()).Thumbprint);
            Assert.Contains("TSA certificate created", File.ReadAllText(site.Data("TSAServerLog.csv")));
            Granted().Validate(PublicCertificateFile());
        }

        [Fact]
        public void EllipticCurveCertificateInAPfxShowsItsErrorUnderMono()
        {
            Browser page = new Browser().Get(site.Url("check.aspx"));
            page.Post(null, "__EVENTTARGET", "DropDownListKeyAlgorithm", "DropDownListKeyAlgorithm", "Elliptic Curves");
            Assert.Contains("<option selected=\"selected\" value=\"256\">256</option>", page.Html);
            page.Post("ButtonGenerateCertificate", "CN", "EC TSA", "Password", "ec", "CheckBoxSaveAsDefaultCertificate", "on");
            Assert.Equal("Time Stamping certificate was generated succesfully.", page.Text("LabelInfo"));
            Assert.IsType<Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters>(PublicCertificateFile().GetPublicKey());

            Assert.StartsWith("Time stamping test error: ", new Browser().Get(site.Url("configuration.aspx")).Post("ButtonRunTest").Text("LabelInfo"));
        }

        [Fact]
        public void PfxIsUploadedCheckedAndSaved()
        {
            Browser page = new Browser().Get(site.Url("SelectTSACertificate.aspx"));
            Assert.Matches("id=\"RadioButtonPFX\"[^>]*checked", page.Html);
            Dictionary<string, byte[]> pfx = new Dictionary<string, byte[]> { { "FileUploadPFX", site.Tsa.Pfx("upload") } };
            Assert.StartsWith("Error on PFX file: ", page.Post("ButtonLoadCertificate", pfx, "PFXPassword", "wrong").Text("LabelInfo"));

            TestCertificate plain = TestCertificate.Make("CN=Smith & <Sons>", null, null, false);
            page.Post("ButtonLoadCertificate", new Dictionary<string, byte[]> { { "FileUploadPFX", plain.Pfx("plain") } }, "PFXPassword", "plain");
            Assert.StartsWith("The selected certificate cannot be used for Timestamping: ", page.Text("LabelInfo"));
            Assert.Contains("<b>Certificate subject: </b>CN=&quot;Smith &amp; &lt;Sons&gt;&quot;<br>", page.Html);

            page.Post("ButtonLoadCertificate", pfx, "PFXPassword", "upload");
            Assert.Equal("The selected certificate can be used for Timestamping.", page.Text("LabelInfo"));
            Assert.Contains("<b>Certificate subject: </b>CN=Test TSA", page.Html);
            Assert.Equal("Timestamping certificate was set succesfully.", page.Post("ButtonSaveConfig").Text("LabelInfo"));
            Assert.NotEqual("tsa.pfx", site.Setting("PFXFileName"));
            Assert.Equal("upload", site.Setting("PFXPassword"));
            Assert.Equal(site.Tsa.Certificate, PublicCertificateFile());
            Assert.Contains("TSA certificate changed", File.ReadAllText(site.Data("TSAServerLog.csv")));
            Assert.EndsWith("/Default.aspx", page.Post("ButtonCancel").Address.AbsolutePath);
        }

        private static string Der(TestCertificate certificate, string folder, string name)
        {
            string file = Path.Combine(folder, name);
            File.WriteAllBytes(file, certificate.Certificate.GetEncoded());
            return file;
        }

        [Fact]
        public void StoreCertificateIsPickedByThumbprintAndSignsWithItsChain()
        {
            TestCertificate ca = TestCertificate.Make("CN=Store CA", null, null, false);
            // Mono's store hands out no key with a private number shorter than its full length.
            TestCertificate tsa;
            Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters key;
            do key = (Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)(tsa = TestCertificate.Make("CN=Store TSA", ca, null)).Key.Private;
            while (key.Exponent.BitLength < 2040 || new[] { key.P, key.Q, key.DP, key.DQ, key.QInv }.Any(number => number.BitLength < 1016));
            File.WriteAllBytes(Path.Combine(site.Root, "store.pfx"), tsa.Pfx("store"));
            site.Run("certmgr", "-add -c CA " + Der(ca, site.Root, "ca.cer"));
            site.Run("certmgr", "-add -c My " + Der(tsa, site.Root, "store.cer"));
            site.Run("certmgr", "-importKey -c -p store My " + Path.Combine(site.Root, "store.pfx"));

            Browser page = new Browser().Get(site.Url("SelectTSACertificate.aspx"));
            page.Post(null, "CertificateSource", "RadioButtonMSStore");
            Assert.Contains("<option value=\"CN=Store TSA\">CN=Store TSA</option>", page.Html.Replace(" selected=\"selected\"", ""));
            page.Post(null, "__EVENTTARGET", "DropDownListCertificate", "DropDownListCertificate", "CN=Store TSA");
            Assert.Equal("The selected certificate can be used for Timestamping.", page.Text("LabelInfo"));
            Assert.Equal("Timestamping certificate was set succesfully.", page.Post("ButtonSaveConfig").Text("LabelInfo"));
            string thumbprint = new X509Certificate2(tsa.Certificate.GetEncoded()).Thumbprint;
            Assert.Equal(new[] { "Microsoft Store", "0", thumbprint }, new[] { "CertificateLocation", "CertificateStore", "CertificateThumbprint" }.Select(site.Setting));
            Assert.Equal(tsa.Certificate, PublicCertificateFile());
            // PKCS#11 is saved only once its device is tested.
            Assert.Matches("name=\"ButtonSaveConfig\"[^>]*disabled", page.Post(null, "CertificateSource", "RadioButtonPKCS11").Html);

            TimeStampToken token = Granted();
            token.Validate(tsa.Certificate);
            Assert.Single(token.GetCertificates("Collection").GetMatches(null).Cast<object>());
            site.Configure("CertificateLocation", "Microsoft Store", "CertificateThumbprint", thumbprint, "IncludeWholeChain", "True");
            Assert.Equal(2, Granted().GetCertificates("Collection").GetMatches(null).Count);
            Assert.StartsWith("Time stamping response was signed correctly", new Browser().Get(site.Url("configuration.aspx")).Post("ButtonRunTest").Text("LabelInfo"));

            site.Configure("CertificateLocation", "Microsoft Store", "CertificateThumbprint", (thumbprint.StartsWith("00") ? "11" : "00") + thumbprint.Substring(2));
            Assert.Equal("TSA Response error.", Encoding.ASCII.GetString(SiteFixture.Body(site.Send("get.aspx", TimeStampServerTests.NewRequest().GetEncoded()))));

            // After a PKCS#11 source, a store certificate without its key does not sign with the token.
            Token("store", "2222", false);
            ConfigurePkcs11("store", "2222");
            Granted();
            TestCertificate keyless = TestCertificate.Make("CN=Keyless TSA", ca, null);
            site.Run("certmgr", "-add -c My " + Der(keyless, site.Root, "keyless.cer"));
            site.Configure("CertificateLocation", "Microsoft Store", "CertificateThumbprint", new X509Certificate2(keyless.Certificate.GetEncoded()).Thumbprint);
            Assert.Equal("TSA Response error.", Encoding.ASCII.GetString(SiteFixture.Body(site.Send("get.aspx", TimeStampServerTests.NewRequest().GetEncoded()))));
        }

        private TestCertificate Token(string label, string pin, bool ec)
        {
            // The only token of the folder, so that it is slot 0.
            foreach (string token in Directory.GetDirectories(Path.Combine(site.Root, "tokens")))
                Directory.Delete(token, true);
            TestCertificate certificate = TestCertificate.Make("CN=Token " + label, null, null, true, ec);
            string key = Path.Combine(site.Root, label + ".pem");
            File.WriteAllText(key, certificate.KeyPem());
            site.Run("softhsm2-util", "--init-token --free --label " + label + " --pin " + pin + " --so-pin 5678");
            site.Run("softhsm2-util", "--import " + key + " --token " + label + " --label key --id 01 --pin " + pin);
            site.Run("pkcs11-tool", "--module " + Module + " --token-label " + label + " --login --pin " + pin + " --write-object " + Der(certificate, site.Root, label + ".cer") + " --type cert --id 01");
            File.Copy(Path.Combine(site.Root, label + ".cer"), site.Data(label + ".cer"), true);
            return certificate;
        }

        private void ConfigurePkcs11(string label, string pin, string driver = Module)
        {
            site.Configure("CertificateLocation", "PKCS11", "PKCS11DriverPath", driver, "PKCS11SlotNumber", "0", "PKCS11Pin", pin, "PKCS11CertificateFile", label + ".cer");
        }

        [Fact]
        public void Pkcs11DeviceIsTestedSavedPublishedAndSignsTimeStampsAuthenticodeAndAppliedFiles()
        {
            // A site that never had a PFX file.
            site.Configure("PFXFileName", "");
            TestCertificate token = Token("rsa", "1234", false);
            Browser page = new Browser().Get(site.Url("SelectTSACertificate.aspx"));
            page.Post(null, "CertificateSource", "RadioButtonPKCS11");
            Dictionary<string, byte[]> cer = new Dictionary<string, byte[]> { { "FileUploadCER", token.Certificate.GetEncoded() } };
            Assert.StartsWith("PKCS#11 error: Please select the PKCS#11 device driver file", page.Post("ButtonTestPKCS11Certificate", cer, "TextBoxDriverPath", " ").Text("LabelInfo"));
            Assert.Equal("PKCS#11 error: Driver file not exists.", page.Post("ButtonTestPKCS11Certificate", cer, "TextBoxDriverPath", "/missing.so").Text("LabelInfo"));
            Assert.StartsWith("PKCS#11 error: Slot mumber must be numeric", page.Post("ButtonTestPKCS11Certificate", cer, "TextBoxDriverPath", Module, "TextBoxSlotNumber", "x").Text("LabelInfo"));
            Assert.Equal("PKCS#11 error: Please select the .CER certificate file (public part).", page.Post("ButtonTestPKCS11Certificate", new Dictionary<string, byte[]>(), "TextBoxSlotNumber", "0").Text("LabelInfo"));
            Assert.StartsWith("PKCS#11 error: PKCS#11 signature cannot be performed: ", page.Post("ButtonTestPKCS11Certificate", cer, "TextBoxPin", "9999").Text("LabelInfo"));

            page.Post("ButtonTestPKCS11Certificate", cer, "TextBoxDriverPath", Module, "TextBoxSlotNumber", "0", "TextBoxPin", "1234");
            // The device's success message is followed by the certificate's check, which the page shows last.
            Assert.Equal("The selected certificate can be used for Timestamping.", page.Text("LabelInfo"));
            Assert.Contains("<b>Certificate location: </b>The certificate is loaded using PKCS#11", page.Html);
            Assert.Equal("Timestamping certificate was set succesfully.", page.Post("ButtonSaveConfig").Text("LabelInfo"));
            Assert.Equal(new[] { "PKCS11", Module, "0", "1234" }, new[] { "CertificateLocation", "PKCS11DriverPath", "PKCS11SlotNumber", "PKCS11Pin" }.Select(site.Setting));
            Assert.Equal(token.Certificate.GetEncoded(), SiteFixture.Body(site.Send("TSACertificate.cer", null)));
            Assert.Contains("The TSA certificate was changed with: Subject: CN=Token rsa", File.ReadAllText(site.Data("TSAServerLog.csv")));

            Granted().Validate(token.Certificate);
            byte[] signature = Encoding.ASCII.GetBytes("signature");
            CmsSignedData authenticode = new CmsSignedData(Convert.FromBase64String(Encoding.ASCII.GetString(
                SiteFixture.Body(site.Send("get.aspx", TimeStampServerTests.AuthenticodeRequest(signature), "application/octet-stream")))));
            Assert.True(authenticode.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single().Verify(token.Certificate));
            page.Get(site.Url("ApplyTimestamp.aspx")).Post("ButtonTimestamp", new Dictionary<string, byte[]> { { "FileUploadTSR", signature } });
            Assert.Equal("", page.Text("LabelError"));
            new TimeStampResponse(page.PostBack("LinkButtonTSACertificate").Bytes).TimeStampToken.Validate(token.Certificate);
            Assert.StartsWith("Time stamping response was signed correctly", new Browser().Get(site.Url("configuration.aspx")).Post("ButtonRunTest").Text("LabelInfo"));
        }

        [Fact]
        public void CertificateCacheAndPkcs11SessionFollowAChangeOfSourceOrPin()
        {
            TestCertificate token = Token("cache", "1111", false);
            Granted().Validate(site.Tsa.Certificate);
            ConfigurePkcs11("cache", "1111");
            Granted().Validate(token.Certificate);

            // Through OpenSC's pkcs11-spy, which logs the calls: a wrong PIN is tried once.
            ConfigurePkcs11("cache", "2222", Directory.GetDirectories("/usr/lib", "*-linux-gnu").Select(folder => Path.Combine(folder, "pkcs11-spy.so")).First(File.Exists));
            Assert.Equal("TSA Response error.", Encoding.ASCII.GetString(SiteFixture.Body(site.Send("get.aspx", TimeStampServerTests.NewRequest().GetEncoded()))));
            Assert.Single(File.ReadAllLines(Path.Combine(site.Root, "pkcs11-spy.log")).Where(line => line.EndsWith(": C_Login")));
            ConfigurePkcs11("cache", "1111");
            Granted().Validate(token.Certificate);

            site.Configure();
            Granted().Validate(site.Tsa.Certificate);
        }

        [Fact]
        public void EllipticCurveKeyOnAPkcs11TokenSignsTimeStamps()
        {
            TestCertificate token = Token("ec", "4321", true);
            ConfigurePkcs11("ec", "4321");
            Granted().Validate(token.Certificate);
        }

        [Fact]
        public void VerifyShowsTheDetailsOfAResponseOrToken()
        {
            site.Configure("SetOrdering", "True", "SetAccuracy", "True", "SetAccuracySeconds", "1", "SetAccuracyMilliseconds", "2", "SetAccuracyMicroseconds", "3");
            TimeStampRequest request = TimeStampServerTests.NewRequest();
            byte[] tsr = SiteFixture.Body(site.Send("get.aspx", request.GetEncoded()));

            Browser page = new Browser().Get(site.Url("Verify.aspx"));
            page.Post("ButtonVerify", new Dictionary<string, byte[]> { { "FileUploadTSR", tsr } });
            string details = page.Text("LabelFileTsrData") + page.Html.Substring(page.Html.IndexOf("LabelFileTsrData"));
            foreach (string shown in new[] { "<b>Response status:</b> 0", "<b>Is TSA Response valid:</b> True", "<b>Nonce:</b> " + request.Nonce,
                "<b>Is ordered:</b> True", "<b>Hash algorithm (from TSA Request):</b> sha256", "<b>Hash algorithm (from TSA Response):</b> sha256",
                "<b>TSA Policy:</b> 1.3.6.1.4.1.13762.3", "<b>Accuracy:</b> 1 seconds; 2 milliseconds; 3 microseconds;", "<b>Serial number:</b> ", "<b>Time Stamp Generalized Time (UTC): </b>" })
                Assert.Contains(shown, details);
            Assert.Equal(Convert.ToBase64String(site.Tsa.Certificate.GetEncoded()), page.PostBack("LinkButtonTSACertificate").Html);

            page.Get(site.Url("Verify.aspx")).Post("ButtonVerify", new Dictionary<string, byte[]> { { "FileUploadTSR", new TimeStampResponse(tsr).TimeStampToken.GetEncoded() } });
            Assert.DoesNotContain("Response status", page.Html);
            Assert.Contains("<b>Is TSA Response valid:</b> True", page.Html);

            // A response of a TSA that this machine does not trust.
            TestCertificate untrusted = TestCertificate.Make("CN=Untrusted TSA", null, null);
            File.WriteAllBytes(site.Data("untrusted.pfx"), untrusted.Pfx("untrusted"));
            site.Configure("PFXFileName", "untrusted.pfx", "PFXPassword", "untrusted");
            page.Post("ButtonVerify", new Dictionary<string, byte[]> { { "FileUploadTSR", SiteFixture.Body(site.Send("get.aspx", request.GetEncoded())) } });
            Assert.Contains("<b>TSA Response might not be valid:</b> Certificate trust could not be established", page.Html);

            page.Post("ButtonVerify", new Dictionary<string, byte[]> { { "FileUploadTSR", Encoding.ASCII.GetBytes("not a time stamp") } });
            Assert.Equal("Invalid time stamping response file.", page.Text("LabelInfo"));
            Assert.Contains("Verification error", File.ReadAllText(site.Data("TSAServerLog.csv")));
        }

        [Fact]
        public void ApplyTimestampStampsAFileAndSendsTheResponse()
        {
            site.Configure("AuthenticationIsRequired", "True");
            byte[] file = Encoding.UTF8.GetBytes("a document to time-stamp");
            Browser page = new Browser().Get(site.Url("ApplyTimestamp.aspx"));
            page.Post("ButtonTimestamp", new Dictionary<string, byte[]> { { "FileUploadTSR", file } });
            Assert.Equal("", page.Text("LabelError"));
            Assert.Contains("<b>Response status:</b> 0", page.Html);

            TimeStampResponse response = new TimeStampResponse(page.PostBack("LinkButtonTSACertificate").Bytes);
            Assert.Equal(SHA256.Create().ComputeHash(file), response.TimeStampToken.TimeStampInfo.GetMessageImprintDigest());
            response.TimeStampToken.Validate(site.Tsa.Certificate);

            site.Configure("PFXPassword", "wrong");
            page.Get(site.Url("ApplyTimestamp.aspx")).Post("ButtonTimestamp", new Dictionary<string, byte[]> { { "FileUploadTSR", file } });
            Assert.StartsWith("An error has occurred: ", page.Text("LabelError"));
            Assert.Contains("Obtaining TSA Error", File.ReadAllText(site.Data("TSAServerLog.csv")));
        }
    }
}
