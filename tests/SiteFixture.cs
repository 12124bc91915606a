/*
 * Starts one shared instance of the time-stamp site for the tests and gives them helpers to
 * configure and query it. The constructor copies the site's sources into a fresh temporary folder
 * and prepares a SoftHSM2 token folder. It then empties the Mono certificate store of the tests'
 * home, writes and trusts a test TSA certificate, and writes the default encrypted configuration.
 * Last, it picks a free loopback port and runs the start script, which records process ids under
 * the run folder. Tests change settings with Configure, touch files so the site rereads them, and
 * reach get.aspx through Send, Ask and Granted, while Dispose stops the recorded processes and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Org.BouncyCastle.Tsp;
using X509;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Every class marked [Collection("site")] shares the one SiteFixture made for this collection;
    /// with parallel runs turned off for the assembly, those tests run one at a time against the
    /// same site and files.
    /// </summary>
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture> { }

    // A copy of the built site in a fresh folder, served by 002_X509/start-site.sh on a free port and
    // ended by the process ids that the script recorded.
    public class SiteFixture : IDisposable
    {
        /// <summary>
        /// Password of the PFX the constructor writes to App_Data; Configure writes the same value
        /// as the PFXPassword default so the site can open that file.
        /// </summary>
        public const string PfxPassword = "tsa-password";

        /// <summary>
        /// Fresh temporary folder holding the site copy, the token folder, the SoftHSM2
        /// configuration and the run folder; Dispose deletes it all.
        /// </summary>
        public readonly string Root;
        public readonly string Site;
        public readonly int Port;
        public readonly TestCertificate Tsa;
        public readonly string SoftHsmConfig;
        /// <summary>
        /// Folder passed to the script as RUN_DIR, where the pid files that Dispose reads and
        /// fastcgi.log are found.
        /// </summary>
        private readonly string run;
        /// <summary>
        /// Count of Touch calls, added as seconds so each touched file gets a later write time than
        /// the one before.
        /// </summary>
        private int writes;

        public SiteFixture()
        {
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder to the one holding Security.sln; the TrimEnd
            // is needed because BaseDirectory ends in a slash, and GetDirectoryName of "a/b/"
            // gives "a/b" back, which would loop forever.
            while (!File.Exists(Path.Combine(repo, "Security.sln")))
                repo = Path.GetDirectoryName(repo.TrimEnd('/'));

            // A new Guid per fixture keeps runs from sharing or overwriting each other's folders.
            Root = Path.Combine(Path.GetTempPath(), "security-site-" + Guid.NewGuid().ToString("N"));
            Site = Path.Combine(Root, "site");
            run = Path.Combine(Root, "run");
            Copy(Path.Combine(repo, "002_X509", "src"), Site);
            Directory.CreateDirectory(Path.Combine(Site, "App_Data"));

            // The site's PKCS#11 device is a SoftHSM2 token folder of this run; its certificate store
            // is Mono's, under the tests' own home (test.runsettings), emptied here.
            Directory.CreateDirectory(Path.Combine(Root, "tokens"));
            SoftHsmConfig = Path.Combine(Root, "softhsm2.conf");
            // The configuration names only the token folder, so tokens created by tests land
            // inside Root and go away with it.
            File.WriteAllText(SoftHsmConfig, "directories.tokendir = " + Path.Combine(Root, "tokens") + "\n");
            string monoStore = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".config", ".mono");
            // The prefix check limits the deletion to the tests' own home, so a run with a real
            // HOME leaves that user's Mono store alone.
            if (monoStore.StartsWith("/tmp/security-tests-home/") && Directory.Exists(monoStore))
                Directory.Delete(monoStore, true);

            // Order matters: the PFX must be in App_Data and its certificate trusted, and the
            // configuration written, before the script starts the site.
            Tsa = TestCertificate.Make("CN=Test TSA", null, null);
            File.WriteAllBytes(Data("tsa.pfx"), Tsa.Pfx(PfxPassword));
            Trust(Tsa);
            Configure();

            // Binding to port 0 lets the system choose a free port; the listener is stopped at
            // once so the script can bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The script path and site folder are quoted so spaces survive bash's word splitting;
            // the script gets the port, then the site folder.
            ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + Path.Combine(repo, "002_X509", "start-site.sh") + "\" " + Port + " \"" + Site + "\"");
            start.UseShellExecute = false;
            start.EnvironmentVariables["RUN_DIR"] = run;
            start.EnvironmentVariables["SOFTHSM2_CONF"] = SoftHsmConfig;
            // OpenSC's pkcs11-spy, when it is the driver, logs SoftHSM2's calls.
            start.EnvironmentVariables["PKCS11SPY"] = "/usr/lib/softhsm/libsofthsm2.so";
            start.EnvironmentVariables["PKCS11SPY_OUTPUT"] = Path.Combine(Root, "pkcs11-spy.log");
            using (Process script = Process.Start(start))
            {
                // Waits for the script, not the site: the site's processes keep running and are
                // stopped later by Dispose through the pids recorded under run.
                script.WaitForExit();
                if (script.ExitCode != 0)
                {
                    Dispose();
                    throw new Exception("The site did not start: " + File.ReadAllText(Path.Combine(run, "fastcgi.log")));
                }
            }
        }

        public void Dispose()
        {
            // The nginx master is stopped before the FastCGI process; a missing pid file, as when
            // the start failed early, is skipped.
            foreach (string pidFile in new string[] { "nginx-master.pid", "fastcgi.pid" })
            {
                string file = Path.Combine(run, pidFile);
                if (!File.Exists(file))
                    continue;
                int pid = int.Parse(File.ReadAllText(file).Trim());
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id any
                    // more, which the catch treats as already stopped; holding the Process lets
                    // the wait follow the same process the kill went to.
                    using (Process process = Process.GetProcessById(pid))
                    using (Process kill = Process.Start("kill", pid.ToString()))
                    {
                        // TERM lets the nginx master end its workers too.
                        kill.WaitForExit();
                        // Waits at most 10 seconds for the process to end, then goes on
                        // regardless.
                        process.WaitForExit(10000);
                    }
                }
                catch (ArgumentException)
                {
                }
            }
            // An IOException from a file still held open is ignored so it does not fail disposal.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Recursive copy of every file and subfolder; File.Copy does not overwrite, which holds
        /// here because the target folder is fresh.
        /// </summary>
        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from))
                Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        // Runs a command of the host (softhsm2-util, pkcs11-tool, certmgr) with the site's SoftHSM2 folder.
        public string Run(string file, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            // Points the tools at this run's tokens, the same ones the site was started with.
            start.EnvironmentVariables["SOFTHSM2_CONF"] = SoftHsmConfig;
            using (Process process = Process.Start(start))
            {
                // Output is stdout followed by stderr, returned on success or put with the command
                // line into the exception on a nonzero exit.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception(file + " " + arguments + ": " + output);
                return output;
            }
        }

        // This machine trusts the certificate, so that the time-stamps it signs verify with their chain.
        public void Trust(TestCertificate certificate)
        {
            // The same trusted.cer is overwritten on each call before certmgr adds it to the Trust
            // store.
            string file = Path.Combine(Root, "trusted.cer");
            File.WriteAllBytes(file, certificate.Certificate.GetEncoded());
            Run("certmgr", "-add -c Trust " + file);
        }

        public string Data(string name)
        {
            return Path.Combine(Site, "App_Data", name);
        }

        public string Url(string page)
        {
            return "http://127.0.0.1:" + Port + "/" + page;
        }

        // A fresh write time for a file the site caches by its write time.
        public void Touch(string file)
        {
            // Example: the first call sets now + 1 s, the second now + 2 s, so two writes in the
            // same second still differ and each is later than the last.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(++writes));
        }

        // Writes the site's encrypted configuration as the site's own XMLConfig does: the PFX test
        // certificate and the defaults of TSASettings, with the given name/value pairs over them.
        public void Configure(params string[] overrides)
        {
            // Every call starts again from these defaults, so overrides from an earlier call or
            // test do not carry over; the TimeStampServerTests constructor relies on this to reset
            // the site.
            Dictionary<string, string> values = new Dictionary<string, string>();
            values["CertificateStore"] = "0";
            values["CertificateThumbprint"] = "";
            values["CertificateLocation"] = "PFX File";
            values["PFXFileName"] = "tsa.pfx";
            values["PFXPassword"] = PfxPassword;
            values["PKCS11DriverPath"] = "";
            values["PKCS11SlotNumber"] = "0";
            values["PKCS11Pin"] = "";
            values["PKCS11CertificateFile"] = "";
            values["TSAResponseHashAlgorithm"] = "2";
            values["CertificatePolicyID"] = "1.3.6.1.4.1.13762.3";
            foreach (string flag in new string[] { "RejectRequestsWithDifferentPolicyID", "SetOrdering", "RequireNonce", "IncludeWholeChain",
                "IncludeEssCertId", "IncludeQcStatements", "NotEncodeAsBase64", "SetAccuracy", "AuthenticationIsRequired", "LogAllTSAResponses" })
                values[flag] = "False";
            values["SetAccuracySeconds"] = "0";
            values["SetAccuracyMilliseconds"] = "0";
            values["SetAccuracyMicroseconds"] = "0";
            // Overrides are name, value pairs, later ones winning: Configure("SetAccuracy",
            // "True", "SetAccuracySeconds", "1") sets two entries. An odd count makes overrides[i
            // + 1] throw IndexOutOfRangeException.
            for (int i = 0; i < overrides.Length; i += 2)
                values[overrides[i]] = overrides[i + 1];

            XMLConfig config = new XMLConfig(Data("TSAConfiguration.dat"), Helper._GENERAL_PASSWD_);
            foreach (KeyValuePair<string, string> value in values)
                config.SetConfigValue(value.Key, value.Value);
            config.SaveConfigFile("TSA Server Configuration");
            // The new write time makes the site see the changed file, which it caches by write
            // time.
            Touch(Data("TSAConfiguration.dat"));
        }

        public string Setting(string name)
        {
            // Reads one value back from the current file; a name not in it gives null, as
            // SiteRulesTests checks for XMLConfig.
            XMLConfig config = new XMLConfig(Data("TSAConfiguration.dat"), Helper._GENERAL_PASSWD_);
            config.ReadConfiguration();
            return config.GetConfigValue(name);
        }

        public HttpWebResponse Send(string page, byte[] body, string contentType = "application/timestamp-query", string authorization = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url(page));
            // A null body sends a GET with no content; an empty array still makes a POST, with
            // ContentLength 0.
            request.Method = body == null ? "GET" : "POST";
            if (authorization != null)
                request.Headers.Add("Authorization", authorization);
            if (body != null)
            {
                request.ContentType = contentType;
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }
            // HttpWebRequest throws WebException for an error status; the caller owns the returned
            // response and must dispose it, as Body does.
            return (HttpWebResponse)request.GetResponse();
        }

        // get.aspx's answer to an RFC 3161 request.
        public TimeStampResponse Ask(TimeStampRequest request, string query = "", string authorization = null)
        {
            using (HttpWebResponse response = Send("get.aspx" + query, request.GetEncoded(), authorization: authorization))
            {
                // Only the prefix of the content type is checked, so parameters after it are
                // allowed.
                Assert.StartsWith("application/timestamp-reply", response.ContentType);
                return new TimeStampResponse(Body(response));
            }
        }

        public TimeStampToken Granted(TimeStampRequest request, string query = "", string authorization = null)
        {
            TimeStampResponse response = Ask(request, query, authorization);
            // Status 0 is granted, and the status string becomes the failure message; Validate
            // throws unless the token matches the request.
            Assert.True(response.Status == 0, response.GetStatusString());
            response.Validate(request);
            return response.TimeStampToken;
        }

        public static byte[] Body(HttpWebResponse response)
        {
            // Disposes the response passed in, so it cannot be read again after this call.
            using (response)
            using (MemoryStream memory = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
