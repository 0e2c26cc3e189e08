/*
 * Decides whether settings may keep the Plus plan. Enforce and Activate call VerifyAccount, which
 * compares the key with the token from Account.MyPlayPlus, and record each success in
 * EntitlementCache. Enforce falls back to that cache only when the verifier reports offline, and
 * it writes plan, licenseChecked and plusSource back into the given Settings. VerifyOwnerSignature
 * and FromB64Url separately check ECDSA signatures against the embedded public key.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using System.Web.Script.Serialization;

namespace Zenvetor
{
    /// <summary>
    /// Plus entitlement. An account key (AccountPrefix + token) is verified against the signed-in account, and a
    /// recent verification is cached per machine so that an offline launch keeps Plus for a short grace period.
    /// </summary>
    public static partial class License
    {
        // Days a recent verification still grants Plus while the verifier cannot be reached.
        public const int GraceDays = 14;

        // ECC P-256 public key in BCRYPT_ECCPUBLIC_BLOB form (magic "ECS1" + length 32 + X + Y), the
        // EccPublicBlob format that CngKey.Import wants. Public, and compiled in.
        private const string PublicKeyBlob =
            "RUNTMSAAAAAwLCd3BdOMrkIZkscLUUFPnC5V8pC2Yi53sjX5HBgHas6SYxt0Ju+OHNtsDyWUWl98lSHa/weSS3Au9aRoc4ZQ";
        // Prefix of an account key; the part after it is the account's Plus token.
        public const string AccountPrefix = "SOMOTEPLAY.";

        /// <summary>
        /// Each protocol is added in its own try, so a runtime that rejects one still gets the
        /// other; both are ORed into whatever is already enabled.
        /// </summary>
        static License()
        {
            // Allow TLS 1.2 and, where the runtime supports it, TLS 1.3 for account requests.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (Exception) { }
            try { ServicePointManager.SecurityProtocol |= (SecurityProtocolType)0x3000; }  // Tls13 = 12288, not a SecurityProtocolType member in .NET Framework 4.5
            catch (Exception) { }
        }

        public static bool IsAccountKey(string key)
        {
            // After trimming, the key must start with the prefix (ordinal, so case-sensitive) and
            // have at least one character after it.
            return key != null && key.Trim().StartsWith(AccountPrefix, StringComparison.Ordinal) && key.Trim().Length > AccountPrefix.Length;
        }

        public static bool IsLegacyKey(string key)
        {
            // Any non-blank key that is not an account key; a blank key is neither kind.
            return !string.IsNullOrWhiteSpace(key) && !IsAccountKey(key);
        }

        public static bool HasTrustedAccess(Settings s)
        {
            // Needs only a fresh cached verification and makes no online check.
            return s != null && IsAccountKey(s.licenseKey) && EntitlementCache.IsValid(s.licenseKey);
        }

        /// <summary>Re-checks the licence. Returns true when Plus was just taken away.</summary>
        public static bool Enforce(Settings s, out string reason)
        {
            reason = "";
            if (s == null) return false;
            bool wasPlus = s.plan == "plus";
            if (!IsAccountKey(s.licenseKey))
            {
                // Anything but an account key no longer grants Plus; the key itself is left in settings.
                s.plan = "free";
                // The reason is set only when Plus was held: a non-blank key of another kind gives
                // signedout, and a blank key gives revoked.
                if (wasPlus) reason = IsLegacyKey(s.licenseKey) ? "signedout" : "revoked";
                return wasPlus;
            }
            string src;
            // VerifyAccount returns only valid, invalid or offline.
            string state = VerifyAccount(s.licenseKey, out src);
            if (state == "valid")
            {
                EntitlementCache.RecordVerified(s.licenseKey);
                // Read back from the cache rather than the clock, so settings and cache hold the
                // same timestamp.
                s.licenseChecked = EntitlementCache.CheckedAt(s.licenseKey).ToString("o");
                s.plusSource = src; s.plan = "plus"; return false;
            }
            // Only a definite invalid clears the cache; offline leaves it for the grace check
            // below.
            if (state == "invalid") EntitlementCache.Clear(s.licenseKey);
            // Recent proof of the same account/token covers an unreachable verifier; the check recovers
            // the normal online way next time. The machine cache is bound by DPAPI and not transferable.
            if (state == "offline" && EntitlementCache.IsValid(s.licenseKey))
            {
                s.plan = "plus"; s.licenseChecked = EntitlementCache.CheckedAt(s.licenseKey).ToString("o");
                return false;
            }
            s.plan = "free";
            // Invalid while signed out gives signedout, invalid while signed in gives revoked, and
            // offline with no fresh cache gives lapsed. Example: offline 20 days after the last
            // check gives free and lapsed.
            reason = state == "invalid" ? (!Account.SignedIn ? "signedout" : "revoked") : "lapsed";
            return wasPlus;
        }

        public static string Activate(string key, out string email, out string source)
        {
            email = ""; source = "";
            if (!IsAccountKey(key)) return "invalid";
            string r = VerifyAccount(key, out source);
            if (r == "valid")
            {
                // Trimmed before recording; Hash trims as well, so Enforce's untrimmed key finds
                // the same record.
                EntitlementCache.RecordVerified(key.Trim());
                // Email is filled only on success; every other result leaves it empty.
                email = Account.Email;
            }
            return r;
        }


        private static string VerifyAccount(string key, out string source)
        {
            bool ok;
            string token = Account.MyPlayPlus(out ok, out source);
            if (!ok) return "offline";
            // ok false means the verifier could not be reached; a null token or a different key is
            // invalid.
            if (token == null || (AccountPrefix + token) != (key ?? "").Trim()) return "invalid";
            return "valid";
        }

        /// <summary>ECDSA P-256 verify of the payload against the embedded public key.</summary>
        public static bool VerifyOwnerSignature(byte[] payload, byte[] sig)
        {
            try
            {
                byte[] blob = Convert.FromBase64String(PublicKeyBlob);
                // The blob is decoded and imported on every call, and any decoding, import or
                // format error returns false instead of throwing.
                using (CngKey k = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ec = new ECDsaCng(k))
                    return ec.VerifyData(payload, sig);
            }
            catch (Exception) { return false; }
        }

        /// <summary>base64url (unpadded) decode for the licence wire format.</summary>
        public static byte[] FromB64Url(string s)
        {
            string b = s.Replace('-', '+').Replace('_', '/');
            // Restores padding from the length: 22 characters get two =, 23 get one; a length that
            // leaves 1 cannot be valid, and Convert.FromBase64String rejects it.
            switch (b.Length % 4) { case 2: b += "=="; break; case 3: b += "="; break; }
            return Convert.FromBase64String(b);
        }

    }
}
