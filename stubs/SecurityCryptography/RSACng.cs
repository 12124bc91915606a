// Stand-in for the CNG helper library (namespace Security.Cryptography) that SignatureHelper imports:
// only the members it calls, handed on to .NET's own System.Security.Cryptography.RSACng.
using System;
using System.Security.Cryptography;

namespace Security.Cryptography
{
    public class RSACng : IDisposable
    {
        private readonly System.Security.Cryptography.RSACng rsa;

        public RSACng(CngKey key)
        {
            rsa = new System.Security.Cryptography.RSACng(key);
        }

        // The hash that SignData uses.
        public CngAlgorithm SignatureHashAlgorithm { get; set; } = CngAlgorithm.Sha256;

        public CngProvider Provider { get { return rsa.Key.Provider; } }

        public byte[] SignData(byte[] data)
        {
            return rsa.SignData(data, new HashAlgorithmName(SignatureHashAlgorithm.Algorithm), RSASignaturePadding.Pkcs1);
        }

        public void Dispose()
        {
            rsa.Dispose();
        }
    }
}
