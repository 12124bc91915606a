// Stand-in for the certificate component that check.aspx.cs calls: only the members it names, doing
// the work with BouncyCastle. GenerateCertificate makes a self-signed certificate and returns it with
// its private key as PKCS#12 bytes. The licence-key argument is kept as the caller writes it; this
// replacement has no licence of its own.
using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

public enum SubjectType { CommonName, Organization, OrganizationalUnit, EmailAddress, CountryCode }

public enum KeyAlgorithm { RSA, ECC }

public enum KeySize { RSA1024, RSA2048, RSA4096, RSA8192, ECNistP192, ECNistP239, ECNistP256 }

public enum SignatureAlgorithm
{
    RSA_SHA1, RSA_SHA256, RSA_SHA384, RSA_SHA512,
    ECDSA_SHA1_P192, ECDSA_SHA256_P192, ECDSA_SHA256_P239, ECDSA_SHA256_P256
}

public enum CertificateKeyUsage { DigitalSignature }

public enum CertificateEnhancedKeyUsage { TimeStamping }

public class CertificateExtensions
{
    internal int KeyUsage;
    internal List<KeyPurposeID> EnhancedKeyUsage = new List<KeyPurposeID>();

    public bool KeyUsageIsCritical;
    public bool EnhancedKeyUsageIsCritical;

    public void AddKeyUsage(CertificateKeyUsage usage)
    {
        if (usage == CertificateKeyUsage.DigitalSignature)
            KeyUsage |= Org.BouncyCastle.Asn1.X509.KeyUsage.DigitalSignature;
    }

    public void AddEnhancedKeyUsage(CertificateEnhancedKeyUsage usage)
    {
        if (usage == CertificateEnhancedKeyUsage.TimeStamping)
            EnhancedKeyUsage.Add(KeyPurposeID.IdKPTimeStamping);
    }
}

public class X509CertificateGenerator
{
    private readonly List<DerObjectIdentifier> subjectOids = new List<DerObjectIdentifier>();
    private readonly List<string> subjectValues = new List<string>();

    public DateTime ValidFrom = DateTime.Now;
    public DateTime ValidTo = DateTime.Now.AddYears(1);
    public KeyAlgorithm KeyAlgorithm = KeyAlgorithm.RSA;
    public KeySize KeySize = KeySize.RSA2048;
    public SignatureAlgorithm SignatureAlgorithm = SignatureAlgorithm.RSA_SHA256;
    public CertificateExtensions Extensions = new CertificateExtensions();

    public X509CertificateGenerator(string licenseKey)
    {
    }

    public void AddToSubject(SubjectType type, string value)
    {
        switch (type)
        {
            case SubjectType.CommonName: subjectOids.Add(X509Name.CN); break;
            case SubjectType.Organization: subjectOids.Add(X509Name.O); break;
            case SubjectType.OrganizationalUnit: subjectOids.Add(X509Name.OU); break;
            case SubjectType.EmailAddress: subjectOids.Add(X509Name.EmailAddress); break;
            case SubjectType.CountryCode: subjectOids.Add(X509Name.C); break;
        }
        subjectValues.Add(value);
    }

    public byte[] GenerateCertificate(string password)
    {
        SecureRandom random = new SecureRandom();
        AsymmetricCipherKeyPair keyPair;
        if (KeyAlgorithm == KeyAlgorithm.ECC)
        {
            DerObjectIdentifier curve = KeySize == KeySize.ECNistP192 ? SecObjectIdentifiers.SecP192r1
                : KeySize == KeySize.ECNistP239 ? X9ObjectIdentifiers.Prime239v1 : SecObjectIdentifiers.SecP256r1;
            ECKeyPairGenerator ecGenerator = new ECKeyPairGenerator("EC");
            ecGenerator.Init(new ECKeyGenerationParameters(curve, random));
            keyPair = ecGenerator.GenerateKeyPair();
        }
        else
        {
            int bits = KeySize == KeySize.RSA1024 ? 1024 : KeySize == KeySize.RSA4096 ? 4096 : KeySize == KeySize.RSA8192 ? 8192 : 2048;
            RsaKeyPairGenerator rsaGenerator = new RsaKeyPairGenerator();
            rsaGenerator.Init(new KeyGenerationParameters(random, bits));
            keyPair = rsaGenerator.GenerateKeyPair();
        }

        X509Name subject = new X509Name(subjectOids, subjectValues);
        X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(new BigInteger(64, random).Add(BigInteger.One));
        generator.SetIssuerDN(subject);
        generator.SetSubjectDN(subject);
        generator.SetNotBefore(ValidFrom.ToUniversalTime());
        generator.SetNotAfter(ValidTo.ToUniversalTime());
        generator.SetPublicKey(keyPair.Public);
        if (Extensions.KeyUsage != 0)
            generator.AddExtension(X509Extensions.KeyUsage, Extensions.KeyUsageIsCritical, new KeyUsage(Extensions.KeyUsage));
        if (Extensions.EnhancedKeyUsage.Count > 0)
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, Extensions.EnhancedKeyUsageIsCritical, new ExtendedKeyUsage(Extensions.EnhancedKeyUsage));

        string hash = SignatureAlgorithm.ToString().Split('_')[1];
        X509Certificate certificate = generator.Generate(new Asn1SignatureFactory(hash + (KeyAlgorithm == KeyAlgorithm.ECC ? "WITHECDSA" : "WITHRSA"), keyPair.Private, random));

        Pkcs12Store store = new Pkcs12StoreBuilder().SetUseDerEncoding(true).Build();
        store.SetKeyEntry("key", new AsymmetricKeyEntry(keyPair.Private), new X509CertificateEntry[] { new X509CertificateEntry(certificate) });
        using (MemoryStream stream = new MemoryStream())
        {
            store.Save(stream, password.ToCharArray(), random);
            return stream.ToArray();
        }
    }
}
