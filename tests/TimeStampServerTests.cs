/*
 * Exercises get.aspx of the running site over HTTP, through the one SiteFixture shared by the
 * "site" collection. xUnit builds a new instance per test, and the constructor writes the default
 * configuration each time, so every test starts from the defaults whatever the previous one set.
 * Tests build RFC 3161 requests with NewRequest, change settings with Configure, and check status,
 * status text, token contents, signer and audit log. Files a test breaks are restored in finally
 * blocks or rewritten by the next Configure.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using X509;
using Xunit;

namespace Security.Tests
{
    // get.aspx in the running site, configured through its encrypted configuration file.
    [Collection("site")]
    public class TimeStampServerTests
    {
        /// <summary>
        /// Hash algorithm identifiers, compared by string in NewRequest and against the signer's
        /// digest algorithm.
        /// </summary>
        private const string Sha1 = "1.3.14.3.2.26", Sha256 = "2.16.840.1.101.3.4.2.1", Sha512 = "2.16.840.1.101.3.4.2.3";
        private readonly SiteFixture site;

        public TimeStampServerTests(SiteFixture site)
        {
            this.site = site;
            site.Configure();
        }

        internal static TimeStampRequest NewRequest(string hashOid = Sha256, bool nonce = true, string policy = null)
        {
            TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            if (policy != null)
                generator.SetReqPolicy(policy);
            // The imprint is random bytes of the hash's length: 20 for SHA-1, 64 for SHA-512 and
            // 32 otherwise. The request asks for the TSA certificate, the nonce is the current
            // tick count, and a policy is set only when given.
            byte[] imprint = new byte[hashOid == Sha1 ? 20 : hashOid == Sha512 ? 64 : 32];
            new Random().NextBytes(imprint);
            return nonce ? generator.Generate(hashOid, imprint, BigInteger.ValueOf(DateTime.Now.Ticks)) : generator.Generate(hashOid, imprint);
        }

        private void Rejected(TimeStampRequest request, string statusText, string query = "", string authorization = null)
        {
            // Expects a rejection with exactly the given status text and no token.
            TimeStampResponse response = site.Ask(request, query, authorization);
            Assert.Equal((int)PkiStatus.Rejection, response.Status);
            Assert.Equal(statusText, response.GetStatusString());
            Assert.Null(response.TimeStampToken);
        }

        private string AuditLog()
        {
            return File.ReadAllText(site.Data("TSAServerLog.csv"));
        }

        [Fact]
        public void GrantedResponseIsSignedWithTheConfiguredCertificateAndCounted()
        {
            string counterFile = site.Data("TSACounter.txt");
            // The counter file may not exist before the first grant, in which case counting starts
            // from 0.
            long before = File.Exists(counterFile) ? long.Parse(File.ReadAllText(counterFile)) : 0;
            TimeStampRequest request = NewRequest();
            TimeStampResponse response = site.Ask(request);

            Assert.Equal(0, response.Status);
            Assert.Null(response.GetStatusString());
            response.Validate(request);
            // The token's signature must verify with the fixture's TSA certificate.
            response.TimeStampToken.Validate(site.Tsa.Certificate);
            // The policy is the CertificatePolicyID default that Configure writes, and the
            // request's nonce must come back.
            Assert.Equal("1.3.6.1.4.1.13762.3", response.TimeStampToken.TimeStampInfo.Policy);
            Assert.Equal(request.Nonce, response.TimeStampToken.TimeStampInfo.Nonce);
            // Exactly one more grant is counted.
            Assert.Equal(before + 1, long.Parse(File.ReadAllText(counterFile)));
        }

        private static string SignerDigest(TimeStampToken token)
        {
            // The token is a CMS SignedData with one signer; Single throws if there is none or
            // more than one.
            return new CmsSignedData(token.GetEncoded()).GetSignerInfos().GetSigners().Cast<SignerInformation>().Single().DigestAlgOid;
        }

        [Fact]
        public void ResponseHashAlgorithmFollowsTheSetting()
        {
            // Setting 0 follows the request's hash (SHA-512 here, SHA-1 in the last check), 1
            // signs with SHA-1, 2 with SHA-256 and 3 with SHA-512.
            string[] expected = { Sha512, Sha1, Sha256, Sha512 };
            for (int setting = 0; setting < 4; setting++)
            {
                site.Configure("TSAResponseHashAlgorithm", setting.ToString());
                Assert.Equal(expected[setting], SignerDigest(site.Granted(NewRequest(setting == 0 ? Sha512 : Sha256))));
            }
            site.Configure("TSAResponseHashAlgorithm", "0");
            Assert.Equal(Sha1, SignerDigest(site.Granted(NewRequest(Sha1))));
        }

        [Fact]
        public void TokenCarriesPolicyOrderingAccuracyAndQcStatementsWhenSet()
        {
            DerObjectIdentifier qcStatements = new DerObjectIdentifier("1.3.6.1.5.5.7.1.3");
            TimeStampToken plain = site.Granted(NewRequest());
            // With the defaults, none of ordering, accuracy or extensions is set.
            Assert.False(plain.TimeStampInfo.IsOrdered);
            Assert.Null(plain.TimeStampInfo.Accuracy);
            Assert.Null(plain.TimeStampInfo.TstInfo.Extensions);

            site.Configure("CertificatePolicyID", "1.2.3.4", "SetOrdering", "True", "IncludeQcStatements", "True",
                "SetAccuracy", "True", "SetAccuracySeconds", "1", "SetAccuracyMilliseconds", "2", "SetAccuracyMicroseconds", "3");
            TstInfo info = site.Granted(NewRequest()).TimeStampInfo.TstInfo;
            Assert.Equal("1.2.3.4", info.Policy.Id);
            Assert.True(info.Ordering.IsTrue);
            // Accuracy holds 1 s, 2 ms and 3 µs, as configured.
            Assert.Equal(new[] { 1, 2, 3 }, new[] { info.Accuracy.Seconds.Value.IntValue, info.Accuracy.Millis.Value.IntValue, info.Accuracy.Micros.Value.IntValue });
            Asn1Sequence statements = Asn1Sequence.GetInstance(info.Extensions.GetExtension(qcStatements).GetParsedValue());
            // Reads the first statement in the qcStatements extension and checks its identifier.
            Assert.Equal("0.4.0.19422.1.1", ((DerObjectIdentifier)Asn1Sequence.GetInstance(statements[0])[0]).Id);
        }

        [Fact]
        public void SigningCertificateAttributeIsEssCertIdOrV2AsSet()
        {
            DerObjectIdentifier v1 = new DerObjectIdentifier("1.2.840.113549.1.9.16.2.12"), v2 = new DerObjectIdentifier("1.2.840.113549.1.9.16.2.47");
            TimeStampToken token = site.Granted(NewRequest());
            // By default only the v1 attribute is present; with IncludeEssCertId set only v2 is,
            // and the token still validates.
            Assert.NotNull(token.SignedAttributes[v1]);
            Assert.Null(token.SignedAttributes[v2]);

            site.Configure("IncludeEssCertId", "True");
            token = site.Granted(NewRequest());
            Assert.Null(token.SignedAttributes[v1]);
            Assert.NotNull(token.SignedAttributes[v2]);
            token.Validate(site.Tsa.Certificate);
        }

        [Fact]
        public void RequestsWithoutNonceOrWithAnotherPolicyAreRejectedAsSet()
        {
            site.Configure("RequireNonce", "True");
            Rejected(NewRequest(nonce: false), "Invalid TSA Request. NONCE field must be set.");
            // A request with a nonce is still granted, and the rejection was written to the audit
            // log.
            site.Granted(NewRequest());
            Assert.Contains("NONCE field must be set", AuditLog());

            // This Configure starts from the defaults again, so RequireNonce is back to False.
            site.Configure("RejectRequestsWithDifferentPolicyID", "True", "CertificatePolicyID", "1.2.3.4");
            Rejected(NewRequest(), "Invalid TSA Request. TSA Policy ID field must be set.");
            Rejected(NewRequest(policy: "1.2.3.5"), "Invalid TSA Request. The TSA Policy ID is not accepted by the TSA Server.");
            site.Granted(NewRequest(policy: "1.2.3.4"));
        }

        private static TSAUser User(string name, string password, bool active, int used, int maximum)
        {
            return new TSAUser { UserName = name, Password = Helper.PasswordHash(password), IsActive = active, NumberOfRequests = used, MaximumNumberOfRequests = maximum, CreationDate = DateTime.Now };
        }

        private static string Basic(string user, string password)
        {
            // HTTP Basic credentials: "Basic " followed by the Base64 of "user:password" in ASCII.
            return "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + password));
        }

        [Fact]
        public void AuthenticationChecksTheUsersAndCountsTheirQuota()
        {
            TSAUsers users = new TSAUsers(site.Data("TSAUsers.dat"));
            users.AddUser(User("alice", "pw", true, 0, 2));
            users.AddUser(User("bob", "pw", false, 0, 5));
            users.AddUser(User("carol", "pw", true, 1, 1));
            users.WriteUsers();
            // Makes the site reread the users file, which it caches by write time.
            site.Touch(site.Data("TSAUsers.dat"));
            site.Configure("AuthenticationIsRequired", "True");

            const string invalid = "Invalid credentials to login to the TSA server.";
            // No credentials, an unknown user and a wrong password get the same text; then come an
            // inactive user and carol, whose single request is used up.
            Rejected(NewRequest(), invalid);
            Rejected(NewRequest(), invalid, authorization: Basic("nobody", "pw"));
            Rejected(NewRequest(), invalid, authorization: Basic("alice", "wrong"));
            Rejected(NewRequest(), "User is not active.", authorization: Basic("bob", "pw"));
            Rejected(NewRequest(), "Not enough time stamp requests.", authorization: Basic("carol", "pw"));

            // alice's two requests are used once by header and once by the u and p query values,
            // so a third is refused.
            site.Granted(NewRequest(), authorization: Basic("alice", "pw"));
            site.Granted(NewRequest(), "?u=alice&p=pw");
            Rejected(NewRequest(), "Not enough time stamp requests.", "?u=alice&p=pw");

            // The site's own pages are let in by a value new at each start, not by a fixed one.
            Rejected(NewRequest(), invalid, "?test=test_token");
            Rejected(NewRequest(), invalid, "?onlineTSARequest=internal_token");
        }

        [Fact]
        public void InvalidTimeMarkerAndExpiredTrialRefuseTimeStamps()
        {
            // An empty InvalidTSATime.txt is enough: its presence refuses time-stamps with
            // TimeNotAvailable, and the finally removes it so later tests get time-stamps.
            File.WriteAllText(site.Data("InvalidTSATime.txt"), "");
            try
            {
                TimeStampResponse response = site.Ask(NewRequest());
                Assert.Equal((int)PkiStatus.Rejection, response.Status);
                Assert.Equal(PkiFailureInfo.TimeNotAvailable, response.GetFailInfo().IntValue);
                Assert.Equal(Log._INVALID_TSA_TIME_ERROR_STATUS, response.GetStatusString());
            }
            finally
            {
                File.Delete(site.Data("InvalidTSATime.txt"));
            }

            string trial = site.Data("Trial.dat");
            // A grant first makes sure Trial.dat exists; the first-use bytes read here are put
            // back afterwards.
            site.Granted(NewRequest());
            byte[] firstUse = File.ReadAllBytes(trial);
            // A first use 31 days back, encrypted as the site stores it: the tick count as text.
            File.WriteAllBytes(trial, Helper.Encrypt(Helper._GENERAL_PASSWD_, DateTime.UtcNow.AddDays(-31).Ticks.ToString()));
            try
            {
                Rejected(NewRequest(), "The trial version is expired.");
            }
            finally
            {
                File.WriteAllBytes(trial, firstUse);
            }
            // With the first use restored, grants work again.
            site.Granted(NewRequest());
        }

        internal static byte[] AuthenticodeRequest(byte[] signature)
        {
            // A content info of the data type holding the signature in an explicit [0] octet
            // string, placed in a sequence after the request type identifier; the body is its DER
            // as Base64 ASCII text.
            Asn1EncodableVector content = new Asn1EncodableVector(new DerObjectIdentifier("1.2.840.113549.1.7.1"), new DerTaggedObject(true, 0, new DerOctetString(signature)));
            DerSequence request = new DerSequence(new DerObjectIdentifier("1.3.6.1.4.1.311.3.2.1"), new DerSequence(content));
            return Encoding.ASCII.GetBytes(Convert.ToBase64String(request.GetEncoded()));
        }

        [Fact]
        public void AuthenticodeRequestGetsASignedDataOverTheSignature()
        {
            byte[] signature = Encoding.ASCII.GetBytes("the signature of a signed program");
            // By default the answer is Base64 text of a CMS SignedData; with NotEncodeAsBase64 it
            // is the raw DER.
            byte[] body = SiteFixture.Body(site.Send("get.aspx", AuthenticodeRequest(signature), "application/octet-stream"));
            CheckAuthenticode(new CmsSignedData(Convert.FromBase64String(Encoding.ASCII.GetString(body))), signature);

            site.Configure("NotEncodeAsBase64", "True");
            body = SiteFixture.Body(site.Send("get.aspx", AuthenticodeRequest(signature), "application/octet-stream"));
            CheckAuthenticode(new CmsSignedData(body), signature);
        }

        private void CheckAuthenticode(CmsSignedData signedData, byte[] signature)
        {
            // The signed content must be the signature bytes, and the single signer must verify
            // with the TSA certificate.
            Assert.Equal(signature, (byte[])signedData.SignedContent.GetContent());
            SignerInformation signer = signedData.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            Assert.True(signer.Verify(site.Tsa.Certificate));
        }

        [Fact]
        public void EmptyRequestsAndUnreadableSettingsAnswerInText()
        {
            Assert.Equal("RFC 3161 and Authenticode TSA Server", Encoding.ASCII.GetString(SiteFixture.Body(site.Send("get.aspx", null))));
            // A GET without a body and a POST with an empty one both get the banner text.
            Assert.Equal("RFC 3161 and Authenticode TSA Server", Encoding.ASCII.GetString(SiteFixture.Body(site.Send("get.aspx", new byte[0]))));

            // A wrong PFX password leaves the site without a certificate: the answer is plain
            // text, and the cause goes to the audit log.
            site.Configure("PFXPassword", "wrong");
            Assert.Equal("TSA Response error.", Encoding.ASCII.GetString(SiteFixture.Body(site.Send("get.aspx", NewRequest().GetEncoded()))));
            Assert.Contains("The TSA Certificate cannot be found.", AuditLog());

            // A file that is not encrypted cannot be read as configuration; the touch makes the
            // site reread it, and the next test's constructor writes a valid one again.
            File.WriteAllText(site.Data("TSAConfiguration.dat"), "not encrypted");
            site.Touch(site.Data("TSAConfiguration.dat"));
            Assert.Equal("TSA Response error.", Encoding.ASCII.GetString(SiteFixture.Body(site.Send("get.aspx", NewRequest().GetEncoded()))));
            Assert.Contains("Invalid configuration file.", AuditLog());
        }
    }
}
