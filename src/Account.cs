/*
 * Keeps the signed-in account session and talks to the account server through JSON calls over
 * HTTPS. A session comes either from an emailed code (RequestCode, then Verify) or from Google
 * sign-in, which uses a loopback listener and PKCE. TakeSession stores that session in the shared
 * _s field and writes it to a DPAPI-protected file, which Load reads back at start. Before each
 * authenticated call, Fresh refreshes the access token when it is within two minutes of expiry,
 * and it clears the session when the server rejects the refresh. Backups upload settings minus the
 * LocalOnly keys, and restores put those keys back from this computer's settings. Every read or
 * write of _s goes through _lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Zenvetor
{
    public static class Account
    {
        /// <summary>
        /// The server base URL, which an environment variable overrides. Request paths begin with a
        /// slash and are appended to it directly.
        /// </summary>
        public static readonly string Url = Environment.GetEnvironmentVariable("ZENVETOR_ACCOUNT_URL") ?? "https://accounts.example";
        /// <summary>
        /// Sent as the apikey header on every request, whether signed in or not.
        /// </summary>
        public const string Key = "YOUR_PUBLISHABLE_KEY";
        /// <summary>
        /// Written into each backup row. Together with user_id it is the upsert conflict key, so an
        /// account keeps one backup per platform.
        /// </summary>
        public const string Platform = "windows";
        public const int GraceDays = 30;

        /// <summary>
        /// Returned by the public calls when a request, or the handling of its reply, throws. An
        /// error status from the server gets its own message instead.
        /// </summary>
        public const string Offline = "ZENVETOR couldn't connect. Check your internet connection and try again.";

        /// <summary>
        /// Guards _s. It is held only for short reads and writes and is released before any network
        /// call, so reading the properties never waits on the server.
        /// </summary>
        static readonly object _lock = new object();
        /// <summary>
        /// The saved session lives in the shared Store directory.
        /// </summary>
        static readonly string FilePath = Path.Combine(Store.Dir, "account.dat");
        /// <summary>
        /// Extra entropy mixed into DPAPI. A file protected with other entropy won't unprotect, and
        /// Load then treats it as no session.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZENVETOR account");
        /// <summary>
        /// Raised to the maximum so large backup payloads are not rejected by the serializer's
        /// default length limit.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// The persisted state of one sign-in. The lowercase public fields become the JSON property
        /// names in account.dat, and expiresAt is in Unix seconds.
        /// </summary>
        public class Session
        {
            public string accessToken;
            public string refreshToken;
            public long expiresAt;
            public string userId;
            public string email;
            public string lastBackup;
        }

        /// <summary>
        /// The current session, or null when signed out. It is shared across threads and read or
        /// replaced only under _lock.
        /// </summary>
        static Session _s;

        /// <summary>
        /// Being signed in means holding a refresh token, not a valid access token. An expired
        /// access token is renewed by Fresh on the next call.
        /// </summary>
        public static bool SignedIn { get { lock (_lock) return _s != null && !string.IsNullOrEmpty(_s.refreshToken); } }
        /// <summary>
        /// This and the next two return an empty string rather than null when signed out or when
        /// the field is unset.
        /// </summary>
        public static string UserId { get { lock (_lock) return _s != null ? _s.userId ?? "" : ""; } }
        public static string Email { get { lock (_lock) return _s != null ? _s.email ?? "" : ""; } }
        public static string LastBackup { get { lock (_lock) return _s != null ? _s.lastBackup ?? "" : ""; } }

        /// <summary>
        /// Reads the saved session at start. A missing file leaves the current session as it is. A
        /// file that can't be decrypted for this Windows user, or can't be parsed, clears it.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
                lock (_lock) _s = Json.Deserialize<Session>(Encoding.UTF8.GetString(raw));
            }
            catch (Exception) { lock (_lock) _s = null; }
        }

        /// <summary>
        /// Mirrors _s to disk under the lock, so a concurrent TakeSession or Forget can't
        /// interleave with the write. A null session deletes the file. Write failures are
        /// swallowed, and the in-memory session stays in use.
        /// </summary>
        static void Save()
        {
            lock (_lock)
            {
                try
                {
                    if (_s == null) { if (File.Exists(FilePath)) File.Delete(FilePath); return; }
                    Directory.CreateDirectory(Store.Dir);
                    byte[] raw = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(_s)), Entropy, DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(FilePath, raw);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Status and raw body of one HTTP exchange. Error statuses arrive here too, rather than as
        /// exceptions.
        /// </summary>
        class Reply
        {
            public int Status;
            public string Body;
            public bool Ok { get { return Status >= 200 && Status < 300; } }
        }

        /// <summary>
        /// Builds one request against Url plus path. With auth, the bearer token is
        /// fixedAccessToken if given, otherwise the session's current one, and no Authorization
        /// header is sent when neither exists. A string body is sent as is, which is why callers
        /// pass "{}" for an empty object; any other object is serialized. Error statuses come back
        /// as a Reply read from the WebException's response. Only failures with no response, such
        /// as timeouts or refused connections, throw.
        /// </summary>
        static Reply Send(string method, string path, object body, bool auth, string prefer, string fixedAccessToken = null)
        {
            // The OR keeps whatever protocols are already enabled. A failure to set the value is
            // ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (Exception) { }

            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Url + path);
            r.Method = method;
            // Twenty seconds for connecting and again for each read or write.
            r.Timeout = 20000;
            r.ReadWriteTimeout = 20000;
            r.Accept = "application/json";
            r.Headers["apikey"] = Key;
            if (auth)
            {
                string t;
                lock (_lock) t = fixedAccessToken ?? (_s == null ? null : _s.accessToken);
                if (t != null) r.Headers["Authorization"] = "Bearer " + t;
            }
            if (prefer != null) r.Headers["Prefer"] = prefer;
            if (body != null)
            {
                r.ContentType = "application/json";
                // Content length is the byte count of the UTF-8 encoding, not the string length.
                byte[] payload = Encoding.UTF8.GetBytes(body as string ?? Json.Serialize(body));
                r.ContentLength = payload.Length;
                using (Stream s = r.GetRequestStream()) s.Write(payload, 0, payload.Length);
            }

            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse()) return Read(resp);
            }
            catch (WebException we)
            {
                // A protocol error carries the server's response, and reading it turns the status
                // into a Reply. With no response, the exception goes on to the caller's catch.
                HttpWebResponse resp = we.Response as HttpWebResponse;
                if (resp == null) throw;
                using (resp) return Read(resp);
            }
        }

        /// <summary>
        /// Reads the whole body as UTF-8, whatever charset the response declares.
        /// </summary>
        static Reply Read(HttpWebResponse r)
        {
            using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                return new Reply { Status = (int)r.StatusCode, Body = sr.ReadToEnd() };
        }

        /// <summary>
        /// Unix time in whole seconds, the unit of Session.expiresAt.
        /// </summary>
        static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }

        //sends the six digit code to an email address
        public static string RequestCode(string email)
        {
            try
            {
                // create_user true lets a new address sign up through the same code flow. The
                // method returns null on success and a user-facing message otherwise.
                Reply r = Send("POST", "/auth/v1/otp", new Dictionary<string, object>() { { "email", email }, { "create_user", true } }, false, null, null);
                if (r.Ok) return null;
                // 429 is rate limiting, while 400 and 422 are taken to mean a malformed address.
                if (r.Status == 429) return "Too many codes were asked for. Wait a minute, then try again.";
                if (r.Status == 400 || r.Status == 422) return "That email address doesn't look right. Check it and try again.";
                return "ZENVETOR couldn't send the code just now. Try again in a moment.";
            }
            catch (Exception) { return Offline; }
        }

        //checks a code and signs in
        public static string Verify(string email, string code)
        {
            try
            {
                Reply r = Send("POST", "/auth/v1/verify", new Dictionary<string, object>() { { "type", "email" }, { "email", email }, { "token", code } }, false, null, null);
                // Any 4xx is reported as a wrong code, and any other non-success status as a
                // server problem.
                if (!r.Ok) return r.Status >= 400 && r.Status < 500 ? "That code didn't work. Check it, or send a new one." : "ZENVETOR couldn't sign you in just now. Try again in a moment.";
                // The success body is a session object, which TakeSession stores and saves.
                TakeSession(r.Body);
                return null;
            }
            catch (Exception) { return Offline; }
        }

        //a fixed port, not an ephemeral one
        public const int GooglePort = 47173;
        /// <summary>
        /// The loopback address and /auth path that the listener below checks requests against.
        /// </summary>
        public static readonly string GoogleRedirect = "http://127.0.0.1:" + GooglePort + "/auth";

        //this is PKCE. The sign-in comes back to a local listener as a one time code,
        //which is then swapped for a session
        public static string SignInWithGoogle(Action<string> openUrl)
        {
            // Binding the fixed port fails if another process, such as a second app window,
            // already holds it. In that case a message is returned before any browser page opens.
            System.Net.Sockets.TcpListener l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, GooglePort);
            try { l.Start(); }
            catch (Exception) { return "ZENVETOR couldn't open Google sign-in. Close any other ZENVETOR window and try again."; }

            try
            {
                // The verifier is 48 random bytes in unpadded base64url, which is 64 characters.
                // The challenge is the SHA-256 of those ASCII characters, also base64url, as
                // PKCE's S256 method defines.
                string verifier = UrlSafe(RandomBytes(48));
                string challenge;
                using (SHA256 sha = SHA256.Create()) challenge = UrlSafe(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));

                // openUrl receives the full authorize URL. Only the challenge goes out here; the
                // verifier stays in this method until the token exchange.
                openUrl(Url + "/auth/v1/authorize?provider=google&redirect_to=" + Uri.EscapeDataString(GoogleRedirect) +
                        "&code_challenge=" + challenge + "&code_challenge_method=s256");

                string code = null;
                bool answered = false;
                // A single absolute deadline is shared by every accept, so stray connections don't
                // stretch the five minutes.
                DateTime giveUp = DateTime.UtcNow.AddMinutes(5);
                while (!answered && DateTime.UtcNow < giveUp)
                {
                    //waits for a connection or gives up after five minutes in total
                    var pending = l.AcceptTcpClientAsync();
                    // The wait's timeout is the time left before the deadline. When it runs out
                    // the loop ends with no answer, and the listener is stopped in finally.
                    if (!pending.Wait(giveUp - DateTime.UtcNow)) break;
                    using (System.Net.Sockets.TcpClient c = pending.Result)
                    {
                        // A client that connects but sends nothing makes ReadLine fail after 4
                        // seconds with an IOException. That exception is ignored and the loop
                        // accepts again.
                        c.ReceiveTimeout = 4000;
                        try
                        {
                            System.IO.Stream s = c.GetStream();
                            StreamReader rd = new StreamReader(s, Encoding.ASCII);
                            // Only the request line is read. For example, in "GET /auth?code=abc
                            // HTTP/1.1", parts[1] is "/auth?code=abc".
                            string request = rd.ReadLine() ?? "";
                            string[] parts = request.Split(' ');
                            // Requests for other paths get a 404 and don't end the wait.
                            if (parts.Length < 2 || !parts[1].StartsWith("/auth")) { Respond(s, 404, ""); continue; }
                            Dictionary<string, string> q = Query(parts[1]);
                            // code stays null when the query has no code parameter. answered still
                            // ends the loop, so that case reports as unfinished rather than timed
                            // out.
                            q.TryGetValue("code", out code);
                            answered = true;
                            // The browser tab gets a page in both cases, with its text passed
                            // through Lang.T.
                            Respond(s, 200, code != null ? Lang.T("You're signed in. You can close this tab and go back to ZENVETOR.") : Lang.T("Sign-in didn't finish. Go back to ZENVETOR and try again."));
                        }
                        catch (IOException) { }
                    }
                }
                if (string.IsNullOrEmpty(code)) return answered ? "Google sign-in didn't finish. Try again." : "Google sign-in timed out. Try again.";

                // The server checks the SHA-256 of the verifier against the challenge sent
                // earlier, which ties this exchange to the flow this method started.
                Reply r = Send("POST", "/auth/v1/token?grant_type=pkce", new Dictionary<string, object>() { { "auth_code", code }, { "code_verifier", verifier } }, false, null, null);
                if (!r.Ok) return "ZENVETOR couldn't finish signing you in with Google. Try again.";
                TakeSession(r.Body);
                return null;
            }
            catch (Exception) { return Offline; }
            finally { try { l.Stop(); } catch (Exception) { } }
        }

        /// <summary>
        /// Fills n bytes from the platform's cryptographic random number generator.
        /// </summary>
        static byte[] RandomBytes(int n)
        {
            byte[] b = new byte[n];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        /// <summary>
        /// Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' are
        /// dropped.
        /// </summary>
        static string UrlSafe(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        /// <summary>
        /// Parses the query of a request target. Pairs without '=' or with an empty name are
        /// dropped, a repeated name keeps its last value, and '+' becomes a space before
        /// percent-decoding. For example, "/auth?code=a%2Bb&amp;x" gives {code: "a+b"}.
        /// </summary>
        static Dictionary<string, string> Query(string target)
        {
            Dictionary<string, string> q = new Dictionary<string, string>();
            int at = target.IndexOf('?');
            if (at < 0) return q;
            foreach (string pair in target.Substring(at + 1).Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) q[Uri.UnescapeDataString(pair.Substring(0, eq).Replace('+', ' '))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return q;
        }

        /// <summary>
        /// Writes a minimal HTTP/1.1 response. Only status 200 gets a page; every other status
        /// sends an empty body with a 404 line. Connection: close and an exact Content-Length let
        /// the browser finish once the client is disposed.
        /// </summary>
        static void Respond(System.IO.Stream stream, int status, string message)
        {
            string page = status == 200
                ? "<!doctype html><html><head><meta charset=\"utf-8\"><title>ZENVETOR</title></head>" +
                  "<body style=\"margin:0;height:100vh;display:flex;align-items:center;justify-content:center;background:#FCF7F0;color:#141414;font-family:Georgia,serif;text-align:center\">" +
                  "<div><div style=\"letter-spacing:.4em;font-size:28px\">ZENVETOR</div><p style=\"font-size:20px;margin-top:22px\">" + message + "</p></div></body></html>"
                : "";
            byte[] body = Encoding.UTF8.GetBytes(page);
            // Content-Length counts the UTF-8 bytes of the page, so non-ASCII message text is
            // measured correctly.
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + (status == 200 ? "200 OK" : "404 Not Found") + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// Stores a session from a verify or token reply, updating the existing Session in place so
        /// lastBackup survives refreshes. access_token and refresh_token must be present, or the
        /// indexer throws into the caller's catch. The user id is replaced only when a user object
        /// comes back, and an absent or null email keeps the previous one.
        /// </summary>
        static void TakeSession(string body)
        {
            Dictionary<string, object> d = (Dictionary<string, object>)Json.DeserializeObject(body);
            Dictionary<string, object> user = d.ContainsKey("user") ? d["user"] as Dictionary<string, object> : null;
            lock (_lock)
            {
                if (_s == null) _s = new Session();
                _s.accessToken = Convert.ToString(d["access_token"]);
                _s.refreshToken = Convert.ToString(d["refresh_token"]);
                // expires_in defaults to 3600 when missing. For example, Now() = 1,000,000 with
                // 3600 gives expiresAt 1,003,600.
                _s.expiresAt = Now() + (d.ContainsKey("expires_in") ? Convert.ToInt64(d["expires_in"]) : 3600);
                if (user != null)
                {
                    _s.userId = Convert.ToString(user["id"]);
                    if (user.ContainsKey("email") && user["email"] != null) _s.email = Convert.ToString(user["email"]);
                }
            }
            Save();
        }

        //keeps the session fresh. signedOut is only set when the account itself is gone
        public static bool Fresh(out bool signedOut)
        {
            signedOut = false;
            string rt; long exp;
            lock (_lock)
            {
                if (_s == null || string.IsNullOrEmpty(_s.refreshToken)) { signedOut = true; return false; }
                rt = _s.refreshToken; exp = _s.expiresAt;
            }
            // Example: with expiresAt 1,000,000 and now 999,900, the value 999,880 is not above
            // now, so a refresh follows. At now 999,800 the method returns true without any call.
            if (exp - 120 > Now()) return true;

            try
            {
                // The refresh token captured under the lock is the one sent, and the call itself
                // runs outside the lock.
                Reply r = Send("POST", "/auth/v1/token?grant_type=refresh_token", new Dictionary<string, object>() { { "refresh_token", rt } }, false, null, null);
                if (r.Ok) { TakeSession(r.Body); return true; }
                if (r.Status >= 400 && r.Status < 500) { signedOut = true; Forget(); }
                return false;
            }
            catch (Exception) { return false; }
        }

        public static void SignOut()
        {
            // The server logout is attempted only when a usable token exists. Local state is then
            // cleared whatever the outcome.
            try { bool s; if (Fresh(out s)) Send("POST", "/auth/v1/logout", null, true, null, null); }
            catch (Exception) { }
            Forget();
        }

        /// <summary>
        /// Clears the in-memory session and deletes the saved file through Save.
        /// </summary>
        static void Forget()
        {
            lock (_lock) _s = null;
            Save();
        }

        //gets the signed in account's licence key. Null when there isn't one
        public static string MyLicense()
        {
            // Null covers being signed out, an unreachable server and an account without a key
            // alike.
            bool s; if (!Fresh(out s)) return null;
            try
            {
                // The same endpoint feeds MyPlayPlus; this method reads its key field.
                Reply r = Send("POST", "/functions/v1/my-license", "{}", true, null, null);
                if (!r.Ok) return null;
                Dictionary<string, object> d = Json.DeserializeObject(r.Body) as Dictionary<string, object>;
                return d != null && d.ContainsKey("key") && d["key"] != null ? Convert.ToString(d["key"]) : null;
            }
            catch (Exception) { return null; }
        }

        //the accounts own Play Plus code, and whether the server answered at all.
        //reachable separates a network failure, which must not strip a paid install,
        //from the server saying there is no code, which is a real signal
        public static string MyPlayPlus(out bool reachable)
        {
            string source;
            // Discards source for callers that need only the id and reachability.
            return MyPlayPlus(out reachable, out source);
        }

        //source is where that Plus came from (manual | lemon), as the reply's play object says
        public static string MyPlayPlus(out bool reachable, out string source)
        {
            reachable = false; source = "";
            // When Fresh fails, reachable takes the value of signedOut. A missing or rejected
            // session counts as a definite answer, while a network failure during the refresh
            // leaves reachable false.
            bool s; if (!Fresh(out s)) { reachable = s; return null; }
            try
            {
                Reply r = Send("POST", "/functions/v1/my-license", "{}", true, null, null);
                // A 401 means the token was refused, which is an answer rather than an outage.
                // Other non-success statuses leave reachable false.
                if (r.Status == 401) { reachable = true; return null; }
                if (!r.Ok) return null;
                reachable = true;
                Dictionary<string, object> d = Json.DeserializeObject(r.Body) as Dictionary<string, object>;
                Dictionary<string, object> play = d != null && d.ContainsKey("play") ? d["play"] as Dictionary<string, object> : null;
                if (play != null && play.ContainsKey("source") && play["source"] != null) source = Convert.ToString(play["source"]);
                // An absent play object or a null id returns null while reachable stays true.
                return play != null && play.ContainsKey("id") && play["id"] != null ? Convert.ToString(play["id"]) : null;
            }
            catch (Exception) { return null; }
        }

        //asks the server to link this account to the computer's licence key
        public static bool LinkLicense(string key, string expectedUserId = null)
        {
            // The expected user is fixed up front and checked again under the lock together with
            // the token. A sign-out or account switch during Fresh therefore returns false instead
            // of linking the key to another account.
            expectedUserId = expectedUserId ?? UserId;
            if (string.IsNullOrEmpty(expectedUserId) || UserId != expectedUserId) return false;
            bool s; if (string.IsNullOrEmpty(key) || !Fresh(out s)) return false;
            string accessToken;
            lock (_lock) { if (_s == null || _s.userId != expectedUserId) return false; accessToken = _s.accessToken; }
            try
            {
                Dictionary<string, object> payload = new Dictionary<string, object>();
                payload["license_key"] = key;
                // The token read together with the user check is passed as fixedAccessToken, so
                // the request can't pick up a later session's token.
                Reply r = Send("POST", "/functions/v1/link-license", payload, true, null, accessToken);
                Dictionary<string, object> d = r.Ok ? Json.DeserializeObject(r.Body) as Dictionary<string, object> : null;
                // Success needs a 2xx reply whose JSON has ok as a real boolean true. A string
                // "true" or a missing field counts as failure.
                return d != null && d.ContainsKey("ok") && d["ok"] is bool && (bool)d["ok"];
            }
            catch (Exception) { return false; }
        }

        //the settings that never leave this computer
        static readonly string[] LocalOnly = {
            "licenseKey", "licenseEmail", "licenseChecked", "plan", "plusOff", "revokedSerials",
            "revokedChecked", "updateCheckedDay", "installPing", "latestVersion",
            "holdActive", "holdRunning", "healthAck", "healthAckVersion", "trialPromoSeen",
            "plusLinked", "plusLinkedAccount", "plusLinkedChecked", "addons", "photos", "photosOff",
            "videos", "videosOff", "videoClipVolume", "videoClipMuted", "wallPhotos", "wallPhotosOff",
            "voiceClips"
        };

        /// <summary>
        /// Backs up the settings as one row per account and platform, with the LocalOnly keys
        /// removed and the playlists in their own column. The POST is an upsert: on_conflict with
        /// merge-duplicates replaces the existing row for the same user and platform, and
        /// return=minimal asks for no body. lastBackup is stamped only after a 2xx reply.
        /// </summary>
        public static bool Upload(Settings cfg)
        {
            if (cfg == null) return false;
            bool s; if (!Fresh(out s)) return false;

            // Round-tripping through Store.Serialize yields a plain dictionary whose keys can be
            // removed by name.
            Dictionary<string, object> data = (Dictionary<string, object>)Json.DeserializeObject(Store.Serialize(cfg));
            // Removing a key that isn't present does nothing, so settings lacking some of these
            // fields still upload.
            foreach (string k in LocalOnly) data.Remove(k);

            //playlists become their own rows
            List<object> lists = new List<object>();
            // Null playlists are skipped, and null names or phrase lists become empty values, so
            // each entry added has both fields.
            if (cfg.playlists != null)
                foreach (Playlist pl in cfg.playlists)
                    if (pl != null) lists.Add(new Dictionary<string, object>() { { "name", pl.name ?? "" }, { "phrases", pl.phrases ?? new List<string>() } });

            string userId; lock (_lock) userId = _s == null ? null : _s.userId;
            // Without a user id the row would have no owner, so the upload stops.
            if (userId == null) return false;
            try
            {
                Dictionary<string, object> row = new Dictionary<string, object>
                {
                    { "user_id", userId }, { "platform", Platform }, { "data", data }, { "playlists", lists }
                };
                Reply r = Send("POST", "/rest/v1/backups?on_conflict=user_id,platform", row, true,
                               "resolution=merge-duplicates,return=minimal", null);
                if (!r.Ok) return false;
                // An ISO 8601 UTC round-trip time, saved with the session so LastBackup survives
                // restarts.
                lock (_lock) { if (_s != null) _s.lastBackup = DateTime.UtcNow.ToString("o"); }
                Save();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// One fetched backup row. data holds the uploaded settings and playlists holds the raw
        /// JSON array of name and phrases objects.
        /// </summary>
        public class Backup
        {
            public string platform;
            public string updatedAt;
            public Dictionary<string, object> data;
            public object[] playlists;
        }

        //one entry per platform the account has backed up from
        public static List<Backup> Fetch()
        {
            bool s; if (!Fresh(out s)) return null;
            string userId; lock (_lock) userId = _s == null ? null : _s.userId;
            try
            {
                // Filters rows to this user with the eq. operator and sorts them newest first, so
                // the first entry is the most recently updated platform. An empty list means the
                // server had no rows. Null means signed out or a failed request.
                Reply r = Send("GET", "/rest/v1/backups?select=platform,data,playlists,updated_at&user_id=eq." + Uri.EscapeDataString(userId ?? "") + "&order=updated_at.desc", null, true, null, null);
                if (!r.Ok) return null;
                List<Backup> list = new List<Backup>();
                object[] rows = Json.DeserializeObject(r.Body) as object[];
                if (rows != null)
                    foreach (object o in rows)
                    {
                        Dictionary<string, object> row = o as Dictionary<string, object>;
                        if (row == null) continue;
                        list.Add(new Backup
                        {
                            platform = Convert.ToString(row["platform"]),
                            updatedAt = Convert.ToString(row["updated_at"]),
                            data = row["data"] as Dictionary<string, object>,
                            playlists = row["playlists"] as object[]
                        });
                    }
                return list;
            }
            catch (Exception) { return null; }
        }

        //takes a backup and puts the settings back on top of what this computer has,
        //so its own local settings and licence are never thrown away
        public static string RestoredJson(Backup b, Settings local)
        {
            // The backup's dictionary is copied, leaving b.data untouched. For each LocalOnly key,
            // the backup's value is dropped and this computer's value is put in its place when it
            // has one. The result is JSON for the caller to load as settings.
            Dictionary<string, object> mine = (Dictionary<string, object>)Json.DeserializeObject(Store.Serialize(local));
            Dictionary<string, object> d = new Dictionary<string, object>(b.data);
            foreach (string k in LocalOnly)
            {
                d.Remove(k);
                if (mine.ContainsKey(k)) d[k] = mine[k];
            }
            return Json.Serialize(d);
        }

        //returns the date deletion is set for, or null if it didn't happen
        public static string RequestDeletion()
        {
            bool s; if (!Fresh(out s)) return null;
            try
            {
                // The RPC takes an empty JSON object and replies with the scheduled date as a bare
                // JSON value.
                Reply r = Send("POST", "/rest/v1/rpc/request_account_deletion", "{}", true, null, null);
                if (!r.Ok) return null;
                //written away before this computer has to forget it
                string date = Convert.ToString(Json.DeserializeObject(r.Body));
                // Clearing the session right after success signs this computer out.
                Forget();
                return date;
            }
            catch (Exception) { return null; }
        }

        //the date an active request is set for, for anyone who comes back and is asked what happened
        public static string DeletionDate()
        {
            bool s; if (!Fresh(out s)) return null;
            try
            {
                Reply r = Send("POST", "/rest/v1/rpc/account_deletion_date", "{}", true, null, null);
                if (!r.Ok) return null;
                object d = Json.DeserializeObject(r.Body);
                // A JSON null reply returns null, just as a failed call does.
                return d == null ? null : Convert.ToString(d);
            }
            catch (Exception) { return null; }
        }

        public static bool KeepAccount()
        {
            bool s; if (!Fresh(out s)) return false;
            // True only for a 2xx reply; the body is ignored.
            try { return Send("POST", "/rest/v1/rpc/cancel_account_deletion", "{}", true, null, null).Ok; }
            catch (Exception) { return false; }
        }
    }
}
