// Stand-in for a member of the product's own BouncyCastle build that Portable.BouncyCastle lacks
// (TimeStampRequest.IncludeQcStatements). It wraps the package's TimeStampRequest, to and from which
// it converts implicitly, and hands every other call on to it.
extern alias BC;

using Org.BouncyCastle.Math;

namespace Org.BouncyCastle.Tsp
{
    internal class TimeStampRequest
    {
        // While set, granted responses carry the qcStatements extension (see TimeStampResponseGenerator).
        public static bool IncludeQcStatements;

        private readonly BC::Org.BouncyCastle.Tsp.TimeStampRequest request;

        public TimeStampRequest(byte[] req) : this(new BC::Org.BouncyCastle.Tsp.TimeStampRequest(req)) { }

        private TimeStampRequest(BC::Org.BouncyCastle.Tsp.TimeStampRequest request)
        {
            this.request = request;
        }

        public string MessageImprintAlgOid { get { return request.MessageImprintAlgOid; } }

        public BigInteger Nonce { get { return request.Nonce; } }

        public string ReqPolicy { get { return request.ReqPolicy; } }

        public byte[] GetEncoded()
        {
            return request.GetEncoded();
        }

        public static implicit operator TimeStampRequest(BC::Org.BouncyCastle.Tsp.TimeStampRequest request)
        {
            return request == null ? null : new TimeStampRequest(request);
        }

        public static implicit operator BC::Org.BouncyCastle.Tsp.TimeStampRequest(TimeStampRequest request)
        {
            return request == null ? null : request.request;
        }
    }
}
