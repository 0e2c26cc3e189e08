/*
 * Keeps an in-memory list of signed content packs loaded from a packs folder. Install and Remove
 * change that folder and then reload the list, and RefreshStarters updates it on disk. Every pack
 * passes through ReadCapped and then ParseAndVerify, which splits the text into a header, a
 * payload and a signature, checks the signature and deserializes the JSON payload. Load also
 * writes each pack's embedded images into a per-pack folder. Selection, ownership and phrase
 * switches live on the Settings passed in, and the query methods combine them with the loaded list
 * to produce the phrases, image paths and shop entries the UI receives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Zenvetor
{
    // A text pack: one file holding any number of phrases and/or images, free or
    // sold, named and art included. The signature is verified here against the
    // owner key, and phrases are only ever displayed, never run or injected, so
    // even a forged pack can at worst show text.
    public class PackManifest
    {
        public string id, name, artist, productId;       // productId: shop entry
        public List<string> bundleProductIds;            // product ids that unlock this pack
        public bool free;                                // true = everyone gets it
        public List<string> phrases;                     // text, displayed on the cards
        public List<PackImage> images;                   // named pictures (pngB64), extracted beside the pack
        public List<PackBeat> beats;                     // named beats riding along
        public string artworkPngB64;                     // pack art for the shop
        /// <summary>
        /// ExtractAssets always replaces this with a fresh list when a pack is loaded.
        /// </summary>
        [ScriptIgnore] public List<string> imagePaths;   // extracted file paths, filled at load (non-empty image files)
    }
    public class PackImage { public string name, pngB64; }
    /// <summary>
    /// carrier and beat are frequencies in Hz and are compared with tolerances in OwnsBeat.
    /// </summary>
    public class PackBeat { public string name; public double carrier, beat; }

    public static class PackStore
    {
        /// <summary>
        /// When false, Load empties the list and every entry point returns early, returns nothing
        /// or reports that packs are unavailable.
        /// </summary>
        public static readonly bool Enabled = true;   // true: packs active

        /// <summary>
        /// Load clears and refills this same list object, so callers holding All see every reload.
        /// </summary>
        private static readonly List<PackManifest> _packs = new List<PackManifest>();
        public static IList<PackManifest> All { get { return _packs; } }

        private static string PacksDir { get { return Path.Combine(Store.Dir, "packs"); } }

        // Keep the bundled starter packs current with the installed exe.
        //
        // RefreshStarters copies each bundled free starter over the installed
        // one ONLY when the file exists and differs: we update what's there,
        // never install what isn't, and never touch paid packs.
        public static void RefreshStarters(string uiDir)
        {
            if (!Enabled) return;
            try
            {
                string src = Path.Combine(uiDir, "starter-packs");
                if (!Directory.Exists(src) || !Directory.Exists(PacksDir)) return;
                foreach (string f in Directory.GetFiles(src, "*.somotepack"))
                {
                    // Both sides are trimmed before comparing and writing, so trailing whitespace
                    // alone never counts as a difference.
                    string txt = ReadCapped(f).Trim();
                    PackManifest m = ParseAndVerify(txt);
                    // Paid packs, files that fail verification and ids that reduce to nothing are
                    // skipped.
                    if (m == null || !m.free || SafeId(m.id).Length == 0) continue;
                    string dest = Path.Combine(PacksDir, SafeId(m.id) + ".somotepack");
                    if (!File.Exists(dest)) continue;           // not installed -> leave it
                    if (ReadCapped(dest).Trim() == txt) continue; // already current
                    File.WriteAllText(dest, txt);
                }
            }
            catch (Exception) { }
        }

        // Free starter packs bundled in starter-packs\, listed by real id and
        // name so the Packs tab can offer them as one-tap installs. Cached after
        // the first read.
        static List<Dictionary<string, object>> _starters;
        /// <summary>
        /// Once filled, the cache is never cleared, so later calls do not pick up starter files
        /// added while the program runs.
        /// </summary>
        public static List<Dictionary<string, object>> StarterList(string uiDir)
        {
            if (_starters != null) return _starters;
            var results = new List<Dictionary<string, object>>();
            try
            {
                string src = Path.Combine(uiDir, "starter-packs");
                if (Directory.Exists(src))
                {
                    foreach (string f in Directory.GetFiles(src, "*.somotepack"))
                    {
                        PackManifest m = ParseAndVerify(ReadCapped(f));
                        if (m == null || !m.free || SafeId(m.id).Length == 0) continue;
                        // A file whose name doesn't match the id it claims is
                        // not listed under that id.
                        if (!string.Equals(Path.GetFileNameWithoutExtension(f), SafeId(m.id),
                                           StringComparison.OrdinalIgnoreCase)) continue;
                        var e = new Dictionary<string, object>();
                        e["id"] = m.id; e["name"] = m.name;
                        // count is the pack's total number of phrases and ignores per-phrase
                        // switches.
                        e["count"] = m.phrases == null ? 0 : m.phrases.Count;
                        results.Add(e);
                    }
                }
            }
            catch (Exception) { }
            // An empty or failed scan is cached too.
            _starters = results;
            return results;
        }
        // Path of a bundled starter pack by its id, or null.
        public static string StarterPath(string uiDir, string id)
        {
            // This is the same reduction used on install, so a requested id like "../x" becomes
            // "x" and can only name a file directly inside starter-packs.
            string safe = SafeId(id);
            if (safe.Length == 0) return null;
            string p = Path.Combine(uiDir, "starter-packs", safe + ".somotepack");
            return File.Exists(p) ? p : null;
        }
        // The pack's id becomes part of a file path, so reduce it to a bare name.
        private static string SafeId(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            var sb = new StringBuilder();
            // Only letters, digits, hyphen and underscore survive, and char.IsLetterOrDigit also
            // accepts non-Latin letters; "calm pack!" becomes "calmpack".
            foreach (char c in id) if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
            string result = sb.ToString();
            // The result is cut at 64 characters, so two ids that share their first 64 kept
            // characters map to the same file.
            return result.Length > 64 ? result.Substring(0, 64) : result;
        }

        public static void Load()
        {
            // The list is cleared before the Enabled check, so a disabled store always reports no
            // packs.
            _packs.Clear();
            if (!Enabled) return;
            try
            {
                if (!Directory.Exists(PacksDir)) return;
                foreach (string f in Directory.GetFiles(PacksDir, "*.somotepack"))
                {
                    // Files that fail verification are dropped without notice, and so is a file
                    // that throws, such as at ReadCapped's size limit; the scan goes on.
                    try
                    {
                        PackManifest m = ParseAndVerify(ReadCapped(f));
                        // Find returns the first loaded pack with a given id.
                        if (m != null) { ExtractAssets(m); _packs.Add(m); }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        // Pack images are shown by file path, so the embedded PNGs are written
        // beside the pack once and referenced from there.
        private static void ExtractAssets(PackManifest m)
        {
            m.imagePaths = new List<string>();
            try
            {
                if (m.images == null || m.images.Count == 0) return;
                string dir = Path.Combine(PacksDir, SafeId(m.id));
                if (SafeId(m.id).Length == 0) return;
                Directory.CreateDirectory(dir);
                var used = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < m.images.Count; i++)
                {
                    if (string.IsNullOrEmpty(m.images[i].pngB64)) continue;
                    // File name only — the pack name can never carry a path.
                    string file = SanitizeFile(m.images[i].name);
                    // A missing name, or one stripped to nothing, falls back to image1, image2 and
                    // so on by position.
                    if (string.IsNullOrEmpty(file)) file = "image" + (i + 1);
                    if (!file.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) file += ".png";
                    // Name clashes are found case-insensitively and resolved by prefixing the
                    // 1-based index, so a second "Sun.png" at index 2 becomes "3-Sun.png".
                    if (used.Contains(file)) file = (i + 1) + "-" + file;
                    used.Add(file);
                    string path = Path.Combine(dir, file);
                    // The file is written only when absent, so reloading does not rewrite images
                    // that are already there.
                    if (!File.Exists(path)) File.WriteAllBytes(path, Convert.FromBase64String(m.images[i].pngB64));
                    // The path is listed whether the file was just written or already existed.
                    m.imagePaths.Add(path);
                }
            }
            catch (Exception) { }
        }

        // ---- owned-store: install / remove ----
        public static PackManifest Install(string sourcePath, out string error)
        {
            error = "";
            if (!Enabled) { error = "Packs aren’t available yet."; return null; }
            try
            {
                // The raw text is verified, but the trimmed text is stored under the reduced id,
                // so the stored file name comes from the signed payload rather than from the
                // source file's name.
                string text = ReadCapped(sourcePath);
                PackManifest m = ParseAndVerify(text);
                if (m == null || string.IsNullOrEmpty(m.id) || SafeId(m.id).Length == 0)
                { error = "That file isn’t a valid ZENVETOR pack (or it has been modified)."; return null; }
                Directory.CreateDirectory(PacksDir);
                // An update's images replace the old ones, since ExtractAssets skips files that
                // already exist.
                string assets = FolderFor(m.id);
                if (assets != null) Directory.Delete(assets, true);
                File.WriteAllText(Path.Combine(PacksDir, SafeId(m.id) + ".somotepack"), text.Trim());
                // The reload makes the new pack visible and extracts its images; the returned
                // manifest is the one parsed here, not the instance held in the list.
                Load();
                return m;
            }
            catch (Exception) { error = "Couldn’t read that file."; return null; }
        }

        public static void Remove(string id)
        {
            try
            {
                string safe = SafeId(id);
                if (safe.Length == 0) return;
                string p = Path.Combine(PacksDir, safe + ".somotepack");
                if (File.Exists(p)) File.Delete(p);
                string asDir = Path.Combine(PacksDir, safe);      // extracted pack assets
                // Deleting the extracted folder as well means a reinstall writes fresh images,
                // since ExtractAssets skips files that already exist.
                if (Directory.Exists(asDir)) Directory.Delete(asDir, true);
            }
            catch (Exception) { }
            // The reload runs even when deletion failed.
            Load();
        }

        public static bool IsOwned(Settings s, PackManifest m)
        {
            if (m.free) return true;
            // A paid pack counts as owned only when its exact id is in the settings' addons.
            return s != null && s.addons != null && s.addons.Contains(m.id);
        }

        // Safe character set for pack-supplied file names.
        static string SanitizeFile(string s)
        {
            if (s == null) return "";
            var sb = new StringBuilder();
            foreach (char c in s)
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' || c == ' ') sb.Append(c);
            return sb.ToString().Trim();
        }

        // Where a pack's image files live, if extracted.
        public static string FolderFor(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            try
            {
                string safe = SafeId(id);
                if (safe.Length == 0) return null;
                string dir = Path.Combine(PacksDir, safe);
                return Directory.Exists(dir) ? dir : null;
            }
            catch (Exception) { return null; }
        }

        private static PackManifest Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Matches the raw id with ordinal, case-sensitive equality, not the reduced id used
            // for file names.
            foreach (var m in _packs) if (m.id == id) return m;
            return null;
        }

        // Per-pack phrase selection: each pack's phrases show only if that pack
        // is selected, and within it, each phrase can be switched off on its own.
        // Keys are pack id + the phrase's index in the pack.
        public static string PhraseKey(string packId, int index)
        {
            // Invariant formatting keeps keys stable across cultures: pack "calm" at index 3 gives
            // "calm|3".
            return packId + "|" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        public static bool IsSelected(Settings s, string id)
        {
            return s != null && s.selectedPacks != null && s.selectedPacks.Contains(id);
        }
        private static List<PackManifest> Selected(Settings s)
        {
            var r = new List<PackManifest>();
            if (!Enabled || s == null || s.selectedPacks == null) return r;
            // The order follows the settings' list, and ids that are unknown, not installed or not
            // owned are skipped.
            foreach (var id in s.selectedPacks)
            {
                var m = Find(id);
                if (m != null && IsOwned(s, m)) r.Add(m);
            }
            return r;
        }
        public static List<string> GetSelectedPhrases(Settings s)
        {
            var r = new List<string>();
            foreach (var m in Selected(s))
            {
                if (m.phrases == null) continue;
                for (int i = 0; i < m.phrases.Count; i++)
                    if (s.packPhrasesOff == null || !s.packPhrasesOff.Contains(PhraseKey(m.id, i)))
                        r.Add(m.phrases[i]);
            }
            return r;
        }
        // How many of this pack's phrases are actually switched on —
        // drives the shop's "N of M" within a selected pack.
        public static int SelectedPhraseCount(Settings s, PackManifest m)
        {
            // A pack that is not selected reports 0 even if all its phrases are switched on.
            if (m == null || m.phrases == null || !IsSelected(s, m.id)) return 0;
            int n = 0;
            for (int i = 0; i < m.phrases.Count; i++)
                if (s.packPhrasesOff == null || !s.packPhrasesOff.Contains(PhraseKey(m.id, i))) n++;
            return n;
        }
        // Every extracted image file from the SELECTED owned packs, in pack
        // order — the pack-card art pool.
        public static List<string> GetSelectedImagePaths(Settings s)
        {
            var r = new List<string>();
            foreach (var m in Selected(s))
                if (m.imagePaths != null) r.AddRange(m.imagePaths);
            return r;
        }

        // True when an installed, owned pack brings a beat with this exact musical
        // identity (carrier Hz, beat Hz). Access is pack ownership.
        public static bool OwnsBeat(Settings s, double carrier, double beat)
        {
            // Here a pack only needs to be owned, not selected. A beat matches within 0.5 Hz on
            // the carrier and 0.05 Hz on the beat, so 200.3 and 10.02 match a stored 200 and 10.
            if (!Enabled) return false;
            foreach (var m in _packs)
            {
                if (!IsOwned(s, m) || m.beats == null) continue;
                foreach (var b in m.beats)
                    if (Math.Abs(b.carrier - carrier) < 0.5 && Math.Abs(b.beat - beat) < 0.05) return true;
            }
            return false;
        }

        // Flat list for the shop/library UI. Phrases, images and beats are
        // included only for OWNED packs; locked ones carry a small preview instead.
        public static List<Dictionary<string, object>> UiList(Settings s)
        {
            var r = new List<Dictionary<string, object>>();
            foreach (var m in _packs)
            {
                bool owned = IsOwned(s, m);
                var e = new Dictionary<string, object>();
                e["id"] = m.id;
                e["name"] = m.name;
                e["artist"] = m.artist;
                e["owned"] = owned;
                e["free"] = m.free;
                e["count"] = m.phrases == null ? 0 : m.phrases.Count;
                e["imageCount"] = m.images == null ? 0 : m.images.Count;
                // Art is sent as a data URI ready to use as an image source; a pack without art
                // gets an empty string.
                e["art"] = string.IsNullOrEmpty(m.artworkPngB64) ? "" : "data:image/png;base64," + m.artworkPngB64;
                if (owned) {
                    e["phrases"] = m.phrases;
                    e["imagePaths"] = m.imagePaths ?? new List<string>();
                    // Owned packs also list their beats.
                    var bl = new List<Dictionary<string, object>>();
                    if (m.beats != null) foreach (var b in m.beats) {
                        var bd = new Dictionary<string, object>();
                        bd["name"] = b.name; bd["carrier"] = b.carrier; bd["beat"] = b.beat;
                        bl.Add(bd); }
                    e["beats"] = bl;
                }
                else if (m.phrases != null && m.phrases.Count > 0)
                    e["preview"] = string.Join(" · ", m.phrases.GetRange(0, Math.Min(2, m.phrases.Count)).ToArray());
                r.Add(e);
            }
            return r;
        }

        private static PackManifest ParseAndVerify(string text)
        {
            try
            {
                if (text == null) return null;
                // Exactly three dot-separated parts are expected, with the first equal to the
                // format header; any other shape yields null.
                string[] parts = text.Trim().Split('.');
                if (parts.Length != 3 || parts[0] != "SOMOTEPACK1") return null;
                byte[] payload = License.FromB64Url(parts[1]);
                byte[] signature = License.FromB64Url(parts[2]);
                // The payload is parsed only after its signature verifies.
                if (!License.VerifyOwnerSignature(payload, signature)) return null;
                var ser = new JavaScriptSerializer();
                ser.MaxJsonLength = int.MaxValue;   // real art and images — the default is far too small
                // The payload is read as UTF-8 JSON; malformed JSON throws, is caught and yields
                // null.
                return ser.Deserialize<PackManifest>(Encoding.UTF8.GetString(payload));
            }
            catch (Exception) { return null; }
        }

        // Size-capped read, so an oversized file is never buffered whole before
        // the signature check runs.
        private static string ReadCapped(string path)
        {
            var fi = new FileInfo(path);
            // The 25 MiB limit is checked against the file's length before anything is read, and
            // every caller's handler catches the throw.
            if (fi.Length > 25L * 1024 * 1024) throw new IOException("pack too large");
            return File.ReadAllText(path);
        }
    }
}
