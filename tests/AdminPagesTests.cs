using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using X509;
using Xunit;

namespace Security.Tests
{
    // The administration pages in the running site, as a browser posts them.
    [Collection("site")]
    public class AdminPagesTests : IDisposable
    {
        private readonly SiteFixture site;

        public AdminPagesTests(SiteFixture site)
        {
            this.site = site;
            site.Configure();
        }

        public void Dispose()
        {
            foreach (string file in new[] { "EnableAuthentication.txt", "AdminPassword.dat", "TSAUsers.dat" })
                File.Delete(site.Data(file));
        }

        [Fact]
        public void MainPageShowsTheServerAndTheLicenceState()
        {
            SiteFixture.Body(site.Send("get.aspx", TimeStampServerTests.NewRequest().GetEncoded()));
            Browser page = new Browser().Get(site.Url("Default.aspx"));
            Assert.Equal(File.ReadAllText(site.Data("TSACounter.txt")), page.Text("LabelNoOfIssuedTimestamps"));
            Assert.Equal(Helper._SERVER_VERSION_, page.Text("LabelServerVersion"));
            Assert.Equal(site.Url("get.aspx"), page.Text("HyperLinkServerAddress"));
            Assert.Matches("^Trial version: \\d+ days left\\.$", page.Text("LabelLicensing"));
            foreach (string link in new[] { "configuration.aspx", "Verify.aspx", "ApplyTimestamp.aspx", "audit.aspx", "TSACertificate.cer" })
                Assert.Contains("href=\"" + link + "\"", page.Html);
            Assert.DoesNotContain("ButtonLogout", page.Html);

            string trial = site.Data("Trial.dat");
            byte[] firstUse = File.ReadAllBytes(trial);
            File.WriteAllBytes(trial, Helper.Encrypt(Helper._GENERAL_PASSWD_, DateTime.UtcNow.AddDays(-30).Ticks.ToString()));
            try
            {
                Assert.Contains("<span id=\"LabelLicensing\"><font color='red'>The trial version is expired.</font></span>", page.Get(site.Url("Default.aspx")).Html);
            }
            finally
            {
                File.WriteAllBytes(trial, firstUse);
            }

            Assert.EndsWith("/Register.aspx", page.Post("ButtonRegister").Address.AbsolutePath);
        }

        [Fact]
        public void AdminAccountGuardsThePagesWithALoginCookie()
        {
            Browser users = new Browser().Get(site.Url("Users.aspx")), create = new Browser().Get(site.Url("check.aspx")), select = new Browser().Get(site.Url("SelectTSACertificate.aspx"));
            Browser configuration = new Browser().Get(site.Url("configuration.aspx")), audit = new Browser().Get(site.Url("audit.aspx"));
            Browser admin = new Browser().Get(site.Url("configuration.aspx"));
            Assert.EndsWith("/Login.aspx", admin.Post("ButtonCreateAdminAccount").Address.AbsolutePath);

            // Forms opened before the admin account existed post back without its cookie: the login page, and no change.
            string[] files = Directory.GetFiles(site.Data(""));
            Assert.EndsWith("/Login.aspx", users.Post("ButtonAddChange", "TextBoxUsername", "late", "TextBoxPasswd1", "pw").Address.AbsolutePath);
            Assert.EndsWith("/Login.aspx", create.Post("ButtonGenerateCertificate", "CN", "Late TSA", "Password", "late", "CheckBoxSaveAsDefaultCertificate", "on").Address.AbsolutePath);
            Assert.EndsWith("/Login.aspx", select.Post("ButtonLoadCertificate", new Dictionary<string, byte[]> { { "FileUploadPFX", site.Tsa.Pfx("late") } }, "PFXPassword", "late").Address.AbsolutePath);
            Assert.EndsWith("/Login.aspx", configuration.Post("ButtonSaveConfig", "TextBoxTSAPolicyOID", "1.2.3.9").Address.AbsolutePath);
            Assert.EndsWith("/Login.aspx", audit.Post("ButtonDownloadCSV").Address.AbsolutePath);
            Assert.Null(ReadUser("late"));
            Assert.Equal("1.3.6.1.4.1.13762.3", site.Setting("CertificatePolicyID"));
            Assert.Equal(files, Directory.GetFiles(site.Data("")));

            foreach (string page in new[] { "Default.aspx", "configuration.aspx", "SelectTSACertificate.aspx", "check.aspx", "Users.aspx", "audit.aspx", "Register.aspx" })
                Assert.EndsWith("/Login.aspx", new Browser().Get(site.Url(page)).Address.AbsolutePath);

            Assert.Equal("Password cannot be empty.", admin.Post("ButtonLogin", "TextBoxPassword", "").Text("LabelInfo"));
            Assert.EndsWith("/Default.aspx", admin.Post("ButtonLogin", "TextBoxPassword", "admin secret").Address.AbsolutePath);
            Assert.Contains("ButtonLogout", admin.Html);
            Assert.EndsWith("/Users.aspx", admin.Get(site.Url("Users.aspx")).Address.AbsolutePath);

            Browser other = new Browser().Get(site.Url("Login.aspx"));
            Assert.Equal("Invalid password.", other.Post("ButtonLogin", "TextBoxPassword", "guess").Text("LabelInfo"));
            Assert.EndsWith("/Default.aspx", other.Post("ButtonLogin", "TextBoxPassword", "admin secret").Address.AbsolutePath);

            Assert.EndsWith("/Login.aspx", admin.Get(site.Url("Default.aspx")).Post("ButtonLogout").Address.AbsolutePath);
            Assert.EndsWith("/Login.aspx", admin.Get(site.Url("audit.aspx")).Address.AbsolutePath);
        }

