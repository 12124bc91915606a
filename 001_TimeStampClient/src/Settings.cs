/*
 * Stores and restores time-stamping client settings as named values under a per-user registry key
 * nested below Software. SaveConfiguration writes each setting, encrypting the password for the
 * current user with DPAPI and Base64-encoding it. LoadConfiguration reads the values back and
 * parses the flags and hash algorithm from text. If any read fails, the partly filled settings are
 * saved and still returned, and save errors are swallowed.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TimeStampClient
{
    public class Settings
    {
        private static string _COMPANY_NAME_ = "Secure Soft";
        private static string _PRODUCT_NAME_ = "RalraLin";

        public static void SaveConfiguration(TSAClientSettings settings)
        {
            try
            {
                RegistryKey softwareKey = Registry.CurrentUser.OpenSubKey("Software", true);
                
                // CreateSubKey adds the subkey if absent; the following OpenSubKey reopens it
                // writable so the next level or the values can be written.
                softwareKey.CreateSubKey(_COMPANY_NAME_);
                softwareKey = softwareKey.OpenSubKey(_COMPANY_NAME_, true);

                softwareKey.CreateSubKey(_PRODUCT_NAME_);
                softwareKey = softwareKey.OpenSubKey(_PRODUCT_NAME_, true);

                softwareKey.SetValue("TsaUrl", settings.TsaUrl);
                // A bool is stored as the text "True" or "False", which is why loading uses
                // bool.Parse.
                softwareKey.SetValue("RequiresAuthentication", settings.RequiresAuthentication);
                softwareKey.SetValue("Username", settings.Username);
                // The password is kept encrypted for the current user (DPAPI), not as plain text.
                softwareKey.SetValue("Password", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(settings.Password), null, DataProtectionScope.CurrentUser)));
                softwareKey.SetValue("RequiresPolicyOid", settings.RequiresPolicyOid);
                softwareKey.SetValue("PolicyOid", settings.PolicyOid);
                softwareKey.SetValue("IncludeNonce", settings.IncludeNonce);
                softwareKey.SetValue("HashAlgorithm", settings.HashAlgorithm);

                softwareKey.Close();
            }
            catch
            {
            }
        }

        public static TSAClientSettings LoadConfiguration()
        {
            TSAClientSettings theSettings = new TSAClientSettings();

            try
            {
                // Opened read-only; if the key is missing this is null, so the first GetValue
                // throws and the catch runs.
                RegistryKey theKey = Registry.CurrentUser.OpenSubKey("Software\\" + _COMPANY_NAME_ + "\\" + _PRODUCT_NAME_);

                theSettings.TsaUrl = theKey.GetValue("TsaUrl").ToString();
                theSettings.RequiresAuthentication = bool.Parse(theKey.GetValue("RequiresAuthentication").ToString());
                theSettings.Username = theKey.GetValue("Username").ToString();
                // Unprotect succeeds only for the same Windows user that saved the value.
                theSettings.Password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(theKey.GetValue("Password").ToString()), null, DataProtectionScope.CurrentUser));
                theSettings.RequiresPolicyOid = bool.Parse(theKey.GetValue("RequiresPolicyOid").ToString());
                theSettings.PolicyOid = theKey.GetValue("PolicyOid").ToString();
                theSettings.IncludeNonce = bool.Parse(theKey.GetValue("IncludeNonce").ToString());
                theSettings.HashAlgorithm = int.Parse(theKey.GetValue("HashAlgorithm").ToString());

                theKey.Close();
            }
            catch
            {
                // Fields read before the failure keep their loaded values; the rest keep their
                // defaults.
                SaveConfiguration(theSettings);
            }

            return theSettings;
        }
    }
}
