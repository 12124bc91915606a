using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;

public interface IExternalSignature
{
    /// <summary>
    /// Sign the specified message with the specified hash algorithm
    /// </summary>
    /// <param name="message">Message to sign</param>
    /// <param name="hashAlgorithm">Algorithm to use for signing the message which is hash</param>
    /// <returns>Signature</returns>
    byte[] ApplySignature(byte[] message, Oid hashAlgorithm);
}

public class ExternalSignature : IExternalSignature
{
    private string _pkcs11LibraryPath;
    private string _smartCardPin;
    private int _slotNumber;

    public ExternalSignature(string pathToPKCS11Module, string smartCardPin, int slotNumber)
    {
        _pkcs11LibraryPath = pathToPKCS11Module;
        _smartCardPin = smartCardPin;
        _slotNumber = slotNumber;
    }
    public X509Certificate2 PKCS11SignatureCertificate { get; set; }
    public byte[] ApplySignature(byte[] dataToSign, Oid oid)
    {
        try
        {
            // The PKCS#11 session is cached for the lifetime of the process: the first
            // signature establishes it and logs on with the PIN; every next signature
            // reuses the same session without logging on again.
            Pkcs11SignerSession session = Pkcs11SignerCache.Get(_pkcs11LibraryPath, _slotNumber, _smartCardPin, PKCS11SignatureCertificate);
            return session.Sign(dataToSign, oid.Value);
        }
        catch (Exception ex)
        {
            // Only the message is carried over; the original exception type and stack are not
            // attached.
            throw new Exception("PKCS#11 signature cannot be performed: " + ex.Message);
        }
    }
}

/// <summary>
/// Keeps one PKCS#11 session alive for the lifetime of the process, so the private key is
/// located and the user is logged on only once.
/// </summary>
internal static class Pkcs11SignerCache
{
    private static readonly object _sync = new object();
    private static string _key;
    private static Pkcs11SignerSession _current;
    private static bool _exitHookRegistered;

    /// <summary>
    /// Returns the live session for the given device/certificate/PIN, reused for every
    /// document of the same process; a new session is created only when something
    /// changes.
    /// </summary>
    public static Pkcs11SignerSession Get(string libraryPath, int slotNumber, string pin, X509Certificate2 certificate)
    {
        if (certificate == null)
        {
            throw new ArgumentNullException(nameof(certificate), "PKCS#11 signing certificate was not provided.");
        }

        // The PIN enters the key only as a truncated SHA-256 prefix, so a changed PIN still forces
        // a new session without the PIN text itself being kept in the key. A null PIN and an empty
        // PIN give the same key.
        string key = (libraryPath ?? string.Empty) + "|" + slotNumber + "|" + (certificate.Thumbprint ?? string.Empty) + "|" + HashPin(pin);
        lock (_sync)
        {
            // Any change of library, slot, certificate or PIN replaces the session; the old one is
            // disposed first so two logged-on sessions never coexist.
            if (_current == null || key != _key)
            {
                DisposeCurrentNoLock();
                _current = new Pkcs11SignerSession(libraryPath, slotNumber, pin, certificate);
                _key = key;
                RegisterExitHookNoLock();
            }
            return _current;
        }
    }

    private static string HashPin(string pin)
    {
        using (SHA256 sha = SHA256.Create())
        {
            // Only the first 8 hash bytes are rendered, as hyphen-separated hex, e.g.
            // "AB-12-...-9F" (23 characters).
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(pin ?? "")), 0, 8);
        }
    }

    private static void RegisterExitHookNoLock()
    {
        if (_exitHookRegistered)
        {
            return;
        }
        // Set before subscribing so a failed subscription is never retried; handlers are added at
        // most once per process.
        _exitHookRegistered = true;
        try
        {
            // Release the smart-card session when the host process goes down.
            AppDomain.CurrentDomain.DomainUnload += (s, e) => DisposeCurrent();
            // Both events call DisposeCurrent, which takes the lock and is a no-op once the
            // session is gone, so firing twice is harmless.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => DisposeCurrent();
        }
        catch
        {
            // Hooks are best effort; a leaked session simply dies with the process.
        }
    }

    /// <summary>
    /// Releases the smart-card session, if any (e.g. on host shutdown).
    /// </summary>
    public static void DisposeCurrent()
    {
        lock (_sync)
        {
            DisposeCurrentNoLock();
        }
    }

    private static void DisposeCurrentNoLock()
    {
        if (_current != null)
        {
            // Disposal errors are swallowed so the cache is always cleared and a new session can
            // still be created.
            try { _current.Dispose(); } catch { /* Ignore */ }
            _current = null;
            _key = null;
        }
    }
}