        [Fact]
        public void ConfigurationShowsChecksAndSavesTheSettings()
        {
            site.Configure("CertificatePolicyID", "1.2.3", "SetOrdering", "True");
            Browser page = new Browser().Get(site.Url("configuration.aspx"));
            Assert.Contains("value=\"1.2.3\"", page.Html);
            Assert.Matches("id=\"CheckBoxSetOrdering\"[^>]*checked", page.Html);
            Assert.Contains("<b>Certificate Subject: </b>CN=Test TSA", page.Html);

            Assert.StartsWith("Unable to save the configuration: Time Stamp Server Policy ID is not valid:",
                page.Post("ButtonSaveConfig", "TextBoxTSAPolicyOID", "not an oid").Text("LabelInfo"));
            page.Post(null, "CheckBoxSetAccuracy", "on");
            Assert.StartsWith("Unable to save the configuration: Accuracy value (milliseconds) is not valid:",
                page.Post("ButtonSaveConfig", "TextBoxTSAPolicyOID", "1.2.3", "TextBoxMillis", "-1").Text("LabelInfo"));

            page.Post("ButtonSaveConfig", "TextBoxTSAPolicyOID", "1.2.3.4", "CheckBoxRequireNonce", "on", "TextBoxSecs", "5", "TextBoxMillis", "0");
            Assert.Equal("Configuration saved successfully.", page.Text("LabelInfo"));
            Assert.Equal(new[] { "1.2.3.4", "True", "True", "5", "True" },
                new[] { "CertificatePolicyID", "RequireNonce", "SetAccuracy", "SetAccuracySeconds", "SetOrdering" }.Select(site.Setting));

            Assert.Contains("value=\"1.3.6.1.4.1.13762.3\"", page.Post("ButtonRestoreDefaults").Html);
            Assert.Equal("1.2.3.4", site.Setting("CertificatePolicyID"));

            string[] buttons = { "ButtonTSAUsers", "ButtonSelectTSACertificate", "ButtonCreateCertificate", "ButtonRegister", "ButtonBack" };
            string[] pages = { "/Users.aspx", "/SelectTSACertificate.aspx", "/check.aspx", "/Register.aspx", "/Default.aspx" };
            for (int i = 0; i < buttons.Length; i++)
                Assert.EndsWith(pages[i], new Browser().Get(site.Url("configuration.aspx")).Post(buttons[i], "CheckBoxAuthentication", "on").Address.AbsolutePath);
        }

