/*
 * Tests how License.Enforce downgrades a Settings that claims Plus, how activation routes account
 * keys and other keys, and how the cached proof in EntitlementCache decides IsPlus. SignIn writes
 * an encrypted session file and reloads Account, and every test that signs in signs out in finally
 * so the session does not reach later tests. Elsewhere runs a check in a fresh AppDomain with one
 * server URL pointed at a closed port, so the unreachable case can be tried while the rest of the
 * run keeps its own URLs. The proof written in one domain is read in the other through the shared
 * data folder on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Zenvetor.Tests
{
    // The licence rules against the local stand-in (stubs/server.py): it refuses every key and
    // answers that the account has no Plus.
    public class LicenseTests
    {
        /// <summary>
        /// Only the prefix makes this an account key; the rest is arbitrary.
        /// </summary>
        const string AccountKey = License.AccountPrefix + "tok-123";

        /// <summary>
        /// The plan here is only claimed; nothing about it has been verified.
        /// </summary>
        internal static Settings PlusWith(string key) { return new Settings { plan = "plus", licenseKey = key }; }

        internal static string Enforce(Settings s)
        {
            string reason;
            bool downgraded = License.Enforce(s, out reason);
            // Flattens the outcome to "downgraded plan reason". For example "True free revoked"
            // means Enforce returned true and set the plan to free for reason revoked, and "False
            // plus " means nothing changed and the reason is empty.
            return downgraded + " " + s.plan + " " + reason;
        }

        // A saved account session, as a sign-in leaves it, read back the way Program.Main does.
        internal static void SignIn()
        {
            // expiresAt is in Unix seconds, one hour from now, so the session is still current
            // when it is read back.
            var session = new Dictionary<string, object> {
                { "accessToken", "at" }, { "refreshToken", "rt" }, { "userId", "u1" }, { "email", "me@example.org" },
                { "expiresAt", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + 3600 } };
            // Protected with DPAPI for the current user. The entropy bytes must be the ones
            // Account.Load uses, or it cannot decrypt the file.
            byte[] raw = ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(session)),
                Encoding.UTF8.GetBytes("ZENVETOR account"), DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Store.Dir);
            File.WriteAllBytes(Path.Combine(Store.Dir, "account.dat"), raw);
            Account.Load();
        }

        [Fact]
        public void AKeyThatIsNotAnAccountKeyEndsPlus()
        {
            // A key without the account prefix ends Plus as signedout, an empty key on Plus ends
            // it as revoked, and a free plan is left alone with an empty reason.
            Assert.Equal("True free signedout", Enforce(PlusWith("OLD-SHOP-KEY")));
            Assert.Equal("True free revoked", Enforce(PlusWith("")));
            Assert.Equal("False free ", Enforce(new Settings { plan = "free", licenseKey = "" }));
        }

        [Fact]
        public void AnAccountKeyWhileSignedOutEndsPlus()
        {
            Account.SignOut();
            // A recorded proof does not keep Plus for an account key while no one is signed in.
            EntitlementCache.RecordVerified(AccountKey);
            Assert.Equal("True free signedout", Enforce(PlusWith(AccountKey)));
        }

        [Fact]
        public void TheAccountServicesRefusalEndsPlusAndClearsTheCachedProof()
        {
            SignIn();
            try
            {
                Assert.True(Account.SignedIn);
                EntitlementCache.RecordVerified(AccountKey);
                Assert.Equal("True free revoked", Enforce(PlusWith(AccountKey)));
                // The refusal also removes the key's cached proof, so a later offline check cannot
                // rely on it.
                Assert.False(EntitlementCache.IsValid(AccountKey));
            }
            finally { Account.SignOut(); }
        }

        [Fact]
        public void WithTheAccountServiceUnreachableOnlyAFreshProofKeepsPlus()
        {
            SignIn();
            try
            {
                EntitlementCache.RecordVerified(AccountKey);
                // The proof recorded just above is fresh, so with the account service down Plus is
                // kept.
                Assert.Equal("False plus ", Elsewhere.Run("ZENVETOR_ACCOUNT_URL", e => e.Enforce(AccountKey)));
                // Ages the proof to one day past License.GraceDays, so the same offline check now
                // ends Plus as lapsed.
                Elsewhere.WriteProof(AccountKey, DateTime.UtcNow.AddDays(-(License.GraceDays + 1)));
                Assert.Equal("True free lapsed", Elsewhere.Run("ZENVETOR_ACCOUNT_URL", e => e.Enforce(AccountKey)));
            }
            finally { Account.SignOut(); EntitlementCache.Clear(AccountKey); }
        }

        [Fact]
        public void AnAccountKeyTheAccountDoesNotHoldIsInvalidAndRecordsNoProof()
        {
            SignIn();
            try
            {
                EntitlementCache.Clear(AccountKey);
                string email, source;
                // The account reports no Plus, so activation fails: email is empty, no proof is
                // recorded and IsPlus stays false.
                Assert.Equal("invalid", License.Activate(AccountKey, out email, out source));
                Assert.Equal("", email);
                Assert.False(EntitlementCache.IsValid(AccountKey));
                Assert.False(PlusWith(AccountKey).IsPlus);
            }
            finally { Account.SignOut(); }
        }

        [Fact]
        public void OnlyAnAccountKeyAsksTheAccountServiceAndAPackKeyGoesToTheVerifier()
        {
            SignIn();
            try
            {
                // With the account service unreachable, an account key is "offline"; any other key is
                // "invalid" at once.
                Assert.Equal("offline", Elsewhere.Run("ZENVETOR_ACCOUNT_URL", e => e.Activate(AccountKey)));
                // A key without the account prefix is refused at once and never reaches the
                // account service, so being unreachable does not make it offline.
                Assert.Equal("invalid", Elsewhere.Run("ZENVETOR_ACCOUNT_URL", e => e.Activate("SHOP-KEY-1")));
                string email;
                Assert.Equal("invalid", License.ActivateForProduct("SHOP-KEY-1", "prod-deep", out email));
                // Pack keys go to the verifier URL: refused normally, offline when that URL is
                // unreachable.
                Assert.Equal("offline", Elsewhere.Run("ZENVETOR_VERIFY_URL", e => e.ActivateForProduct("SHOP-KEY-1")));
            }
            finally { Account.SignOut(); }
        }

        [Fact]
        public void PlanPlusIsNotPlusWithoutATrustedFreshProof()
        {
            EntitlementCache.Clear(AccountKey);
            // Without a valid proof for the key, a plan of "plus" alone is not Plus, whatever the
            // key looks like.
            Assert.False(PlusWith(AccountKey).IsPlus);
            Assert.False(PlusWith("OLD-SHOP-KEY").IsPlus);
        }
    }

    // Runs a check in a new AppDomain, where the server URLs are read afresh, with one of them
    // pointing at a port where nothing listens.
    public class Elsewhere : MarshalByRefObject
    {
        internal static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        internal static string Run(string variable, Func<Elsewhere, string> check)
        {
            // Port 0 asks the OS for a free port. The listener is stopped straight away, so
            // nothing listens there and connections to it fail.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string was = Environment.GetEnvironmentVariable(variable);
            // Environment variables are process-wide, so the new domain sees this value when its
            // statics read the URL.
            Environment.SetEnvironmentVariable(variable, "http://127.0.0.1:" + port);
            AppDomain domain = AppDomain.CreateDomain("unreachable", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // Elsewhere derives from MarshalByRefObject, so the instance lives in the new
                // domain and calls on it run there, with statics initialised afresh.
                return check((Elsewhere)domain.CreateInstanceAndUnwrap(typeof(Elsewhere).Assembly.FullName, typeof(Elsewhere).FullName));
            }
            finally
            {
                // Unloads the domain and restores the variable even if the check throws.
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable(variable, was);
            }
        }

        // A cached proof of the given age, as EntitlementCache keeps it on disk.
        internal static void WriteProof(string key, DateTime checkedAt)
        {
            string hash;
            // The key is trimmed before hashing, so keys that differ only in surrounding
            // whitespace share one entry.
            using (var sha = SHA256.Create()) hash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(key.Trim())));
            var entry = new Dictionary<string, object> { { "keyHash", hash }, { "product", "1455258" },
                { "machine", Environment.MachineName }, { "checkedAt", checkedAt.ToString("o") }, { "version", 1 } };
            byte[] raw = ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(entry)),
                Encoding.UTF8.GetBytes("ZENVETOR verified Plus cache v1"), DataProtectionScope.CurrentUser);
            // The proof goes in Store.LocalDir, not Store.Dir, encrypted with its own entropy
            // string.
            File.WriteAllBytes(Path.Combine(Store.LocalDir, "verified-plus.dat"), raw);
        }

        public string Enforce(string key)
        {
            // Statics start empty in the new domain, so the session SignIn wrote to disk is read
            // again here.
            Account.Load();
            return LicenseTests.Enforce(LicenseTests.PlusWith(key));
        }

        public string Activate(string key)
        {
            Account.Load();
            string email, source;
            return License.Activate(key, out email, out source);
        }

        public string ActivateForProduct(string key)
        {
            string email;
            // No account load is needed here, because a pack key is checked with the verifier and
            // not the account.
            return License.ActivateForProduct(key, "prod-deep", out email);
        }
    }
}
