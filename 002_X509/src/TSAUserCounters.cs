using System;
using X509;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Tracks tsa user usage without a full users-file round trip per request.
/// Request accounting is buffered in memory and flushed to the users file
/// every N requests or, on a later request, after a timeout. Flush folds buffered
/// counts onto a fresh read of the file, so usernames created by an admin after
/// the snapshot was taken are never dropped.
/// </summary>
public static class TSAUserCounters
{
    private static readonly object _sync = new object();

    private static string _usersFile;

    private static Dictionary<string, TSAUser> _snapshot;

    private static int _pendingTotal;

    // Last observed modification time of the users file. When the file changes
    // on disk (another process wrote it), the snapshot is rebuilt on demand.
    private static DateTime _fileWriteTimeUtc = DateTime.MinValue;

    // username key -> number of requests buffered since the last flush (not yet on disk)
    private static readonly Dictionary<string, int> _pending = new Dictionary<string, int>();

    private static DateTime _lastFlushUtc = DateTime.UtcNow;

    private const int _flushAfterRequests = 100;

    private static readonly TimeSpan _flushAfterTime = TimeSpan.FromSeconds(30);

    // Per-process key so cached fingerprints are never persisted or shared.
    private static readonly byte[] _credKey = NewProcessKey();

    private static byte[] NewProcessKey()
    {
        byte[] key = new byte[32];
        using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
        {
            rng.GetBytes(key);
        }
        return key;
    }

    private static string Key(string username)
    {
        return username.Trim().ToUpperInvariant();
    }

    // HMAC over username and password: after an admin changes a user's password
    // the key changes and the cached outcome is not reused.
    private static byte[] Fingerprint(string username, string password)
    {
        // The NUL separator keeps the username and password parts from blending together, and the
        // password is trimmed before hashing.
        string material = Key(username) + "\0" + (password == null ? string.Empty : password.Trim());
        using (HMACSHA256 hmac = new HMACSHA256(_credKey))
        {
            return hmac.ComputeHash(Encoding.UTF8.GetBytes(material));
        }
    }

    // Credentials are checked on every request, so cache their outcome to avoid
    // hashing the same password again. Keys are the HMAC of username plus password.
    private sealed class CredEntry
    {
        public byte[] GoodFingerprint;
        public string GoodAgainstHash;
        public byte[] BadFingerprint;
        public string BadAgainstHash;
    }

    private static readonly Dictionary<string, CredEntry> _credCache = new Dictionary<string, CredEntry>();

    private static void EnsureSnapshot(string usersFile)
    {
        // The snapshot is rebuilt when missing, when another file is asked for, or when the file's
        // write time no longer matches.
        bool stale = _snapshot == null || _usersFile != usersFile;

        if (!stale)
        {
            try
            {
                if (File.GetLastWriteTimeUtc(usersFile) != _fileWriteTimeUtc)
                {
                    stale = true;
                }
            }
            catch { ;}
        }

        if (!stale)
        {
            return;
        }

        TSAUsers users = new TSAUsers(usersFile);
        users.ReadUsers();

        Dictionary<string, TSAUser> snapshot = new Dictionary<string, TSAUser>();
        foreach (TSAUser user in users.TSAUserList)
        {
            snapshot[Key(user.UserName)] = user;
        }

        _snapshot = snapshot;
        _usersFile = usersFile;

        try
        {
            _fileWriteTimeUtc = File.GetLastWriteTimeUtc(usersFile);
        }
        catch
        {
            _fileWriteTimeUtc = DateTime.MinValue;
        }

        // Credential outcomes are cleared whenever user data is reloaded.
        _credCache.Clear();
    }