        [Fact]
        public void CheckBoxesSaveAtOnceAndTheResponsesLogDownloads()
        {
            Browser page = new Browser().Get(site.Url("configuration.aspx"));
            page.Post(null, "CheckBoxAuthentication", "on");
            Assert.Equal("True", site.Setting("AuthenticationIsRequired"));
            page.Post(null, "CheckBoxLogAllTSAResponses", "on");
            Assert.Equal("True", site.Setting("LogAllTSAResponses"));

            Assert.StartsWith("Time stamping response was signed correctly", page.Post("ButtonRunTest").Text("LabelInfo"));
            page.Post("ButtonDownloadTSAResponseLog");
            Assert.StartsWith("application/CSV", page.ContentType);
            string[] lines = page.Html.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.StartsWith("\"Server Time\",\"UTC Time\",\"Response Code\"", lines[0]);
            Assert.Contains("\"Granted\",\"OK\",\"sha256\"", lines.Last());
            Assert.EndsWith("\"CN=Test TSA\",\"" + new System.Security.Cryptography.X509Certificates.X509Certificate2(site.Tsa.Certificate.GetEncoded()).SerialNumber + "\",\"internalTestOperation\",\"127.0.0.1\"", lines.Last());
        }

        [Fact]
        public void RunTestSignsAndAsksThisSiteForATimeStamp()
        {
            Browser page = new Browser().Get(site.Url("configuration.aspx")).Post("ButtonRunTest");
            Assert.StartsWith("Time stamping response was signed correctly with the current Timestamping certificate.", page.Text("LabelInfo"));
        }

        [Fact]
        public void UsersAreAddedChangedDeletedAndExported()
        {
            Browser page = new Browser().Get(site.Url("Users.aspx"));
            Assert.Equal("There are no users in the database.", page.Text("LabelInfo"));
            page.Post("ButtonAddChange", "TextBoxUsername", "dave", "TextBoxPasswd1", "pw1", "TextBoxMaximumReq", "5");
            Assert.Equal("The user dave was added to the database.", page.Text("LabelInfo"));
            Assert.Contains("The user dave was added", File.ReadAllText(site.Data("TSAServerLog.csv")));

            Assert.Equal("Username cannot be empty.", page.Post("ButtonAddChange", "TextBoxUsername", " ", "TextBoxPasswd1", "pw").Text("LabelInfo"));
            Assert.Equal("Username cannot contain white space.", page.Post("ButtonAddChange", "TextBoxUsername", "e ve", "TextBoxPasswd1", "pw").Text("LabelInfo"));
            Assert.Equal("Password cannot be empty.", page.Post("ButtonAddChange", "TextBoxUsername", "eve", "TextBoxPasswd1", "").Text("LabelInfo"));
            Assert.Equal("The maximum number of requests is not a valid number.", page.Post("ButtonAddChange", "TextBoxUsername", "eve", "TextBoxPasswd1", "pw", "TextBoxMaximumReq", "x").Text("LabelInfo"));
            Assert.Equal("The username is already taken.", page.Post("ButtonAddChange", "TextBoxUsername", "DAVE", "TextBoxPasswd1", "pw", "TextBoxMaximumReq", "5").Text("LabelInfo"));

            page.Get(site.Url("Users.aspx"));
            TSAUser before = ReadUser("dave");
            page.PostBack(LinkTarget(page, "LinkButtonChange"));
            Assert.Contains("value=\"******\"", page.Html);
            page.Post("ButtonAddChange", "TextBoxMaximumReq", "7", "CheckBoxIsActive", null);
            Assert.Equal("The user dave was changed successfully.", page.Text("LabelInfo"));
            TSAUser changed = ReadUser("dave");
            Assert.Equal(new object[] { 7, false, before.Password }, new object[] { changed.MaximumNumberOfRequests, changed.IsActive, changed.Password });
            Assert.Contains("<font color='red'>Inactive</font>", page.Html);

            page.PostBack(LinkTarget(page, "LinkButtonChange"));
            page.Post("ButtonAddChange", "TextBoxPasswd1", "pw2", "TextBoxMaximumReq", "0");
            Assert.Equal(Helper.PasswordHash("pw2"), ReadUser("dave").Password);
            Assert.Contains("<font color='red'>0</font>", page.Html);

            page.Post("ButtonExportList");
            Assert.StartsWith("application/CSV", page.ContentType);
            Assert.StartsWith("No.,Username,Requests,Maximum,Creation Date,Is Active\r\n\"1\",\"dave\",\"0\",\"0\",", page.Html);
            Assert.EndsWith(",\"Inactive\"\r\n", page.Html);

            page.Get(site.Url("Users.aspx")).PostBack(LinkTarget(page, "LinkButtonDelete"));
            Assert.Equal("The user dave was deleted successfully.", page.Post("ButtonAddChange").Text("LabelInfo"));
            Assert.Null(ReadUser("dave"));

            // An unlimited user opened for a change that is cancelled: the next user added has the form's 10000.
            page.Post("ButtonAddChange", "TextBoxUsername", "una", "TextBoxPasswd1", "pw", "CheckBoxUnlimitedReq", "on");
            page.PostBack(LinkTarget(page, "LinkButtonChange"));
            page.Post("ButtonCancelChange").Post("ButtonAddChange", "TextBoxUsername", "next", "TextBoxPasswd1", "pw");
            Assert.Equal(new[] { int.MaxValue, 10000 }, new[] { ReadUser("una").MaximumNumberOfRequests, ReadUser("next").MaximumNumberOfRequests });
        }

