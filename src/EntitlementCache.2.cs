/*
 * RecordVerified writes a JSON entry holding a key hash, product, machine name, version and UTC
 * timestamp. The entry is protected with DPAPI for the current user and moved into place from a
 * temporary file. CheckedAt and IsValid load the file lazily, at most once, then compare hashes in
 * memory. IsValid accepts records up to 14 days old. Clear removes the record unless it belongs to
 * a different key. All of this shares one static entry guarded by Gate.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Zenvetor
{
    //A short lived, DPAPI protected record of a recently verified Play Plus key.
    //It deliberately does not store the key itself. It only proves that, on this
    //Windows account and on this computer, the exact key still validated recently
    //enough for the next start to stay on Play Plus without a network check.
    internal static class EntitlementCache
    {
        private static readonly object Gate = new object();
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZENVETOR verified Plus cache v1");
        private static readonly string PathName = Path.Combine(Store.LocalDir, "verified-plus.dat");
        private static Entry _entry;
        /// <summary>
        /// After RecordVerified sets this flag, the in-memory entry wins over whatever the file
        /// holds.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// The exception type and message of the last failed write, or null after a successful one.
        /// </summary>
        internal static string LastWriteError;

        private sealed class Entry
        {
            public string keyHash;
            public string product;
            public string machine;
            public string checkedAt;
            public int version;
        }

        /// <summary>
        /// Keys are trimmed before hashing, so " ABC " and "ABC" match, and a null key hashes like
        /// an empty one.
        /// </summary>
        private static string Hash(string key)
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes((key ?? "").Trim())));
        }

        private static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                // Files larger than 8 KB are ignored without decrypting. An entry with another
                // version, product or machine name is discarded and _entry stays null.
                if (!File.Exists(PathName) || new FileInfo(PathName).Length > 8192) return;
                byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(PathName), Entropy, DataProtectionScope.CurrentUser);
                Entry e = new JavaScriptSerializer().Deserialize<Entry>(Encoding.UTF8.GetString(raw));
                if (e != null && e.version == 1 && e.product == "YOUR_PRODUCT_ID" && e.machine == Environment.MachineName)
                    _entry = e;
            }
            catch (Exception) { _entry = null; }
        }

        internal static DateTime CheckedAt(string key)
        {
            lock (Gate)
            {
                Load();
                DateTime d;
                // MinValue stands for no usable record: a blank key, no entry, a different key's
                // hash or an unparseable timestamp.
                if (string.IsNullOrWhiteSpace(key) || _entry == null || _entry.keyHash != Hash(key) ||
                    !DateTime.TryParse(_entry.checkedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out d))
                    return DateTime.MinValue;
                return d.ToUniversalTime();
            }
        }

        internal static bool IsValid(string key)
        {
            DateTime d = CheckedAt(key);
            double age = (DateTime.UtcNow - d).TotalDays;
            // The age must fall between 0 and 14 days, so a future timestamp is rejected. A check
            // 10 days ago passes; one 15 days ago fails.
            return d != DateTime.MinValue && age >= 0 && age <= 14;
        }

        internal static void RecordVerified(string key)
        {
            lock (Gate)
            {
                // Setting _loaded first stops a later Load from replacing this entry with the
                // file's older one.
                _loaded = true;
                _entry = new Entry { keyHash = Hash(key), checkedAt = DateTime.UtcNow.ToString("o"), product = "YOUR_PRODUCT_ID", machine = Environment.MachineName, version = 1 };
                try
                {
                    Directory.CreateDirectory(Store.LocalDir);
                    byte[] raw = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(_entry));
                    byte[] protectedData = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
                    string temporaryPath = PathName + ".tmp";
                    // The temporary file is flushed to disk before the swap, so a crash mid-write
                    // leaves the old file rather than a partial one.
                    using (FileStream file = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write))
                    {
                        file.Write(protectedData, 0, protectedData.Length);
                        file.Flush(true);
                    }
                    // File.Replace needs an existing target, so the first write uses Move instead.
                    if (File.Exists(PathName)) File.Replace(temporaryPath, PathName, null);
                    else File.Move(temporaryPath, PathName);
                    LastWriteError = null;
                }
                catch (Exception ex) { LastWriteError = ex.GetType().Name + ": " + ex.Message; }
            }
        }

        internal static void Clear(string key)
        {
            lock (Gate)
            {
                Load();
                // A record for a different key is left alone. With no entry at all, the file is
                // still deleted.
                if (_entry != null && _entry.keyHash != Hash(key)) return;
                _entry = null;
                try { if (File.Exists(PathName)) File.Delete(PathName); }
                catch (Exception) { }
            }
        }
    }
}
