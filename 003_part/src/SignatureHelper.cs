/*
 * Reports which provider holds a certificate's private key and produces raw signature bytes with
 * that key. It takes a CNG path or a legacy CryptoAPI path depending on HasCngKey. On the legacy
 * path, if direct RSA signing throws, it falls back to a detached CMS signature and extracts the
 * bare signature value with BouncyCastle. A separate check signs a fixed message through an
 * external PKCS#11 signer and verifies it against the certificate's public key.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Security.Cryptography;
using Security.Cryptography.X509Certificates;
using RSACng = Security.Cryptography.RSACng;
using System.Security.Cryptography.Pkcs;
using Org.BouncyCastle.Cms;
using System.Security.Cryptography.Xml;

public class SignatureHelper
{
    //Get info about the csp provider of the certificate
    public static String GetCSPName(X509Certificate2 cert)
    {
        // The two branches report failure differently: the CNG branch returns an explanatory
        // string, while the CSP branch returns null.
        if (cert.HasCngKey())
        {
            try
            {
                using (CngKey key = cert.GetCngPrivateKey())
                {
                    using(RSACng rsacng = new RSACng(key))
                    {
                        return rsacng.Provider.ToString() + " (CNG private key)";
                    }
                }
            }
            catch
            {
                return "CNG private key info cannot be obtained.";
            }
        }
        else
        {
            RSACryptoServiceProvider prov = null;
            try
            {
                if (cert.HasPrivateKey)
                {                   
                    // A key that is not an RSACryptoServiceProvider makes prov null, so the next
                    // line throws and the catch returns null. The result contains HTML markup.
                    prov = cert.PrivateKey as RSACryptoServiceProvider;                   
                    return prov.CspKeyContainerInfo.ProviderName + "<br><b>Is a hardware device:</b> " 
                       + prov.CspKeyContainerInfo.HardwareDevice + "; <b>The key can be exported:</b> " + prov.CspKeyContainerInfo.Exportable;                  
                }
                else return null;
            }
            catch
            {
                return null;
            }
        }
       
    }

    // SIGN
    public static Byte[] GetSignature(Byte[] message, X509Certificate2 certificate, String algorithmOID)
    {
        Oid algorithm = new Oid(algorithmOID);
        CngKey key;
        RSACng rsacng;

        if (certificate.HasCngKey())
        {
            try
            {
                using (key = certificate.GetCngPrivateKey())
                using(rsacng = new RSACng(key) )
                {                   
                    // Sha1 is both the default and a marker. After the mapping, any OID other than
                    // the Sha1 one that still leaves Sha1 selected is unknown. For example,
                    // "1.2.3" keeps Sha1 and throws NotSupportedException.
                    rsacng.SignatureHashAlgorithm = CngAlgorithm.Sha1;
                    if (algorithmOID == "1.2.840.113549.2.5") rsacng.SignatureHashAlgorithm = CngAlgorithm.MD5;
                    if (algorithmOID == "1.3.14.3.2.26") rsacng.SignatureHashAlgorithm = CngAlgorithm.Sha1;
                    if (algorithmOID == "2.16.840.1.101.3.4.2.1") rsacng.SignatureHashAlgorithm = CngAlgorithm.Sha256;
                    if (algorithmOID == "2.16.840.1.101.3.4.2.2") rsacng.SignatureHashAlgorithm = CngAlgorithm.Sha384;
                    if (algorithmOID == "2.16.840.1.101.3.4.2.3") rsacng.SignatureHashAlgorithm = CngAlgorithm.Sha512;
                    if (algorithmOID != "1.3.14.3.2.26" && rsacng.SignatureHashAlgorithm == CngAlgorithm.Sha1) throw new NotSupportedException("Unsupported digest algorithm OID: " + algorithmOID);
                   
                    return rsacng.SignData(message);
                }
            }
            catch (Exception e)
            {
                // Every CNG failure, including an unsupported OID, ends here as a
                // CryptographicException with only the inner message. There is no fallback for CNG
                // keys.
                throw new CryptographicException("Digital signature cannot be created using a CNG certificate: " + e.Message);
            }
        }
        else
        {
            RSACryptoServiceProvider rsaCrypto = null;
            try
            {          
                rsaCrypto = certificate.PrivateKey as RSACryptoServiceProvider;

                // A missing or non-RSA key makes rsaCrypto null, so this throws and control moves
                // to the CMS fallback instead of failing outright.
                return rsaCrypto.SignData(message, algorithm.Value);
            }
            catch (Exception e)
            {
                try
                {
                    ContentInfo contentInfo = new ContentInfo(message);
                    // The true flag makes the CMS detached, so the message is not embedded in it.
                    SignedCms signedCms = new SignedCms(contentInfo, true); 
                    CmsSigner cmsSigner = new CmsSigner(certificate);
                    // No certificates are included because only the signature value is taken from
                    // the result.
                    cmsSigner.IncludeOption = X509IncludeOption.None;
                    cmsSigner.DigestAlgorithm = new Oid(algorithm);
                    // Passing false for silent allows the platform to show a prompt, such as a PIN
                    // dialog, if the key needs one.
                    signedCms.ComputeSignature(cmsSigner, false);

                    Byte[] encodedSignedCms = signedCms.Encode();

                    Org.BouncyCastle.Cms.CmsSignedData bcSignedData = new Org.BouncyCastle.Cms.CmsSignedData(encodedSignedCms);

                    Org.BouncyCastle.Cms.SignerInformationStore bcSigners = bcSignedData.GetSignerInfos();

                    Org.BouncyCastle.Cms.SignerInformation bcSigner=null;

                    // Only the first signer is used, since exactly one was added above. If none
                    // were found, bcSigner stays null and the return throws into the catch.
                    foreach (Org.BouncyCastle.Cms.SignerInformation signer in bcSigners.GetSigners())
                    {
                        bcSigner = signer;
                        break;
                    }

                    return bcSigner.GetSignature();
                }
                catch (Exception e1)
                {
                    // Both the direct-signing error and the CMS error are reported together.
                    throw new CryptographicException("Digital signature cannot be created: " + e.Message + "; " + e1.Message);
                }
            } 
        }
    }

    // Signs a test message on the PKCS#11 device with the certificate's key and checks the signature
    // with the certificate's public key; throws with the reason when the device, slot, PIN or key fails.
    public static void TestPkcs11Connection(string driverPath, int slot, string pin, X509Certificate2 certificate)
    {
        Byte[] message = System.Text.Encoding.UTF8.GetBytes("PKCS#11 connection test");
        ExternalSignature externalSignature = new ExternalSignature(driverPath, pin, slot);
        externalSignature.PKCS11SignatureCertificate = certificate;
        Byte[] signature = externalSignature.ApplySignature(message, new Oid("2.16.840.1.101.3.4.2.1"));

        Org.BouncyCastle.Crypto.AsymmetricKeyParameter publicKey = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(certificate.RawData).GetPublicKey();
        // The verifier's hash has to agree with the digest OID given to ApplySignature, or even a
        // matching key fails verification.
        Org.BouncyCastle.Crypto.ISigner verifier = Org.BouncyCastle.Security.SignerUtilities.GetSigner(
            publicKey is Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters ? "SHA256WITHECDSA" : "SHA256WITHRSA");
        // false selects verification mode, and the same message bytes that were signed are fed in
        // next.
        verifier.Init(false, publicKey);
        verifier.BlockUpdate(message, 0, message.Length);
        if (!verifier.VerifySignature(signature))
            throw new CryptographicException("The signature made on the PKCS#11 device does not match the certificate's public key.");
    }
}