        private static string LinkTarget(Browser page, string linkButton)
        {
            return Regex.Match(page.Html, "__doPostBack\\(&#39;([^&]*" + linkButton + ")&#39;").Groups[1].Value;
        }

        private TSAUser ReadUser(string name)
        {
            TSAUsers users = new TSAUsers(site.Data("TSAUsers.dat"));
            users.ReadUsers();
            return users.GetUser(name);
        }

        [Fact]
        public void AuditShowsTheNewest200FourFieldLinesNewestFirst()
        {
            string log = site.Data("TSAServerLog.csv");
            File.Delete(log);
            Browser page = new Browser().Get(site.Url("audit.aspx"));
            Assert.Equal("Log file was not found.", page.Text("LabelInfo"));

            string content = string.Concat(Enumerable.Range(1, 205).Select(i => "\"d" + i + "\",\"ip\",\"event\",\"message " + i + "\"\r\n")) + "\"three\",\"fields\",\"only\"\r\n\r\n";
            File.WriteAllText(log, content);
            page.Get(site.Url("audit.aspx"));
            MatchCollection rows = Regex.Matches(page.Html, "<tr><td>(\\d+)\\.</td><td>d(\\d+)</td><td>ip</td><td>event</td><td>message (\\d+)</td>");
            Assert.Equal(199, rows.Count);
            Assert.Equal(new[] { "1", "205", "205" }, new[] { rows[0].Groups[1].Value, rows[0].Groups[2].Value, rows[0].Groups[3].Value });
            Assert.Equal(new[] { "199", "7" }, new[] { rows[198].Groups[1].Value, rows[198].Groups[2].Value });

            Assert.Equal(content, page.Post("ButtonDownloadCSV").Html);
            File.Delete(log);
        }

        [Fact]
        public void RegisterRefusesEveryKey()
        {
            Browser page = new Browser().Get(site.Url("Register.aspx"));
            Assert.Equal("Time Stamp Server is NOT registered.", page.Text("LabelInfo"));
            Assert.Equal("License key cannot be empty.", page.Post("ButtonRegister", "TextBoxLicense", "").Text("LabelInfo"));
            Assert.Equal("Invalid license key.", page.Post("ButtonRegister", "TextBoxLicense", "ABCD-1234-EFGH").Text("LabelInfo"));
            Assert.False(File.Exists(site.Data("Registration.dat")));
            Assert.EndsWith("/Default.aspx", page.Post("ButtonBack").Address.AbsolutePath);
        }
    }
}