    /// <summary>
    /// Password check with a per-username outcome cache. The stored
    /// value is the hash produced by Helper.PasswordHash(), never the raw password.
    /// </summary>
    public static bool VerifyPassword(string username, string storedHash, string password)
    {
        if (string.IsNullOrEmpty(username))
        {
            return false;
        }

        string key = Key(username);
        byte[] fingerprint = Fingerprint(username, password);

        lock (_sync)
        {
            CredEntry e;
            if (_credCache.TryGetValue(key, out e))
            {
                // A cached result is used only when both the fingerprint and the stored hash match
                // what was cached, so a changed password or stored hash forces a new check.
                if (e.GoodFingerprint != null && e.GoodAgainstHash == storedHash &&
                    Helper.FixedTimeEquals(fingerprint, e.GoodFingerprint))
                {
                    return true;
                }

                if (e.BadFingerprint != null && e.BadAgainstHash == storedHash &&
                    Helper.FixedTimeEquals(fingerprint, e.BadFingerprint))
                {
                    return false;
                }
            }
        }

        // The hash runs outside the lock; the cache is keyed by a fingerprint
        // plus the hash, so concurrent or stale entries cannot grant access.
        bool matches = Helper.PasswordHash(password) == storedHash;

        lock (_sync)
        {
            CredEntry e;
            if (!_credCache.TryGetValue(key, out e))
            {
                e = new CredEntry();
                _credCache[key] = e;
            }

            if (matches)
            {
                // Only one good and one bad fingerprint are kept per user, so switching between
                // two wrong passwords recomputes the hash each time.
                e.GoodFingerprint = fingerprint;
                e.GoodAgainstHash = storedHash;
            }
            else
            {
                e.BadFingerprint = fingerprint;
                e.BadAgainstHash = storedHash;
            }
        }

        return matches;
    }

    public static TSAUser GetUser(string usersFile, string username)
    {
        if (string.IsNullOrEmpty(username))
        {
            return null;
        }

        lock (_sync)
        {
            EnsureSnapshot(usersFile);

            TSAUser user;
            if (_snapshot.TryGetValue(Key(username), out user))
            {
                // The snapshot object is returned directly; its counts do not include requests
                // still buffered.
                return user;
            }
        }

        return null;
    }

    // Reserves one request against NumberOfRequests/MaximumNumberOfRequests.
    public static bool TryConsumeRequest(string usersFile, string username)
    {
        if (string.IsNullOrEmpty(username))
        {
            return false;
        }

        lock (_sync)
        {
            EnsureSnapshot(usersFile);

            string key = Key(username);

            TSAUser user;
            if (!_snapshot.TryGetValue(key, out user))
            {
                return false;
            }

            int buffered;
            _pending.TryGetValue(key, out buffered);

            // Buffered requests count towards the limit; with 98 stored, 1 buffered and a limit of
            // 100, this request is allowed and the next one is refused.
            if (user.NumberOfRequests + buffered + 1 > user.MaximumNumberOfRequests)
            {
                return false;
            }

            _pending[key] = buffered + 1;
            _pendingTotal++;

            // The time check runs only when a request comes in, so an idle server keeps its buffer
            // until the next request.
            if (_pendingTotal >= _flushAfterRequests || (DateTime.UtcNow - _lastFlushUtc) >= _flushAfterTime)
            {
                Flush();
            }

            return true;
        }
    }

    private static void Flush()
    {
        // An empty buffer only resets the timer so the time check does not fire on every request.
        if (_pendingTotal == 0)
        {
            _lastFlushUtc = DateTime.UtcNow;
            return;
        }

        try
        {
            // Fold buffered counts onto a fresh read of the file so usernames
            // created by an admin after the snapshot was taken are not lost.
            TSAUsers users = new TSAUsers(_usersFile);
            users.ReadUsers();

            foreach (TSAUser user in users.TSAUserList)
            {
                int buffered;
                if (_pending.TryGetValue(Key(user.UserName), out buffered) && buffered != 0)
                {
                    // Users missing from the fresh read lose their buffered counts because nothing
                    // matches their key.
                    user.NumberOfRequests += buffered;
                }
            }

            // ReadUsers and WriteUsers pass their errors on, so the buffer is cleared only once the
            // write reached disk.
            users.WriteUsers();

            Dictionary<string, TSAUser> snapshot = new Dictionary<string, TSAUser>();
            foreach (TSAUser user in users.TSAUserList)
            {
                snapshot[Key(user.UserName)] = user;
            }

            _snapshot = snapshot;

            try
            {
                // Recording the new write time stops the next EnsureSnapshot from reloading the
                // file that was just written.
                _fileWriteTimeUtc = File.GetLastWriteTimeUtc(_usersFile);
            }
            catch { ;}

            _pending.Clear();
            _pendingTotal = 0;
            _lastFlushUtc = DateTime.UtcNow;
        }
        catch
        {
            // Keep the buffer for the next attempt; the next request check compares
            // the buffered counts against the last observed file.
        }
    }
}
