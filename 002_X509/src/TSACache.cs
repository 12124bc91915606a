/*
 * Two static caches keep the TSA configuration and its signing certificate in memory between
 * calls, and reload them when files they depend on change. TSASettingsCache.Get hands back one
 * settings object and rereads the config file only when that file's last write time differs from
 * the recorded one. TSACertificateCache.Get takes those settings and builds a string key from the
 * certificate source, file paths, write times and the chain flag. When the key differs, it reloads
 * the certificate and its BouncyCastle certificate list. Each cache guards its static fields with
 * its own lock object, so callers see a load's results together.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Web.Hosting;
using X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;

// Caches TSASettings keyed by the config file write time.
public static class TSASettingsCache
{
    private static object _sync = new object();
    private static TSASettings _settings;
    private static DateTime _fileWriteTimeUtc = DateTime.MinValue;

    public static TSASettings Get()
    {
        string configFile = HostingEnvironment.MapPath("~/" + Helper._CONFIG_FILE_);

        lock (_sync)
        {
            // The cached object is reused only on an exact write-time match. If reading the time
            // throws, MinValue is compared, so a result cached under MinValue stays in use while
            // the failure lasts.
            DateTime now = GetWriteTime(configFile);
            if (_settings != null && now == _fileWriteTimeUtc)
                return _settings;

            // Miss (first use or config file changed): (re)read from disk.
            TSASettings settings = new TSASettings();
            settings.ReadConfiguration();
            _settings = settings;
            // The time is read again after ReadConfiguration rather than reusing the earlier
            // value, so the next call compares against the time taken once loading finished.
            _fileWriteTimeUtc = GetWriteTime(configFile);
            return settings;
        }
    }

    /// <summary>
    /// Any exception becomes DateTime.MinValue, so a failed read is treated as an ordinary time
    /// value in the equality checks above.
    /// </summary>
    private static DateTime GetWriteTime(string path)
    {
        try { return File.GetLastWriteTimeUtc(path); }
        catch { return DateTime.MinValue; }
    }
}

// Caches the loaded signing certificate plus its pre-computed chain keyed by file
// paths, write times and settings that affect the loaded result.
public static class TSACertificateCache
{
    private static object _sync = new object();
    private static string _cacheKey;
    private static X509Certificate2 _cert;
    private static IList _bcCertList;
    private static ExternalSignature _pkcs11Signature;

    // Populates the cache when missing/changed and publishes the PKCS11 signature.
    public static void Get(TSASettings settings, out X509Certificate2 cert, out IList bcCertList)
    {
        // The key is built outside the lock. A null key means BuildKey failed, and it forces a
        // reload on every call below.
        string key = BuildKey(settings);
        lock (_sync)
        {
            if (key == null || key != _cacheKey || _cert == null)
                Load(settings, key);

            // The PKCS11 signature is assigned to a static on the generator on every call, not
            // only after a load, so each caller gets the cached token signer, or none.
            CmsSignedDataGenerator.externalSignatureObject = _pkcs11Signature;

            cert = _cert;
            bcCertList = _bcCertList;
        }
    }

    /// <summary>
    /// Each source gives a pipe-joined key, for example "pfx|&lt;mapped path&gt;|&lt;pfx
    /// ticks&gt;|&lt;config ticks&gt;|1" for a PFX with IncludeWholeChain set. A failed time read
    /// adds 0 instead of aborting, so any change to a file, a path, the config time or the flag
    /// changes the key.
    /// </summary>
    private static string BuildKey(TSASettings settings)
    {
        try
        {
            long configTicks = 0;
            try { configTicks = File.GetLastWriteTimeUtc(HostingEnvironment.MapPath("~/" + Helper._CONFIG_FILE_)).Ticks; } catch { }

            string chainFlag = settings.IncludeWholeChain ? "1" : "0";

            if (settings.CertificateLocation == DigitalCertificateLocation.pfxFile)
            {
                string pfxPath = HostingEnvironment.MapPath("~/" + Helper._PFX_PATH_ + settings.PFXFileName);
                long pfxTicks = 0;
                try { pfxTicks = File.GetLastWriteTimeUtc(pfxPath).Ticks; } catch { }
                return "pfx|" + pfxPath + "|" + pfxTicks + "|" + configTicks + "|" + chainFlag;
            }
            else if (settings.CertificateLocation == DigitalCertificateLocation.pkcs11)
            {
                string p11Path = HostingEnvironment.MapPath("~/" + Helper._PFX_PATH_ + settings.PKCS11CertificateFile);
                long p11Ticks = 0;
                try { p11Ticks = File.GetLastWriteTimeUtc(p11Path).Ticks; } catch { }
                return "pkcs11|" + p11Path + "|" + p11Ticks + "|" + configTicks + "|" + chainFlag;
            }
            else // microsoftStore
            {
                // The store key has no file time. Only a changed thumbprint, store setting, config
                // write time or chain flag causes a reload.
                return "store|" + (settings.CertificateThumbprint ?? "") + "|" + settings.CertificateStore + "|" + configTicks + "|" + chainFlag;
            }
        }
        catch
        {
            return null;
        }
    }

    // Tries the key storage flags in order until one succeeds.
    private static X509Certificate2 LoadCertificate(byte[] certificate, string password)
    {
        // EphemeralKeySet is tried first, then MachineKeySet, then UserKeySet. The last attempt
        // uses the default flags and is not caught, so its exception reaches Load's catch.
        try { return new X509Certificate2(certificate, password, X509KeyStorageFlags.EphemeralKeySet); } catch { }
        try { return new X509Certificate2(certificate, password, X509KeyStorageFlags.MachineKeySet); } catch { }
        try { return new X509Certificate2(certificate, password, X509KeyStorageFlags.UserKeySet); } catch { }
        return new X509Certificate2(certificate, password);
    }

    private static void Load(TSASettings settings, string key)
    {
        X509Certificate2 x509cert = null;
        // The signer is cleared before loading, so a failed or non-PKCS11 load leaves no token
        // signer from an earlier configuration.
        _pkcs11Signature = null;

        try
        {
            if (settings.CertificateLocation == DigitalCertificateLocation.microsoftStore)
            {
                x509cert = LoadFromStore(settings);
            }
            else if (settings.CertificateLocation == DigitalCertificateLocation.pfxFile)
            {
                x509cert = LoadCertificate(File.ReadAllBytes(HostingEnvironment.MapPath("~/" + Helper._PFX_PATH_ + settings.PFXFileName)), settings.PFXPassword);
            }
            else if (settings.CertificateLocation == DigitalCertificateLocation.pkcs11)
            {
                x509cert = new X509Certificate2(File.ReadAllBytes(HostingEnvironment.MapPath("~/" + Helper._PFX_PATH_ + settings.PKCS11CertificateFile)));
                _pkcs11Signature = new ExternalSignature(settings.PKCS11DriverPath, settings.PKCS11Pin, settings.PKCS11SlotNumber);
                _pkcs11Signature.PKCS11SignatureCertificate = x509cert;
            }
        }
        catch (Exception ex)
        {
            // A failure is logged and not rethrown. Loading continues with whatever x509cert
            // holds, which is null if the failure happened before it was assigned.
            Log.WriteLog(Log._TSA_CONFIGURATION_ERROR, "Certificate cache load error: " + ex.Message, "localhost");
        }

        // The key is stored even when the certificate is null. Because Get also reloads when _cert
        // is null, a failed load is retried on the next call.
        _cert = x509cert;
        _bcCertList = BuildBcCertList(settings, x509cert);
        _cacheKey = key;
    }

    private static X509Certificate2 LoadFromStore(TSASettings settings)
    {
        // "1" selects LocalMachine, and any other value, including null, selects CurrentUser.
        StoreLocation storeLocation = settings.CertificateStore == "1" ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
        X509Store store = new X509Store(StoreName.My, storeLocation);
        try
        {
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, settings.CertificateThumbprint, false);
            // The first thumbprint match wins. No match gives null, which leads to an empty
            // certificate list.
            return certCollection.Count > 0 ? certCollection[0] : null;
        }
        finally
        {
            // The store is closed even if Open or Find throws.
            store.Close();
        }
    }

    // Parses the chain from RawData independently of the X509Certificate2 lifetime.
    private static IList BuildBcCertList(TSASettings settings, X509Certificate2 tsaCert)
    {
        IList list = new ArrayList();
        // With no certificate, callers get an empty list rather than null.
        if (tsaCert == null) return list;

        Org.BouncyCastle.X509.X509CertificateParser certParser = new Org.BouncyCastle.X509.X509CertificateParser();

        if (settings.IncludeWholeChain)
        {
            X509Certificate2Collection certChain = null;
            // For a PFX, the chain is every certificate stored in the file, in import order. Other
            // sources assemble a chain from the system's certificate stores.
            if (settings.CertificateLocation == DigitalCertificateLocation.pfxFile)
                certChain = ImportChainFromPfx(HostingEnvironment.MapPath("~/" + Helper._PFX_PATH_ + settings.PFXFileName), settings.PFXPassword);
            else
                certChain = BuildChainFromCert(tsaCert);

            if (certChain != null && certChain.Count > 0)
            {
                foreach (X509Certificate2 chainCert in certChain)
                    list.Add(certParser.ReadCertificate(chainCert.RawData));
            }
            else
            {
                // If no chain could be gathered, the list falls back to the signing certificate
                // alone.
                list.Add(certParser.ReadCertificate(tsaCert.RawData));
            }
        }
        else
        {
            list.Add(certParser.ReadCertificate(tsaCert.RawData));
        }

        return list;
    }

    private static X509Certificate2Collection ImportChainFromPfx(string pfxPath, string password)
    {
        try
        {
            X509Certificate2Collection collection = new X509Certificate2Collection();
            // Any import failure returns null, which makes BuildBcCertList fall back to the single
            // certificate.
            collection.Import(pfxPath, password, X509KeyStorageFlags.MachineKeySet);
            return collection;
        }
        catch
        {
            return null;
        }
    }

    private static X509Certificate2Collection BuildChainFromCert(X509Certificate2 cert)
    {
        try
        {
            X509Chain chain = new X509Chain();
            // Revocation is not checked while building. The boolean result of Build is not
            // examined, so whatever elements it assembled are returned in leaf-first order.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.Build(cert);
            X509Certificate2Collection result = new X509Certificate2Collection();
            foreach (X509ChainElement element in chain.ChainElements)
                result.Add(element.Certificate);
            return result;
        }
        catch
        {
            return null;
        }
    }
}