/// <summary>
/// One logged-on PKCS#11 session bound to a single certificate/private key, reused for
/// all signatures of the process. The digest is computed locally and the mechanism
/// depends on the key type: RSA keys sign the DigestInfo with CKM_RSA_PKCS, EC keys sign
/// the raw digest with CKM_ECDSA, whose raw (r,s) concatenation is re-wrapped as a DER
/// SEQUENCE of INTEGER for PKCS#7.
/// </summary>
internal sealed class Pkcs11SignerSession : IDisposable
{
    private readonly string _libraryPath;
    private readonly int _slotNumber;
    private readonly string _pin;
    private readonly bool _isEc;
    private readonly byte[] _modulus;
    private readonly byte[] _exponent;
    private readonly string _certThumbprint;
    private readonly object _sync = new object();

    private Pkcs11InteropFactories _factories;
    private IPkcs11Library _library;
    private ISession _session;
    private IObjectHandle _privateKey;
    private IMechanism _mechanism;
    private bool _ready;

    public Pkcs11SignerSession(string libraryPath, int slotNumber, string pin, X509Certificate2 certificate)
    {
        _libraryPath = libraryPath;
        _slotNumber = slotNumber;
        _pin = pin;

        X509CertificateParser parser = new X509CertificateParser();
        AsymmetricKeyParameter publicKey = parser.ReadCertificate(certificate.RawData).GetPublicKey();
        if (publicKey is RsaKeyParameters rsa)
        {
            _isEc = false;
            // Unsigned big-endian bytes, matching how PKCS#11 stores CKA_MODULUS and
            // CKA_PUBLIC_EXPONENT for the template match.
            _modulus = rsa.Modulus.ToByteArrayUnsigned();
            _exponent = rsa.Exponent.ToByteArrayUnsigned();
        }
        else if (publicKey is ECPublicKeyParameters)
        {
            _isEc = true;
            // EC keys are located through the certificate stored on the token, so only its
            // thumbprint is kept; RSA keys are matched by modulus and exponent instead.
            _certThumbprint = certificate.Thumbprint;
        }
        else
        {
            throw new NotSupportedException("Only RSA and ECDSA (EC) keys are supported.");
        }
    }

    /// <summary>
    /// Signs the digest of the given message with the smart card private key
    /// and returns the signature in the format expected by PKCS#7 (PKCS#1 v1.5 for
    /// RSA, DER-encoded SEQUENCE of INTEGER for ECDSA).
    /// </summary>
    public byte[] Sign(byte[] dataToSign, string hashOid)
    {
        byte[] digest = ComputeDigest(dataToSign, hashOid);
        byte[] signature;
        // The raw digest (ECDSA) ships as-is; RSA still needs the DigestInfo wrap.
        byte[] toSign = _isEc ? digest : CreateDigestInfo(digest, hashOid);

        lock (_sync)
        {
            try
            {
                EnsureReady();
                // Serialized per session object so the cached handles and the retry path below
                // never interleave between threads.
                signature = _session.Sign(_mechanism, _privateKey, toSign);
            }
            catch (Pkcs11Exception) when (_ready)
            {
                // The device was pulled out or the session died; rebuild once and retry.
                Teardown();
                try { EnsureReady(); } catch { Teardown(); throw; }
                signature = _session.Sign(_mechanism, _privateKey, toSign);
            }
            catch
            {
                // A failed setup (a wrong PIN, no token, no key) is not retried, so a wrong PIN is
                // tried once; what the setup opened is released.
                Teardown();
                throw;
            }
        }

        // The token returns r and s as equal-length halves; PKCS#7 needs them DER-encoded.
        return _isEc ? EcdsaRawToDer(signature) : signature;
    }

