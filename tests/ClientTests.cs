/*
 * Drives the time-stamp client's real form against the shared site, entirely through reflection:
 * controls are set by their private field names, click handlers are invoked directly, and results
 * are read back from label text or from a message box's text. xUnit builds a new instance for each
 * test, so every test gets its own form and temporary folder, and Dispose frees both. The Click
 * helper reports a message box by returning its text, so a null result means the click finished
 * without one. TimeStamp and Verify are used together: one gets a response file from the site, the
 * other checks it against a document.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Org.BouncyCastle.Tsp;
using X509;
using Xunit;

namespace Security.Tests
{
    // The client's "Run a Test" and "Time Stamp Verifier" tabs, through its real form, against the site.
    [Collection("site")]
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// Shared fixture of the "site" collection. Tests use it for URLs, data paths,
        /// configuration, trust and the TSA certificate.
        /// </summary>
        private readonly SiteFixture site;
        private readonly Form form = new global::TimeStampClient.TimeStampClient();
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every test instance writes to a
        /// folder of its own.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "client-" + Guid.NewGuid().ToString("N"));

        public ClientTests(SiteFixture site)
        {
            this.site = site;
            // Called before any control is set. Tests that need other site settings call Configure
            // again with name and value pairs.
            site.Configure();
            Directory.CreateDirectory(folder);
            // The form loads saved settings when it starts, so every option a test relies on is
            // set here to a known baseline.
            Set("textBoxTsaUrl", site.Url("get.aspx"));
            Check("checkBoxRequiresAuthentication", false);
            Check("checkBoxRequiresPolicyOid", false);
            Check("checkBoxIncludeNonce", false);
            Check("checkBoxSendMultipleRequests", false);
            Check("checkBoxSaveTSRespFile", false);
            Check("radioButtonSendRandomTSR", true);
            ClientSettingsTests.Control<ComboBox>(form, "comboBoxHashAlgorithm").SelectedIndex = 1;
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(folder, true);
        }

        private void Set(string textBox, string text)
        {
            ClientSettingsTests.Control<TextBox>(form, textBox).Text = text;
        }

        private void Check(string button, bool value)
        {
            // Both check boxes and radio buttons go through here. Their Checked property is looked
            // up by name because ButtonBase does not declare it.
            object control = form.GetType().GetField(button, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            control.GetType().GetProperty("Checked").SetValue(control, value);
        }

        private string Label(string label)
        {
            return ClientSettingsTests.Control<Label>(form, label).Text;
        }

        // Clicks a button; a message box that it opens is closed and its text returned.
        private string Click(string handler)
        {
            string message = null;
            // A Windows Forms timer ticks on the UI thread. It keeps firing while the modal
            // message box pumps messages, so it can find and close that box.
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    foreach (Form open in Application.OpenForms)
                    {
                        // Only forms with a non-public msgbox_text field count. This passes over
                        // the client form itself.
                        FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (text != null && open.Visible)
                        {
                            message = (string)text.GetValue(open);
                            open.Close();
                            // Only one visible box is closed per tick. A later box would be caught
                            // by a later tick.
                            return;
                        }
                    }
                };
                timer.Start();
                // The handler runs inside the using block, so the timer stays alive until the
                // click, and any dialog it opened, has returned.
                ClientSettingsTests.Click(form, handler);
            }
            return message;
        }

        private string Save(string name, byte[] content)
        {
            string file = Path.Combine(folder, name);
            File.WriteAllBytes(file, content);
            return file;
        }

        [Fact]
        public void RunATestGetsTimeStampsWithEachHashNonceAndPolicyAndSavesTheResponse()
        {
            ComboBox hashes = ClientSettingsTests.Control<ComboBox>(form, "comboBoxHashAlgorithm");
            // Every hash algorithm in the combo box must give status 0 with no message box.
            for (int i = 0; i < hashes.Items.Count; i++)
            {
                hashes.SelectedIndex = i;
                Assert.Null(Click("buttonRunTheTest_Click"));
                Assert.Contains("Response Code : 0", Label("labelInfo"));
                Assert.Contains("TSA Server Name: Test TSA", Label("labelInfo"));
            }

            // One run now combines a nonce, a policy, a file to stamp, a saved response and three
            // requests.
            Check("checkBoxIncludeNonce", true);
            Check("checkBoxRequiresPolicyOid", true);
            Set("textBoxPolicyOid", "1.3.6.1.4.1.13762.3");
            Check("radioButtonTimeStampFile", true);
            Set("textBoxLoadTSFile", Save("document.txt", new byte[] { 1, 2, 3 }));
            Check("checkBoxSaveTSRespFile", true);
            Set("textBoxSaveTSRespFile", Path.Combine(folder, "response.tsr"));
            Check("checkBoxSendMultipleRequests", true);
            ClientSettingsTests.Control<NumericUpDown>(form, "numericUpDownRequests").Value = 3;
            Assert.Null(Click("buttonRunTheTest_Click"));

            string info = Label("labelInfo");
            // After three requests the info label shows the number of the last one.
            Assert.Contains("Request Number: 3", info);
            Assert.Contains("Server Policy: 1.3.6.1.4.1.13762.3", info);
            Assert.DoesNotContain("Nonce: Unavailable", info);
            Assert.Contains("Total Time:", info);
            Assert.Contains("stamps per minute", info);
            // The saved file is parsed with BouncyCastle. Status 0 means granted, and a nonce must
            // be present because the request asked for one.
            TimeStampResponse saved = new TimeStampResponse(File.ReadAllBytes(Path.Combine(folder, "response.tsr")));
            Assert.Equal(0, saved.Status);
            Assert.NotNull(saved.TimeStampToken.TimeStampInfo.Nonce);
        }

        [Fact]
        public void RunATestSendsCredentialsWhenTheSiteRequiresThem()
        {
            // The user's password is stored as a hash of "pw". The file is written and touched
            // before the site is set to require authentication.
            TSAUsers users = new TSAUsers(site.Data("TSAUsers.dat"));
            users.AddUser(new TSAUser { UserName = "client", Password = Helper.PasswordHash("pw"), IsActive = true, MaximumNumberOfRequests = int.MaxValue, CreationDate = DateTime.Now });
            users.WriteUsers();
            site.Touch(site.Data("TSAUsers.dat"));
            site.Configure("AuthenticationIsRequired", "True");

            // With authentication off on the client, no credentials are sent, and the site's
            // refusal comes back in a message box.
            Assert.Contains("Invalid credentials to login to the TSA server.", Click("buttonRunTheTest_Click"));

            Check("checkBoxRequiresAuthentication", true);
            Set("textBoxUsername", "client");
            Set("textBoxPassword", "pw");
            Assert.Null(Click("buttonRunTheTest_Click"));
            Assert.Contains("Response Code : 0", Label("labelInfo"));
        }

        [Fact]
        public void RunATestShowsWhatIsWrongWithItsSettings()
        {
            // Each setting is broken on its own and put back afterwards, so each click meets
            // exactly one invalid setting.
            Check("radioButtonTimeStampFile", true);
            Set("textBoxLoadTSFile", Path.Combine(folder, "missing.txt"));
            Assert.Contains("The file selected to be time stamped not exists.", Click("buttonRunTheTest_Click"));
            Check("radioButtonSendRandomTSR", true);

            Set("textBoxTsaUrl", "not a url");
            Assert.Contains("Time Stamp Server URL ins invalid", Click("buttonRunTheTest_Click"));
            Set("textBoxTsaUrl", site.Url("get.aspx"));

            Check("checkBoxRequiresAuthentication", true);
            Set("textBoxUsername", " ");
            Assert.Contains("Invalid credentials to log in to the Time Stamp Server", Click("buttonRunTheTest_Click"));
            Check("checkBoxRequiresAuthentication", false);

            Check("checkBoxRequiresPolicyOid", true);
            Set("textBoxPolicyOid", "not.an.oid");
            Assert.Contains("Request Policy OID is invalid", Click("buttonRunTheTest_Click"));
            // Besides the message box, the info label records that validation of the configuration
            // failed.
            Assert.StartsWith("An error has occured: Validate configuration:", Label("labelInfo"));
        }

        // Gets a time-stamp of the document from the site through the client and saves it.
        private string TimeStamp(string document)
        {
            Check("radioButtonTimeStampFile", true);
            Set("textBoxLoadTSFile", document);
            Check("checkBoxSaveTSRespFile", true);
            // A fresh file name per call keeps responses from different stamps in one test apart.
            string response = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tsr");
            Set("textBoxSaveTSRespFile", response);
            Assert.Null(Click("buttonRunTheTest_Click"));
            return response;
        }

        private string Verify(string document, string response)
        {
            Set("textBoxOriginalDocument", document);
            Set("textBoxTimeStampResponse", response);
            // A null result means the check finished without a dialog; the verdict is then read
            // from the result label.
            Assert.Null(Click("buttonCheckTSAResponse_Click"));
            return Label("labelResultTSA");
        }

        [Fact]
        public void VerifierChecksTheDocumentTheSignatureAndTheRevocationOfTheTsaCertificate()
        {
            string document = Save("document.txt", new byte[] { 4, 5, 6 });
            string response = TimeStamp(document);
            string result = Verify(document, response);
            // The default TSA certificate gives no revocation source, so the stamp is reported as
            // not fully validated.
            Assert.Contains("The timestamp associated with the source file could not be fully validated.", result);
            Assert.Contains("The revocation status of the TSA certificate could not be checked", result);
            Assert.Contains("Response Code : 0", Label("labelTSAInfoTSA"));

            // Changing only the last byte, 6 to 7, is enough to make the document hash differ.
            Assert.Contains("is NOT valid. The original document hash is different", Verify(Save("changed.txt", new byte[] { 4, 5, 7 }), response));

            // This certificate points its revocation list at the site's tsa.crl. The site's TSA
            // certificate is passed in the second-to-last argument.
            TestCertificate withCrl = TestCertificate.Make("CN=TSA with CRL", null, site.Url("tsa.crl"));
            File.WriteAllBytes(site.Data("crl.pfx"), withCrl.Pfx("crl"));
            site.Configure("PFXFileName", "crl.pfx", "PFXPassword", "crl");
            response = TimeStamp(document);
            // The new signer is not yet trusted, so verification fails before revocation is looked
            // at.
            Assert.Contains("The timestamp is altered and it is not valid. The error message returned is: Certificate trust could not be established", Verify(document, response));
            site.Trust(withCrl);

            // A list signed by the new certificate that names no serial numbers: the certificate
            // is not revoked.
            File.WriteAllBytes(Path.Combine(site.Site, "tsa.crl"), withCrl.Crl());
            Assert.Contains("The TSA certificate is not revoked", Verify(document, response));
            // The list of another issuer.
            File.WriteAllBytes(Path.Combine(site.Site, "tsa.crl"), site.Tsa.Crl());
            Assert.Contains("The revocation status of the TSA certificate could not be checked", Verify(document, response));

            // Only another certificate's serial is listed, so the signer stays unrevoked and the
            // stamp is now fully valid.
            File.WriteAllBytes(Path.Combine(site.Site, "tsa.crl"), withCrl.Crl(site.Tsa.Certificate.SerialNumber));
            result = Verify(document, response);
            Assert.Contains("The timestamp associated with the source file is valid.", result);
            Assert.Contains("The TSA certificate is not revoked", result);

            // Adding the signer's own serial number revokes it, which makes the stamp invalid.
            File.WriteAllBytes(Path.Combine(site.Site, "tsa.crl"), withCrl.Crl(site.Tsa.Certificate.SerialNumber, withCrl.Certificate.SerialNumber));
            result = Verify(document, response);
            Assert.Contains("The timestamp associated with the source file is NOT valid.", result);
            Assert.Contains("The TSA certificate was revoked on: ", result);
        }

        [Fact]
        public void VerifierShowsAMissingDocumentOrResponse()
        {
            Set("textBoxOriginalDocument", Path.Combine(folder, "missing.txt"));
            Set("textBoxTimeStampResponse", Save("response.tsr", new byte[] { 1 }));
            // The document is checked for existence before the one-byte response is read, so that
            // content never matters here.
            Assert.Equal("An error has occurred: Original document file not exists.", Click("buttonCheckTSAResponse_Click"));

            Set("textBoxOriginalDocument", Save("document.txt", new byte[] { 1 }));
            Set("textBoxTimeStampResponse", Path.Combine(folder, "missing.tsr"));
            Assert.Equal("An error has occurred: TSA Response file not exists.", Click("buttonCheckTSAResponse_Click"));
        }
    }
}
