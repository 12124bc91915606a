/*
 * Checks rules of the site's own classes directly, without the web host: encryption of stored
 * files with Helper, reading of XMLConfig, and the per-user request counting and password caching
 * of TSAUserCounters. Each test gets its own temporary folder, made in the constructor and deleted
 * with its contents by Dispose; xUnit makes a new instance per test, so no files are shared.
 * WriteUser writes a one-user file and moves its write time forward, which lets the counter tests
 * make write-time caches see a change.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using X509;
using Xunit;

namespace Security.Tests
{
    // Rules of the site that run outside the web host.
    public class SiteRulesTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "site-rules-" + Guid.NewGuid().ToString("N"));

        public SiteRulesTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void EncryptedFilesOpenOnlyWithTheirPasswordAndUnaltered()
        {
            byte[] data = Helper.Encrypt("first password", "<configuration>é</configuration>");
            Assert.Equal("<configuration>é</configuration>", Helper.Decrypt("first password", data));
            Assert.ThrowsAny<CryptographicException>(() => Helper.Decrypt("other password", data));
            // Flipping one bit at offset 40 of the encrypted bytes must make decryption throw
            // rather than return altered text, so the data is checked as well as decrypted.
            data[40] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => Helper.Decrypt("first password", data));
        }

        [Fact]
        public void ConfigurationReadsTheFirstOfTwoNamesAndNullForAMissingOne()
        {
            string file = Path.Combine(folder, "config.dat");
            XMLConfig written = new XMLConfig(file, Helper._GENERAL_PASSWD_);
            written.SetConfigValue("CertificatePolicyID", "1.2.3");
            // The same name written twice gives two entries, and reading returns the first.
            written.SetConfigValue("CertificatePolicyID", "4.5.6");
            written.SaveConfigFile("test");

            XMLConfig read = new XMLConfig(file, Helper._GENERAL_PASSWD_);
            read.ReadConfiguration();
            Assert.Equal("1.2.3", read.GetConfigValue("CertificatePolicyID"));
            // A name never written reads back as null, not as an empty string.
            Assert.Null(read.GetConfigValue("RequireNonce"));
        }

        private string WriteUser(string file, string password, int used, int maximum, string name = "bob")
        {
            TSAUsers users = new TSAUsers(file);
            TSAUser user = new TSAUser();
            user.UserName = name;
            user.Password = Helper.PasswordHash(password);
            user.NumberOfRequests = used;
            user.MaximumNumberOfRequests = maximum;
            user.IsActive = true;
            user.CreationDate = DateTime.Now;
            users.AddUser(user);
            users.WriteUsers();
            // Moves the write time `used` seconds ahead, so writes with different counts get
            // different times; AChangedPasswordIsNotServedFromTheCache writes 0, then 1, for that
            // reason.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(used));
            return user.Password;
        }

        [Fact]
        public void BufferedRequestsCountAgainstTheQuota()
        {
            string file = Path.Combine(folder, "users.dat");
            WriteUser(file, "pw", 1, 3);

            // Starting at 1 of 3, "BOB " matches bob despite case and the trailing space and takes
            // the count to 2, the next call takes it to 3 and the third is refused; an unknown
            // name is refused too.
            Assert.True(TSAUserCounters.TryConsumeRequest(file, "BOB "));
            Assert.True(TSAUserCounters.TryConsumeRequest(file, "bob"));
            Assert.False(TSAUserCounters.TryConsumeRequest(file, "bob"));
            Assert.False(TSAUserCounters.TryConsumeRequest(file, "nobody"));
        }

        [Fact]
        public void BufferedRequestsWaitWhileTheUsersFileCannotBeRead()
        {
            string file = Path.Combine(folder, "users.dat");
            WriteUser(file, "pw", 0, 1000, "dan");
            // Loads dan's account while the file is still whole.
            Assert.NotNull(TSAUserCounters.GetUser(file, "dan"));
            byte[] written = File.ReadAllBytes(file);
            DateTime writeTime = File.GetLastWriteTimeUtc(file);

            // Half written (as while another write is under way): the 100 requests that make a flush
            // are buffered, and the accounts are kept.
            File.WriteAllBytes(file, written.Take(written.Length / 2).ToArray());
            // The old write time is put back, so by its time the file looks unchanged.
            File.SetLastWriteTimeUtc(file, writeTime);
            for (int i = 0; i < 100; i++)
                Assert.True(TSAUserCounters.TryConsumeRequest(file, "dan"));

            File.WriteAllBytes(file, written);
            File.SetLastWriteTimeUtc(file, writeTime);
            // With the whole file back, this 101st request succeeds and the stored count is 101:
            // none of the 100 buffered requests was lost.
            Assert.True(TSAUserCounters.TryConsumeRequest(file, "dan"));
            TSAUsers users = new TSAUsers(file);
            users.ReadUsers();
            Assert.Equal(101, users.GetUser("dan").NumberOfRequests);
        }

        [Fact]
        public void AChangedPasswordIsNotServedFromTheCache()
        {
            string file = Path.Combine(folder, "users.dat");
            string oldHash = WriteUser(file, "old", 0, 10);
            TSAUser user = TSAUserCounters.GetUser(file, "bob");
            Assert.True(TSAUserCounters.VerifyPassword("bob", user.Password, "old"));
            Assert.False(TSAUserCounters.VerifyPassword("bob", user.Password, "new"));

            WriteUser(file, "new", 1, 10);
            // The rewrite has a later write time (1 s ahead against 0 s), so GetUser returns the
            // new hash rather than the cached one, and only the new password verifies.
            user = TSAUserCounters.GetUser(file, "bob");
            Assert.NotEqual(oldHash, user.Password);
            Assert.False(TSAUserCounters.VerifyPassword("bob", user.Password, "old"));
            Assert.True(TSAUserCounters.VerifyPassword("bob", user.Password, "new"));
        }
    }
}
