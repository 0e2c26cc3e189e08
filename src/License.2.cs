/*
 * Decides whether a license key may be used and reports the result as a status string: "valid",
 * "invalid", "offline", "blocked" or "expired". Keys starting with ZENVETOR1. are checked locally.
 * Their payload signature is verified with ECDSA against PublicKeyBlob, then the serial is checked
 * against Blocklist and Revocation, then the expiry date. Any other key goes to the online verify
 * endpoint through VerifyGumroad, which also applies DeviceCap and refund or subscription
 * revocation. Network failures return "offline" rather than "invalid", so callers can tell an
 * unreachable server from a rejected key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Zenvetor {
    public static partial class License {
        public const string GumroadProductId = "YOUR_GUMROAD_PRODUCT_ID";
        /// <summary>
        /// When the environment variable is set, it replaces the endpoint.
        /// </summary>
        static readonly string VerifyUrl = Environment.GetEnvironmentVariable("ZENVETOR_VERIFY_URL") ?? "https://api.gumroad.com/v2/licenses/verify";
        public const int DeviceCap = 15;          // activations per license
        // revoked offline-key serials
        static readonly string[] Blocklist = new string[0];
        // entering a key for activation: online verify (counts as a device) for Gumroad keys, or prove an offline key in place
        public static string Activate(string key, Settings s, out string email) {
            email = "";
            // The revocation data is refreshed first when settings are given; after "valid",
            // Verify runs again only to fill email, and no device is counted.
            if (IsOfflineKey(key)) { if (s != null) { Revocation.Refresh(s, true); } string why = CheckOffline(key, s); if (why != "valid") { return why; } string ser; Verify(key, out email, out ser); return "valid"; } // expired / blocked / invalid
            // Passing true asks the server to count this activation, which the DeviceCap check
            // below depends on.
            return VerifyGumroad(key, GumroadProductId, true, out email);
        }
        public static string ActivateForProduct(string key, string productId, out string email) {
            return VerifyGumroad(key, productId, true, out email);
        }
        /// <summary>
        /// Surrounding whitespace is ignored; the prefix match is case-sensitive.
        /// </summary>
        public static bool IsOfflineKey(string key) { return key != null && key.Trim().StartsWith("ZENVETOR1.", StringComparison.Ordinal); }

        /// <summary>online check through the Gumroad product passed in</summary>
        static string VerifyGumroad(string key, string productId, bool increment, out string email) {
            email = "";
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(productId)) { return "invalid"; }
            try {
                using (var wc = new WebClient()) {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    string form = "product_id=" + Uri.EscapeDataString(productId) + "&license_key=" + Uri.EscapeDataString(key.Trim()) + "&increment_uses_count=" + (increment ? "true" : "false");
                    string resp;
                    try {
                        resp = wc.UploadString(VerifyUrl, form);
                    } catch (WebException ex) {
                        var hr = ex.Response as HttpWebResponse;
                        // No response at all, such as a timeout or a refused connection, counts as
                        // offline.
                        if (hr == null) { return "offline"; }
                        // An error status can still carry a body: a 5xx status reports offline,
                        // while a 4xx body is parsed like a normal reply.
                        using (var rdr = new StreamReader(hr.GetResponseStream())) { resp = rdr.ReadToEnd(); }
                        if ((int)hr.StatusCode >= 500) { return "offline"; }
                    }
                    var ser = new JavaScriptSerializer();
                    var obj = ser.Deserialize<Dictionary<string, object>>(resp);
                    // A missing or false success field yields invalid.
                    if (obj == null || !obj.ContainsKey("success") || !Convert.ToBoolean(obj["success"])) { return "invalid"; } // bogus / refunded / chargedback
                    if (obj.ContainsKey("purchase")) { var pu = obj["purchase"] as Dictionary<string, object>; if (pu != null) { if (IsRevoked(pu)) { return "invalid"; } if (pu.ContainsKey("email")) { email = Convert.ToString(pu["email"]); } } }
                    // With DeviceCap 15, a reported uses count of 15 passes and 16 is rejected;
                    // the check applies only when counting was requested.
                    if (increment && obj.ContainsKey("uses") && Convert.ToInt32(obj["uses"]) > DeviceCap) { return "invalid"; } // device cap hit
                    return "valid";
                }
            } catch (Exception) { return "offline"; } // no network / unreachable
        }
        public static bool IsRevoked(Dictionary<string, object> purchase) {
            if (purchase == null) { return false; }
            // A flag counts only when it is present, not null and converts to true; a value that
            // fails to convert counts as false.
            if (IsTrue(purchase, "refunded") || IsTrue(purchase, "disputed") || IsTrue(purchase, "chargebacked")) { return true; }
            // Any non-empty timestamp revokes, whatever date it holds.
            if (HasValue(purchase, "subscription_failed_at") || HasValue(purchase, "subscription_ended_at")) { return true; }
            return false;
        }
        private static bool IsTrue(Dictionary<string, object> d, string k) { try { return d.ContainsKey(k) && d[k] != null && Convert.ToBoolean(d[k]); } catch (Exception) { return false; } }
        private static bool HasValue(Dictionary<string, object> d, string k) { try { return d.ContainsKey(k) && d[k] != null && !string.IsNullOrEmpty(Convert.ToString(d[k])); } catch (Exception) { return false; } }

        /// <summary>offline-key check</summary>
        static string CheckOffline(string key, Settings s) {
            string email, serial; DateTime expires;
            if (!Verify(key, out email, out serial, out expires)) { return "invalid"; }
            // Blocked is decided before expiry, so a blocked key that has also expired reports
            // blocked.
            for (int i = 0; i < Blocklist.Length; i++) { if (Blocklist[i] == serial) { return "blocked"; } }
            if (Revocation.IsRevokedSerial(s, serial)) { return "blocked"; }
            // Compares UTC calendar dates, so a key stays valid through its whole expiry day;
            // MinValue means no expiry.
            if (expires != DateTime.MinValue) { if (DateTime.UtcNow.Date > expires.Date) { return "expired"; } }
            return "valid";
        }
        public static bool Verify(string key, out string email, out string serial) {
            DateTime exp; return Verify(key, out email, out serial, out exp);
        }
        /// <summary>format ZENVETOR1.<b64url payload>.<b64url signature>; payload is email|issued|serial|expires</summary>
        static bool Verify(string key, out string email, out string serial, out DateTime expires) {
            email = ""; serial = ""; expires = DateTime.MinValue;
            try {
                if (string.IsNullOrEmpty(key)) { return false; }
                // Exactly three dot-separated parts are required; base64url text contains no dots.
                string[] parts = key.Trim().Split('.');
                if (parts.Length != 3 || parts[0] != "ZENVETOR1") { return false; }
                byte[] payload = FromB64Url(parts[1]);
                byte[] sig = FromB64Url(parts[2]);
                byte[] blob = Convert.FromBase64String(PublicKeyBlob);
                using (CngKey pk = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ec = new ECDsaCng(pk)) {
                    // The signature covers the raw payload bytes, so any change to a field fails
                    // here.
                    if (!ec.VerifyData(payload, sig)) { return false; }
                }
                string[] f = System.Text.Encoding.UTF8.GetString(payload).Split('|');
                // Fields are email, issued, serial and an optional expiry; issued is not read.
                if (f.Length < 3) { return false; }
                email = f[0]; serial = f[2];
                if (f.Length >= 4 && !string.IsNullOrEmpty(f[3])) {
                    DateTime exp;
                    // Dates without a zone are taken as UTC; an expiry that is present but
                    // unparseable rejects the key rather than making it unlimited.
                    if (DateTime.TryParse(f[3], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out exp)) { expires = exp; } else { return false; }
                }
                return true;
            } catch (Exception) { return false; }
        }
        /// <summary>
        /// Returns MinValue both for a key with no expiry and for a key that fails verification.
        /// </summary>
        public static DateTime ExpiryOf(string key) { string e, s; DateTime x; return Verify(key, out e, out s, out x) ? x : DateTime.MinValue; }
        static DateTime ParseDate(string iso) { DateTime d; return !string.IsNullOrEmpty(iso) && DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out d) ? d.ToUniversalTime() : DateTime.MinValue; }
    }
}
