// Stand-in for the product's own BouncyCastle build: a CmsSignedDataGenerator whose signer is an
// X509Certificate2, signed with the certificate's own private key or, when it has none, through the
// PKCS#11 ExternalSignature set in externalSignatureObject. The package's generator does the rest.
extern alias BC;

using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509.Store;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Org.BouncyCastle.Cms
{
    internal class CmsSignedDataGenerator
    {
        // The time-stamp token's signing-certificate attribute: ESSCertIDv2 when set, ESSCertID otherwise.
        public static bool AddEssCertIDv2;

        // The PKCS#11 signer that TSACertificateCache publishes, for certificates without a private key.
        public static IExternalSignature externalSignatureObject;

        private readonly BC::Org.BouncyCastle.Cms.CmsSignedDataGenerator generator = new BC::Org.BouncyCastle.Cms.CmsSignedDataGenerator();

        public void AddCertificates(IX509Store certStore)
        {
            generator.AddCertificates(certStore);
        }

        public void AddSigner(X509Certificate2 certificate, X509Certificate cert, string digestOID, AttributeTable signedAttr, AttributeTable unsignedAttr)
        {
            generator.AddSignerInfoGenerator(NewSignerInfoGenerator(certificate, cert, digestOID, signedAttr, unsignedAttr));
        }

        public CmsSignedData Generate(X509Certificate2 certificate, string contentType, CmsProcessable content, bool encapsulate)
        {
            return generator.Generate(contentType, content, encapsulate);
        }

        internal static SignerInfoGenerator NewSignerInfoGenerator(X509Certificate2 certificate, X509Certificate cert, string digestOID, AttributeTable signedAttr, AttributeTable unsignedAttr)
        {
            SignerInfoGeneratorBuilder builder = new SignerInfoGeneratorBuilder();
            if (signedAttr != null)
                builder.WithSignedAttributeGenerator(new DefaultSignedAttributeTableGenerator(signedAttr));
            if (unsignedAttr != null)
                builder.WithUnsignedAttributeGenerator(new SimpleAttributeTableGenerator(unsignedAttr));

            string algorithm = DigestUtilities.GetAlgorithmName(new DerObjectIdentifier(digestOID)).Replace("-", "")
                + (cert.GetPublicKey() is ECPublicKeyParameters ? "WITHECDSA" : "WITHRSA");

            ISignatureFactory signatureFactory;
            if (certificate.HasPrivateKey)
                signatureFactory = new Asn1SignatureFactory(algorithm, DotNetUtilities.GetKeyPair(certificate.PrivateKey).Private);
            else if (externalSignatureObject != null)
                signatureFactory = new ExternalSignatureFactory(externalSignatureObject, algorithm, digestOID);
            else
                throw new CmsException("The certificate has no private key and no PKCS#11 device is set.");

            return builder.Build(signatureFactory, cert);
        }

        // Signs through IExternalSignature: the bytes written to the stream are handed to the device.
        private class ExternalSignatureFactory : ISignatureFactory, IStreamCalculator
        {
            private readonly IExternalSignature signature;
            private readonly string digestOID;
            private readonly object algorithmDetails;
            private MemoryStream stream;

            public ExternalSignatureFactory(IExternalSignature signature, string algorithm, string digestOID)
            {
                this.signature = signature;
                this.digestOID = digestOID;
                algorithmDetails = new DefaultSignatureAlgorithmIdentifierFinder().Find(algorithm);
            }

            public object AlgorithmDetails { get { return algorithmDetails; } }

            public IStreamCalculator CreateCalculator()
            {
                stream = new MemoryStream();
                return this;
            }

            public Stream Stream { get { return stream; } }

            public object GetResult()
            {
                return new SimpleBlockResult(signature.ApplySignature(stream.ToArray(), new Oid(digestOID)));
            }
        }
    }
}