    /// <summary>
    /// Loads the PKCS#11 module, opens a session, logs in and locates the matching
    /// private key. Runs only on first use (and after an error), not on every call.
    /// </summary>
    private void EnsureReady()
    {
        if (_ready)
        {
            return;
        }

        _factories = new Pkcs11InteropFactories();
        // The module is loaded per rebuild and released in Teardown, so a replaced token is seen
        // by a fresh module load.
        _library = _factories.Pkcs11LibraryFactory.LoadPkcs11Library(_factories, _libraryPath, AppType.MultiThreaded);

        List<ISlot> slots = _library.GetSlotList(SlotsType.WithTokenPresent);
        if (slots.Count == 0)
        {
            throw new CryptographicException("PKCS#11 smart card is not present.");
        }
        // Slot numbers are indexes into the list of slots with a token present, not device slot
        // IDs; with 2 such slots only 0 and 1 are valid.
        if (_slotNumber > (slots.Count - 1))
        {
            throw new CryptographicException("Total number of slots on the device are: " + slots.Count + ". The first slot is: 0");
        }
        ISlot slot = slots[_slotNumber];
        // Read-only is enough because signing creates no objects on the token.
        _session = slot.OpenSession(SessionType.ReadOnly);
        // Login happens here once per session build; later signatures reuse the logged-on session.
        _session.Login(CKU.CKU_USER, _pin);

        if (_isEc)
        {
            _privateKey = FindEcPrivateKey();
            _mechanism = _factories.MechanismFactory.Create(CKM.CKM_ECDSA);
        }
        else
        {
            _privateKey = FindRsaPrivateKey();
            _mechanism = _factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
        }
        // Set last, so a failure anywhere above leaves the session not ready; Sign releases what
        // was opened, and the next call retries the whole setup.
        _ready = true;
    }

