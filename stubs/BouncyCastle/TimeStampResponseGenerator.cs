// Stand-in for the product's own BouncyCastle build: a TimeStampResponseGenerator over the
// TimeStampTokenGenerator stand-in, with AddStatusStringOperationOkay and the qcStatements extension
// that TimeStampRequest.IncludeQcStatements asks for. The token and the failure responses come from
// the package's generators.
extern alias BC;

using System;
using System.Collections;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Asn1.X509.Qualified;
using Org.BouncyCastle.Math;

namespace Org.BouncyCastle.Tsp
{
    internal class TimeStampResponseGenerator
    {
        // esi4-qtstStatement-1: the time-stamp is a qualified electronic time-stamp.
        private static readonly DerObjectIdentifier QualifiedTimeStamp = new DerObjectIdentifier("0.4.0.19422.1.1");

        private readonly TimeStampTokenGenerator tokenGenerator;
        private readonly IList acceptedAlgorithms;

        // A granted response carries the status text "Operation Okay" while this is set.
        public bool AddStatusStringOperationOkay = true;

        public TimeStampResponseGenerator(TimeStampTokenGenerator tokenGenerator, IList acceptedAlgorithms)
        {
            this.tokenGenerator = tokenGenerator;
            this.acceptedAlgorithms = acceptedAlgorithms;
        }

        public TimeStampResponse Generate(TimeStampRequest request, BigInteger serialNumber, DateTime genTime)
        {
            X509Extensions extensions = null;
            if (TimeStampRequest.IncludeQcStatements)
            {
                Hashtable qcStatements = new Hashtable();
                qcStatements.Add(X509Extensions.QCStatements, new X509Extension(false, new DerOctetString(new DerSequence(new QCStatement(QualifiedTimeStamp)))));
                extensions = new X509Extensions((IDictionary)qcStatements);
            }

            try
            {
                ((BC::Org.BouncyCastle.Tsp.TimeStampRequest)request).Validate(acceptedAlgorithms, null, null);
                TimeStampToken token = tokenGenerator.Build().Generate(request, serialNumber, genTime, extensions);
                PkiStatusInfo status = AddStatusStringOperationOkay
                    ? new PkiStatusInfo((int)PkiStatus.Granted, new PkiFreeText(new DerUtf8String("Operation Okay")))
                    : new PkiStatusInfo((int)PkiStatus.Granted);
                return new TimeStampResponse(new TimeStampResp(status, token.ToCmsSignedData().ContentInfo));
            }
            catch (TspValidationException e)
            {
                return GenerateFailResponse(PkiStatus.Rejection, e.FailureCode, e.Message);
            }
        }

        public TimeStampResponse GenerateFailResponse(PkiStatus status, int failInfoField, string statusString)
        {
            return new BC::Org.BouncyCastle.Tsp.TimeStampResponseGenerator(null, acceptedAlgorithms).GenerateFailResponse(status, failInfoField, statusString);
        }
    }
}
