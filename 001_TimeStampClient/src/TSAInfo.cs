using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TimeStampClient
{
    public class TSAInfo
    {
        public int Status;
        public string StatusMessage;
        public byte[] TSAResponse;
        public DateTime TSADate;
        public double DownloadTime;

        public string SerialNumber;
        public string TSAPolicy;
        public string Nonce;
        public string IsOrdered;

        public string HashAlgorithm;
        public Oid HashAlgorithmTSARequest;
        public byte[] OriginalFileHash;

        public X509Certificate2 TSACertificate;
        public string TSAName;

        public bool Integrity;
        public string IntegrityMessage;

        public string Accuracy;
    }
}
