/*
 * Turns a dropped data URL or a web address into a file in the local photos folder, and reports
 * either its path or a message for the user. Both entry points end in Save, which checks size and
 * leading bytes, names the file by a content hash and writes it once. FromUrl follows redirects
 * itself, so each hop's address passes IsPublic before any request is sent. IsOurs and
 * DeleteRemoved handle the other end, removing only prefixed files inside that folder once a
 * settings change stops using them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace Zenvetor
{
    // Photo as a web address, or as a data: URL.  Both are saved into the photos folder
    // rather than left pointing where someone else's server decides.
    public static class WebPhotos
    {
        /// <summary>
        /// 20 × 1024 × 1024 = 20,971,520 bytes, checked on declared lengths, during reads and again
        /// in Save.
        /// </summary>
        public const int MaxBytes = 20 * 1024 * 1024;
        /// <summary>
        /// Counting the first request, at most six requests per download.
        /// </summary>
        private const int MaxRedirects = 5;

        private const string NotAnImage =
            "That doesn’t look like a picture ZENVETOR can show. Try a JPG, PNG, GIF, BMP or WebP image.";
        private const string TooLarge =
            "That picture is larger than 20 MB, which is more than ZENVETOR can use.";
        private const string NoDownload =
            "ZENVETOR couldn’t download that picture. Some websites don’t allow it. Save the picture to your computer, then drag the file in.";

        public static string Dir
        {
            get { return Path.Combine(Store.LocalDir, "photos"); }
        }

        /// <summary>
        /// Only one field is set: Save fills Path, Fail fills Error.
        /// </summary>
        public class Result
        {
            public string Path;     // the saved file
            public string Error;    // shown to the user
        }

        // A data:image/...;base64,... URL, as the browser offers a dragged image.
        public static Result FromDataUrl(string dataUrl)
        {
            try
            {
                if (string.IsNullOrEmpty(dataUrl)
                    || !dataUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    return Fail(NotAnImage);
                int comma = dataUrl.IndexOf(',');
                // Only base64 payloads are accepted; a percent-encoded data URL ends here.
                if (comma < 0 || dataUrl.Substring(0, comma)
                        .IndexOf(";base64", StringComparison.OrdinalIgnoreCase) < 0)
                    return Fail(NotAnImage);
                // Estimate before decoding: four base64 characters carry three bytes, so a
                // 28,000,000-character payload estimates 21,000,000 bytes and is refused without
                // decoding; long arithmetic keeps the product from overflowing.
                if ((dataUrl.Length - comma) * 3L / 4L > MaxBytes)
                    return Fail(TooLarge);
                // Invalid base64 throws, and the catch reports it as not an image.
                byte[] bytes = Convert.FromBase64String(dataUrl.Substring(comma + 1));
                return Save(bytes);
            }
            catch (Exception)
            {
                return Fail(NotAnImage);
            }
        }

        // Download a photo address, refusing anything that isn't a web picture: a page
        // mustn't be able to ask the user's computer to fetch what only it can reach.
        public static Result FromUrl(string url)
        {
            try
            {
                // A data URL given as an address takes the data route, so no request is made.
                if (!string.IsNullOrEmpty(url)
                    && url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    return FromDataUrl(url);
                Uri uri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                    return Fail(NoDownload);
                // This sets the protocols for every later HttpWebRequest in the process, not only
                // this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                    | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // Hop 0 is the original address, so the loop makes up to MaxRedirects + 1
                // requests.
                for (int hop = 0; hop <= MaxRedirects; hop++)
                {
                    // Checked on each hop, so a public address that redirects to a private
                    // address, or to a scheme other than http or https, is refused.
                    if ((uri.Scheme != "https" && uri.Scheme != "http") || !IsPublic(uri))
                        return Fail(NoDownload);
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                    req.Method = "GET";
                    // Automatic redirects would skip the per-hop check above.
                    req.AllowAutoRedirect = false;
                    req.Timeout = 20000;
                    req.ReadWriteTimeout = 20000;
                    req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) ZENVETOR/" + UpdateCheck.CurrentVersion;
                    req.Accept = "image/webp,image/png,image/jpeg,image/gif,image/bmp,image/*;q=0.8";
                    HttpWebResponse resp;
                    // Error statuses throw WebException; its response, when there is one, is kept
                    // so the status is judged below, while a timeout or failed lookup has none and
                    // ends as NoDownload.
                    try { resp = (HttpWebResponse)req.GetResponse(); }
                    catch (WebException e) { resp = e.Response as HttpWebResponse; }
                    if (resp == null) return Fail(NoDownload);
                    using (resp)
                    {
                        int status = (int)resp.StatusCode;
                        if (status >= 300 && status < 400)
                        {
                            string to = resp.Headers["Location"];
                            // Resolves a relative Location against the current address and
                            // replaces uri for the next hop.
                            if (string.IsNullOrEmpty(to) || !Uri.TryCreate(uri, to, out uri))
                                return Fail(NoDownload);
                            continue;
                        }
                        if (status < 200 || status > 299) return Fail(NoDownload);
                        // A declared length over the limit is refused before reading.
                        if (resp.ContentLength > MaxBytes) return Fail(TooLarge);

                        using (Stream stream = resp.GetResponseStream())
                        using (MemoryStream buf = new MemoryStream())
                        {
                            byte[] chunk = new byte[65536];
                            int n;
                            // The declared length may be missing or wrong, so the read
                            // itself is limited too.
                            while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                            {
                                buf.Write(chunk, 0, n);
                                // Checked after every write, so at most one chunk past the limit
                                // is held before refusing.
                                if (buf.Length > MaxBytes) return Fail(TooLarge);
                            }
                            return Save(buf.ToArray());
                        }
                    }
                }
                // Reached only when the redirect limit runs out.
                return Fail(NoDownload);
            }
            catch (Exception)
            {
                return Fail(NoDownload);
            }
        }

        // Name a picture by what it is, not what it was called: the same picture
        // dragged in twice keeps one copy, and the file name doesn't hold the web
        // address it came from.
        private static Result Save(byte[] bytes)
        {
            // An empty base64 payload arrives here as zero bytes and is refused.
            if (bytes == null || bytes.Length == 0) return Fail(NotAnImage);
            if (bytes.Length > MaxBytes) return Fail(TooLarge);
            // The type comes from the leading bytes only, never from the address, headers or the
            // data URL's media type.
            string ext = Kind(bytes);
            if (ext == null) return Fail(NotAnImage);
            Directory.CreateDirectory(Dir);
            string name;
            using (SHA1 sha = SHA1.Create())
                name = "web-" + BitConverter.ToString(sha.ComputeHash(bytes))
                    .Replace("-", "").Substring(0, 16).ToLowerInvariant() + ext;
            string path = Path.Combine(Dir, name);
            if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
            return new Result { Path = path };
        }

        // What an image file actually is, for the five formats ZENVETOR shows.
        private static string Kind(byte[] b)
        {
            // Each test checks the length before indexing, so short arrays never read out of
            // range.
            if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return ".jpg";
            if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return ".png";
            if (b.Length >= 6 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38) return ".gif";
            if (b.Length >= 2 && b[0] == 0x42 && b[1] == 0x4D) return ".bmp";
            if (b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
                && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return ".webp";
            return null;
        }

        // The address must be somewhere the public network reaches: on this computer or on
        // the user's own network, a page could make the app fetch the user's own services.
        private static bool IsPublic(Uri uri)
        {
            // Loopback names such as localhost are refused before any lookup.
            if (uri.IsLoopback) return false;
            IPAddress[] addresses;
            IPAddress literal;
            // A literal address is checked as it is; a name is resolved, and every address
            // it gives must be public.
            if (IPAddress.TryParse(uri.DnsSafeHost, out literal))
                addresses = new IPAddress[] { literal };
            else
            {
                // A name that doesn't resolve counts as not public.
                try { addresses = Dns.GetHostAddresses(uri.DnsSafeHost); }
                catch (Exception) { return false; }
            }
            // A lookup that returns no addresses also counts as not public.
            if (addresses.Length == 0) return false;
            foreach (IPAddress a in addresses)
                if (!IsPublic(a)) return false;
            return true;
        }

        private static bool IsPublic(IPAddress a)
        {
            if (IPAddress.IsLoopback(a)) return false;            // 127.0.0.1, ::1
            if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                if (a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || a.IsIPv6Multicast) return false;
                if (a.Equals(IPAddress.IPv6Any)) return false;     // ::
                // Unique local addresses.
                byte[] x = a.GetAddressBytes();
                if ((x[0] & 0xFE) == 0xFC) return false;           // fc00::/7, fd00::/8
                // An IPv4-mapped address is judged by its IPv4 part.
                bool mapped = true;
                for (int i = 0; i < 10; i++) if (x[i] != 0) { mapped = false; break; }
                if (mapped && x[10] == 0xFF && x[11] == 0xFF)
                    return IsPublic(new IPAddress(new byte[]
                        { x[12], x[13], x[14], x[15] }));
                return true;                                       // any other global address
            }
            byte[] b = a.GetAddressBytes();
            // Refuses 0.x.x.x, 10.x.x.x and 127.x.x.x.
            if (b[0] == 0 || b[0] == 10 || b[0] == 127) return false;
            if (b[0] == 169 && b[1] == 254) return false;          // link-local, APIPA
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
            if (b[0] == 192 && b[1] == 168) return false;
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false; // shared (CGN)
            if (b[0] >= 224) return false;                         // multicast, reserved
            return true;
        }

        // A photo ZENVETOR saved itself.  Only those are ever deleted, and only when a
        // setting that pointed at them changes.
        public static bool IsOurs(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return false;
                // The trailing backslash stops a sibling such as "photos-old" from matching as a
                // prefix, and GetFullPath resolves "..", so a path that climbs out of the folder
                // fails.
                string root = Path.GetFullPath(Dir).TrimEnd('\\') + "\\";
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    && Path.GetFileName(full).StartsWith("web-", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        // Every saved photo the settings used before and no longer use has its file removed.
        public static void DeleteRemoved(Settings before, Settings after)
        {
            // With either side missing, nothing is deleted.
            if (before == null || after == null) return;
            // Paths are compared as strings, ignoring case.
            HashSet<string> kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (after.photos != null)
                foreach (string p in after.photos) if (p != null) kept.Add(p);
            List<string> dropped = new List<string>();
            if (before.photos != null)
                dropped.AddRange(before.photos);
            foreach (string p in dropped)
            {
                // Files still listed in the new settings, and files outside the folder or without
                // the prefix, are never touched.
                if (p == null || kept.Contains(p) || !IsOurs(p)) continue;
                // A failed delete, such as a file in use, is ignored so the remaining paths are
                // still handled.
                try { if (File.Exists(p)) File.Delete(p); }
                catch (Exception) { }
            }
        }

        private static Result Fail(string why)
        {
            return new Result { Error = why };
        }
    }
}
