/*
 * Keeps one DPAPI-protected JSON record of the last successful Plus verification: a SHA-256 hash
 * of the trimmed key, the product id, the machine name and a UTC timestamp. Load reads the file
 * lazily, once per process. Every method that reads or changes the in-memory entry first takes
 * Gate. RecordVerified replaces both the memory copy and the file, Clear removes them, and IsValid
 * accepts the record only for the same key within the grace window.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Zenvetor
{
    /// <summary>
    /// A record, bound to this machine and user through DPAPI, that this account key was recently verified for
    /// Plus. While the record is fresh, an unreachable verifier does not take Plus away.
    /// </summary>
    internal static class EntitlementCache
    {
        // Product id stored in the cache entry and checked when it is loaded.
        private const string Product = "1455258";
        /// <summary>
        /// Extra DPAPI entropy; Protect and Unprotect must be given the same bytes or the file
        /// cannot be read back.
        /// </summary>
        private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("ZENVETOR verified Plus cache v1");
        private static readonly string PathName = Path.Combine(Store.LocalDir, "verified-plus.dat");
        private static readonly object Gate = new object();
        private static Entry _entry;
        private static bool _loaded;
        internal static string LastWriteError;

        private sealed class Entry { public string keyHash, product, machine, checkedAt; public int version; }

        /// <summary>
        /// Only this hash is stored, and the key is trimmed first, so a key with stray spaces
        /// matches its trimmed form.
        /// </summary>
        private static string Hash(string key)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes((key ?? "").Trim())));
        }

        private static void Load()
        {
            // Runs once per process. A file that is missing, over 8192 bytes, unreadable or
            // mismatched leaves no entry.
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!File.Exists(PathName) || new FileInfo(PathName).Length > 8192) return;
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(PathName), Entropy, DataProtectionScope.CurrentUser);
                var parsed = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<Entry>(System.Text.Encoding.UTF8.GetString(plain));
                // A record written for another version, product or machine name is ignored.
                if (parsed != null && parsed.version == 1 && parsed.product == Product &&
                    parsed.machine == Environment.MachineName) _entry = parsed;
            }
            catch (Exception) { _entry = null; }
        }

        internal static DateTime CheckedAt(string key)
        {
            lock (Gate)
            {
                Load();
                DateTime r;
                // Returns DateTime.MinValue for a blank key, no record, a different key or an
                // unparsable timestamp; callers treat MinValue as never verified.
                if (string.IsNullOrWhiteSpace(key) || _entry == null || _entry.keyHash != Hash(key) ||
                    !DateTime.TryParse(_entry.checkedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out r))
                    return DateTime.MinValue;
                return r.ToUniversalTime();
            }
        }

        internal static bool IsValid(string key)
        {
            var checkedAt = CheckedAt(key);
            var age = (DateTime.UtcNow - checkedAt).TotalDays;
            // Valid from 0 to GraceDays (14) days old: a check 10 days ago passes, 15 days ago
            // fails, and a future timestamp gives a negative age and fails.
            return checkedAt != DateTime.MinValue && age >= 0 && age <= License.GraceDays;
        }

        internal static void RecordVerified(string key)
        {
            lock (Gate)
            {
                // Marking the cache loaded stops a later Load from replacing this fresh entry with
                // the file's older one; the in-memory entry counts even if the write below fails.
                _loaded = true;
                _entry = new Entry {
                    keyHash = Hash(key), checkedAt = DateTime.UtcNow.ToString("o"),
                    product = Product, machine = Environment.MachineName, version = 1
                };
                try
                {
                    Directory.CreateDirectory(Store.LocalDir);
                    var plain = System.Text.Encoding.UTF8.GetBytes(
                        new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(_entry));
                    var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                    // Written to a temporary file and flushed to disk, then swapped in, so the
                    // record is only ever replaced by a complete file.
                    var tmp = PathName + ".tmp";
                    using (var s = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                    {
                        s.Write(cipher, 0, cipher.Length);
                        s.Flush(true);
                    }
                    if (File.Exists(PathName)) File.Replace(tmp, PathName, null);
                    else File.Move(tmp, PathName);
                    LastWriteError = null;
                }
                catch (Exception e)
                {
                    // Not fatal; the error is kept for diagnostics.
                    LastWriteError = e.GetType().Name + ": " + e.Message;
                }
            }
        }

        internal static void Clear(string key)
        {
            lock (Gate)
            {
                Load();
                // Keeps a record that belongs to a different key; with no record loaded, any file
                // present is still deleted.
                if (_entry != null && _entry.keyHash != Hash(key)) return;
                _entry = null;
                try { if (File.Exists(PathName)) File.Delete(PathName); }
                catch (Exception) { }
            }
        }
    }
}