    /// <summary>
    /// Finds the RSA private key by matching its modulus and public exponent with the
    /// ones taken from the selected certificate.
    /// </summary>
    private IObjectHandle FindRsaPrivateKey()
    {
        List<IObjectAttribute> objectAttributes = new List<IObjectAttribute>
        {
            _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
            _factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA),
            _factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS, _modulus),
            _factories.ObjectAttributeFactory.Create(CKA.CKA_PUBLIC_EXPONENT, _exponent)
        };
        var objHandles = _session.FindAllObjects(objectAttributes);
        if (objHandles.Count == 0)
        {
            throw new CryptographicException("Private key of the selected certificate was not found on the device.");
        }
        // If several private keys share the modulus and exponent, the first found is used.
        return objHandles[0];
    }

    /// <summary>
    /// Locates the EC private key owned by the selected certificate: the smart card is
    /// searched for X.509 certificates, the one whose thumbprint matches the selected
    /// certificate gives its ID, and the private key with the same ID is selected.
    /// </summary>
    private IObjectHandle FindEcPrivateKey()
    {
        // Collect the X.509 certificates on the device (to find the ID of the selected certificate)
        List<IObjectAttribute> publicObjectAttributes = new List<IObjectAttribute>
        {
            _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
            _factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
        };
        var objHandles = _session.FindAllObjects(publicObjectAttributes);

        byte[] ecPrivateKeyId = null;
        foreach (IObjectHandle certificateHandle in objHandles)
        {
            List<CKA> attributes = new List<CKA>
            {
                CKA.CKA_VALUE,
                CKA.CKA_ID
            };

            List<IObjectAttribute> certificateAttributes = _session.GetAttributeValue(certificateHandle, attributes);
            // Attribute values come back in the requested order: index 0 is CKA_VALUE, index 1 is
            // CKA_ID.
            X509Certificate2 certificate = new X509Certificate2(certificateAttributes[0].GetValueAsByteArray());
            // The first certificate with a matching thumbprint wins; its CKA_ID is then the link
            // to the private key.
            if (certificate.Thumbprint == _certThumbprint)
            {
                ecPrivateKeyId = certificateAttributes[1].GetValueAsByteArray();
                break;
            }
        }

        if (ecPrivateKeyId == null)
        {
            throw new CryptographicException("Signing certificate was not found on the PKCS#11 device.");
        }

        // Get EC private key with ID from certificate
        List<IObjectAttribute> privateObjectAttributes = new List<IObjectAttribute>
        {
            _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
            _factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ecPrivateKeyId)
        };
        var privateKeys = _session.FindAllObjects(privateObjectAttributes);
        if (privateKeys.Count == 0)
        {
            throw new CryptographicException("EC private key of the selected certificate was not found on the device.");
        }
        // Only class and ID are matched; the first private key with that ID is taken.
        return privateKeys[0];
    }

    /// <summary>
    /// Drops the current session so the next signature rebuilds it from scratch.
    /// </summary>
    private void Teardown()
    {
        // Cleared before disposal so that, even if disposal throws, the next call rebuilds rather
        // than using stale handles.
        _ready = false;
        _privateKey = null;
        _mechanism = null;
        if (_session != null)
        {
            try { _session.Dispose(); } catch { /* Ignore */ }
            _session = null;
        }
        if (_library != null)
        {
            // The session is disposed before the library that owns it.
            try { _library.Dispose(); } catch { /* Ignore */ }
            _library = null;
        }
        _factories = null;
    }

    /// <summary>
    /// Releases the smart-card session (e.g. when the caller tears the context down).
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            Teardown();
        }
    }

    /// <summary>
    /// Computes the digest of the data to sign with the selected hash algorithm.
    /// </summary>
    private static byte[] ComputeDigest(byte[] message, string hashOid)
    {
        HashAlgorithm algorithm = null;
        // Any OID other than SHA-1, SHA-256, SHA-384 or SHA-512 is rejected below.
        if (hashOid == "1.3.14.3.2.26")
        {
            algorithm = new SHA1Managed();
        }
        if (hashOid == "2.16.840.1.101.3.4.2.1")
        {
            algorithm = new SHA256Managed();
        }
        if (hashOid == "2.16.840.1.101.3.4.2.2")
        {
            algorithm = new SHA384Managed();
        }
        if (hashOid == "2.16.840.1.101.3.4.2.3")
        {
            algorithm = new SHA512Managed();
        }

        if (algorithm == null)
        {
            throw new NotSupportedException("Unsupported digest algorithm OID: " + hashOid);
        }

        using (algorithm)
        {
            return algorithm.ComputeHash(message);
        }
    }

    /// <summary>
    /// Creates PKCS#1 DigestInfo structure for given hash algorithm and hash value
    /// </summary>
    /// <param name="hash">Hash of data</param>
    /// <param name="hashOid">Object identifier of hash algorithm</param>
    /// <returns>DER encoded DigestInfo structure</returns>
    private static byte[] CreateDigestInfo(byte[] hash, string hashOid)
    {
        // The parameters are an explicit DER NULL, as PKCS#1 v1.5 DigestInfo encodings carry for
        // these hashes.
        AlgorithmIdentifier algId = new AlgorithmIdentifier(new DerObjectIdentifier(hashOid), DerNull.Instance);
        DigestInfo digestInfo = new DigestInfo(algId, hash);
        return digestInfo.GetDerEncoded();
    }

    /// <summary>
    /// ECDSA signatures returned by PKCS#11 are the raw (r,s) concatenation;
    /// PKCS#7/CAdES expects them as a DER-encoded SEQUENCE of two INTEGERs, so the
    /// output of the smart card is re-wrapped here.
    /// </summary>
    private static byte[] EcdsaRawToDer(byte[] rs)
    {
        // An odd or too-short length cannot split into equal r and s halves.
        if (rs == null || rs.Length < 2 || (rs.Length % 2) != 0)
        {
            throw new ArgumentException("Invalid ECDSA raw signature length.");
        }
        int half = rs.Length / 2;
        byte[] rBytes = new byte[half];
        Array.Copy(rs, 0, rBytes, 0, half);
        // Sign flag 1 reads the bytes as positive; DerInteger then adds a leading zero where the
        // top bit is set, so a 64-byte P-256 signature yields about 70 to 72 DER bytes.
        BigInteger r = new BigInteger(1, rBytes);
        byte[] sBytes = new byte[half];
        Array.Copy(rs, half, sBytes, 0, half);
        BigInteger s = new BigInteger(1, sBytes);

        return new DerSequence(new DerInteger(r), new DerInteger(s)).GetDerEncoded();
    }
}
