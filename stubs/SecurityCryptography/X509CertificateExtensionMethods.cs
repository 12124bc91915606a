// Stand-in for the CNG helper library (namespace Security.Cryptography.X509Certificates) that
// SignatureHelper imports: a certificate has a CNG key when its RSA private key is .NET's RSACng.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.Cryptography.X509Certificates
{
    public static class X509CertificateExtensionMethods
    {
        public static bool HasCngKey(this X509Certificate2 certificate)
        {
            try
            {
                return certificate.HasPrivateKey && certificate.GetRSAPrivateKey() is System.Security.Cryptography.RSACng;
            }
            catch
            {
                return false;
            }
        }

        public static CngKey GetCngPrivateKey(this X509Certificate2 certificate)
        {
            return ((System.Security.Cryptography.RSACng)certificate.GetRSAPrivateKey()).Key;
        }
    }
}
