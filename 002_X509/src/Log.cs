using System;
using System.IO;

/// <summary>
/// The site's audit log (Helper._FILE_LOG_): one line an event, four quoted, comma-separated fields:
/// date and time, IP, event, message. Also the names and OIDs of the hash algorithms.
/// </summary>
public static class Log
{
    public const string _IO_OPERATION = "I/O operation";
    public const string _TSA_CONFIGURATION_ERROR = "TSA configuration error";
    public const string _ISSUING_TSA_RESPONSE_ERROR = "Issuing TSA response error";
    public const string ISSUING_TSA_AUTHENTICODE_RESPONSE_ERROR = "Issuing TSA Authenticode response error";
    public const string _INVALID_TSA_TIME_ERROR = "Invalid TSA time";
    public const string _INVALID_TSA_TIME_ERROR_STATUS = "The time of the Time Stamp Server is not available.";
    public const string _TSA_CERTIFICATE_CHANGED = "TSA certificate changed";
    public const string _TSA_CERTIFICATE_CREATED = "TSA certificate created";
    public const string _CREATE_USER = "Create user";
    public const string _CHANGE_USER = "Change user";
    public const string _DELETE_USER = "Delete user";
    public const string _VERIFY_RESPONSE_ERROR = "Verify response error";
    public const string _ONLINE_TSA_REQUEST = "Online TSA request";

    private static readonly object _sync = new object();

    public static void WriteLog(string eventName, string message, string ip)
    {
        try
        {
            string line = "\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",\"" + Field(ip) + "\",\"" + Field(eventName) + "\",\"" + Field(message) + "\"" + Environment.NewLine;
            lock (_sync)
            {
                File.AppendAllText(Helper.MapPath(Helper._FILE_LOG_), line);
            }
        }
        catch
        {
        }
    }

    // A quote or a line break inside a field would split the line's four fields.
    private static string Field(string value)
    {
        return (value ?? string.Empty).Replace("\"", "'").Replace("\r", " ").Replace("\n", " ");
    }

    public static string FromNameToOID(string name)
    {
        switch (name.ToLowerInvariant())
        {
            case "md5": return "1.2.840.113549.2.5";
            case "sha1": return "1.3.14.3.2.26";
            case "sha256": return "2.16.840.1.101.3.4.2.1";
            case "sha384": return "2.16.840.1.101.3.4.2.2";
            case "sha512": return "2.16.840.1.101.3.4.2.3";
            default: return null;
        }
    }

    public static string FromOIDToName(string oid)
    {
        foreach (string name in new string[] { "md5", "sha1", "sha256", "sha384", "sha512" })
        {
            if (FromNameToOID(name) == oid)
                return name;
        }
        return oid;
    }
}
