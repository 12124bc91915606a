// Stand-in for the product's own BouncyCastle build: a TimeStampTokenGenerator that takes the TSA's
// X509Certificate2 and signs with its private key, or through the PKCS#11 ExternalSignature that
// CmsSignedDataGenerator.externalSignatureObject holds. The settings are kept and handed on to the
// package's generator when a token is made, so that CmsSignedDataGenerator.AddEssCertIDv2 counts as
// it stands at that moment.
extern alias BC;

using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.X509.Store;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Org.BouncyCastle.Tsp
{
    internal class TimeStampTokenGenerator
    {
        private readonly X509Certificate2 tsaCertificate;
        private readonly X509Certificate cert;
        private readonly string digestOID;
        private readonly string tsaPolicyOID;
        private readonly AttributeTable signedAttr;
        private readonly AttributeTable unsignedAttr;

        private GeneralName tsa;
        private bool ordering;
        private int accuracySeconds = -1;
        private int accuracyMillis = -1;
        private int accuracyMicros = -1;
        private IX509Store certificates;

        public TimeStampTokenGenerator(X509Certificate2 tsaCertificate, X509Certificate cert, string digestOID, string tsaPolicyOID, AttributeTable signedAttr, AttributeTable unsignedAttr)
        {
            this.tsaCertificate = tsaCertificate;
            this.cert = cert;
            this.digestOID = digestOID;
            this.tsaPolicyOID = tsaPolicyOID;
            this.signedAttr = signedAttr;
            this.unsignedAttr = unsignedAttr;
        }

        public void SetTsa(GeneralName tsa) { this.tsa = tsa; }

        public void SetOrdering(bool ordering) { this.ordering = ordering; }

        public void SetAccuracySeconds(int accuracySeconds) { this.accuracySeconds = accuracySeconds; }

        public void SetAccuracyMillis(int accuracyMillis) { this.accuracyMillis = accuracyMillis; }

        public void SetAccuracyMicros(int accuracyMicros) { this.accuracyMicros = accuracyMicros; }

        public void SetCertificates(IX509Store certificates) { this.certificates = certificates; }

        // The package's generator with this one's settings; the signing-certificate attribute is
        // ESSCertIDv2 (SHA-256) or ESSCertID (SHA-1) as CmsSignedDataGenerator.AddEssCertIDv2 says now.
        internal BC::Org.BouncyCastle.Tsp.TimeStampTokenGenerator Build()
        {
            SignerInfoGenerator signerInfoGenerator = CmsSignedDataGenerator.NewSignerInfoGenerator(tsaCertificate, cert, digestOID, signedAttr, unsignedAttr);
            DerObjectIdentifier certIdDigest = CmsSignedDataGenerator.AddEssCertIDv2 ? NistObjectIdentifiers.IdSha256 : OiwObjectIdentifiers.IdSha1;

            BC::Org.BouncyCastle.Tsp.TimeStampTokenGenerator generator = new BC::Org.BouncyCastle.Tsp.TimeStampTokenGenerator(
                signerInfoGenerator, Asn1DigestFactory.Get(certIdDigest), new DerObjectIdentifier(tsaPolicyOID), false);
            if (tsa != null) generator.SetTsa(tsa);
            generator.SetOrdering(ordering);
            if (accuracySeconds >= 0) generator.SetAccuracySeconds(accuracySeconds);
            if (accuracyMillis >= 0) generator.SetAccuracyMillis(accuracyMillis);
            if (accuracyMicros >= 0) generator.SetAccuracyMicros(accuracyMicros);
            if (certificates != null) generator.SetCertificates(certificates);
            return generator;
        }
    }
}
