using System.Collections;
using System.IO;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Security.Tests
{
    // A test certificate with its RSA key: self-signed, or issued by another test certificate; a TSA
    // certificate has the time-stamping key usage, critical.
    public class TestCertificate
    {
        private static readonly SecureRandom Random = new SecureRandom();

        public X509Certificate Certificate;
        public AsymmetricCipherKeyPair Key;
        public TestCertificate Issuer;

        public static TestCertificate Make(string subject, TestCertificate issuer, string crlUrl, bool timeStamping = true, bool ec = false)
        {
            IAsymmetricCipherKeyPairGenerator keys;
            if (ec)
            {
                keys = new ECKeyPairGenerator("EC");
                keys.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, Random));
            }
            else
            {
                keys = new RsaKeyPairGenerator();
                keys.Init(new KeyGenerationParameters(Random, 2048));
            }
            TestCertificate made = new TestCertificate { Key = keys.GenerateKeyPair(), Issuer = issuer };

            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ProbablePrime(64, Random));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetIssuerDN(issuer == null ? new X509Name(subject) : issuer.Certificate.SubjectDN);
            generator.SetNotBefore(System.DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(System.DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(made.Key.Public);
            if (timeStamping)
                generator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.IdKPTimeStamping));
            else
                generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            if (crlUrl != null)
                generator.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new DistributionPoint[] {
                    new DistributionPoint(new DistributionPointName(new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, crlUrl))), null, null) }));
            made.Certificate = generator.Generate(new Asn1SignatureFactory(ec && issuer == null ? "SHA256WITHECDSA" : "SHA256WITHRSA", (issuer ?? made).Key.Private, Random));
            return made;
        }

        // PKCS#12 with the key and the chain up to the self-signed root.
        public byte[] Pfx(string password)
        {
            ArrayList chain = new ArrayList();
            for (TestCertificate c = this; c != null; c = c.Issuer)
                chain.Add(new X509CertificateEntry(c.Certificate));
            Pkcs12Store store = new Pkcs12StoreBuilder().SetUseDerEncoding(true).Build();
            store.SetKeyEntry("key", new AsymmetricKeyEntry(Key.Private), (X509CertificateEntry[])chain.ToArray(typeof(X509CertificateEntry)));
            using (MemoryStream stream = new MemoryStream())
            {
                store.Save(stream, password.ToCharArray(), Random);
                return stream.ToArray();
            }
        }

        // The private key as PKCS#8 PEM.
        public string KeyPem()
        {
            string base64 = System.Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(Key.Private).GetDerEncoded(), System.Base64FormattingOptions.InsertLineBreaks);
            return "-----BEGIN PRIVATE KEY-----\n" + base64.Replace("\r\n", "\n") + "\n-----END PRIVATE KEY-----\n";
        }

        // A CRL signed by this certificate's key that lists the given serial numbers.
        public byte[] Crl(params BigInteger[] revoked)
        {
            X509V2CrlGenerator generator = new X509V2CrlGenerator();
            generator.SetIssuerDN(Certificate.SubjectDN);
            generator.SetThisUpdate(System.DateTime.UtcNow.AddMinutes(-1));
            generator.SetNextUpdate(System.DateTime.UtcNow.AddDays(1));
            foreach (BigInteger serial in revoked)
                generator.AddCrlEntry(serial, System.DateTime.UtcNow.AddMinutes(-1), CrlReason.KeyCompromise);
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", Key.Private, Random)).GetEncoded();
        }
    }
}
