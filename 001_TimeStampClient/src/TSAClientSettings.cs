/*
 * Holds the timestamp client options as public fields with defaults, which
 * Settings.LoadConfiguration keeps for any value it cannot read.
 */
namespace TimeStampClient
{
    public class TSAClientSettings
    {
        public string TsaUrl = "https://tsa.example/tsa/get.aspx";

        public bool RequiresAuthentication = false;
        public string Username = string.Empty;
        public string Password = string.Empty;

        public bool RequiresPolicyOid = false;
        public string PolicyOid = "1.3.6.1.4.1.13762.3";

        public bool IncludeNonce = false;

        public int HashAlgorithm;
    }
}
