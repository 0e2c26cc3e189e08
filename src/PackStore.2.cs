using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Path = System.IO.Path;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Zenvetor {
public static class PackStore {
    // Master switch for creator packs: when off, the catalog is hidden and no pack is parsed.
    public static readonly bool Enabled = true;

    private static string PacksDir => Path.Combine(Store.Dir, "packs");
    private static readonly List<PackManifest> _packs = new List<PackManifest>();
    public static IList<PackManifest> All { get { return _packs; } }

    /// Scans packs/ for .somotepack files and keeps every one that verifies. Anything that
    /// doesn't verify is just ignored.
    public static void Load() {
        _packs.Clear();
        if (!Enabled) return; // catalog hidden: don't even parse installed packs yet
        try {
            if (!Directory.Exists(PacksDir)) return;
            foreach (string f in Directory.GetFiles(PacksDir, "*.somotepack")) {
                try { // one unreadable or oversized file is skipped, not the rest of the scan
                    PackManifest m = ParseAndVerify(ReadCapped(f));
                    if (m != null) { ExtractAssets(m); _packs.Add(m); }
                } catch { }
            }
        } catch { }
    }

    /// Pull a pack's image PNGs out to disk (packs/&lt;id&gt;/) so the UI can show and play them.
    /// Files are named after the image and listed in manifest order, so palette positions match.
    private static void ExtractAssets(PackManifest m) {
        m.imagePaths = new List<string>();
        try {
            if (m.images == null || m.images.Count == 0) return;
            string safe = SafeId(m.id);
            if (safe.Length == 0) return;
            string dir = Path.Combine(PacksDir, safe);
            Directory.CreateDirectory(dir);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < m.images.Count; i++) {
                if (string.IsNullOrEmpty(m.images[i].pngB64)) continue;
                string fileName = SanitizeFile(m.images[i].name);
                if (string.IsNullOrEmpty(fileName)) fileName = "image" + (i + 1);
                if (!fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) fileName += ".png";
                if (used.Contains(fileName)) fileName = (i + 1) + "-" + fileName;
                used.Add(fileName);
                string path = Path.Combine(dir, fileName);
                if (!File.Exists(path)) File.WriteAllBytes(path, Convert.FromBase64String(m.images[i].pngB64));
                m.imagePaths.Add(path);
            }
        } catch { /* an unreadable image just won't show */ }
    }

    /// Copy a user-supplied .somotepack into packs/ and re-parse.
    public static PackManifest Install(string sourcePath, out string error) {
        error = "";
        if (!Enabled) { error = "Creator packs aren’t available yet."; return null; }
        try {
            string text = ReadCapped(sourcePath);
            PackManifest m = ParseAndVerify(text);
            if (m == null || string.IsNullOrEmpty(m.id) || SafeId(m.id).Length == 0) { error = "That file isn’t a valid ZENVETOR pack (or it has been modified)."; return null; }
            Directory.CreateDirectory(PacksDir);
            string assets = FolderFor(m.id); // an update's images replace the old ones
            if (assets != null) Directory.Delete(assets, true);
            File.WriteAllText(Path.Combine(PacksDir, SafeId(m.id) + ".somotepack"), text.Trim());
            Load();
            return m;
        } catch { error = "Couldn’t read that file."; return null; }
    }

    public static void Remove(string id) {
        try {
            string safe = SafeId(id);
            if (safe.Length == 0) return;
            string f = Path.Combine(PacksDir, safe + ".somotepack");
            if (File.Exists(f)) File.Delete(f);
            string dir = Path.Combine(PacksDir, safe);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        } catch { /* stubborn file: the next Load() just won't show it as owned */ }
        Load();
    }

    /// Free packs are always owned; anything else has to be in settings.addons.
    public static bool IsOwned(Settings s, PackManifest m) {
        if (m.free) return true;
        return s != null && s.addons != null && s.addons.Contains(m.id);
    }

    /// Keep only characters that are safe in a file name — one clean definition for every pack path,
    /// so install / folder lookup can never disagree (or be tricked with ../ etc.).
    private static string SafeId(string id) {
        if (string.IsNullOrEmpty(id)) return "";
        var sb = new StringBuilder();
        foreach (char ch in id) if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') sb.Append(ch);
        string s = sb.ToString();
        return s.Length > 64 ? s.Substring(0, 64) : s;
    }

    /// Keep only characters that are safe in an image file name (no path separators).
    private static string SanitizeFile(string s) {
        if (s == null) return "";
        var sb = new StringBuilder();
        foreach (char ch in s) if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '.' || ch == ' ') sb.Append(ch);
        return sb.ToString().Trim();
    }

    /// Folder where a pack's bundled assets are extracted.
    public static string FolderFor(string id) {
        if (string.IsNullOrEmpty(id)) return null;
        try { string safe = SafeId(id); if (safe.Length == 0) return null; string d = Path.Combine(PacksDir, safe); return Directory.Exists(d) ? d : null; }
        catch { return null; }
    }

    private static PackManifest Find(string id) {
        if (string.IsNullOrEmpty(id)) return null;
        foreach (PackManifest m in _packs) if (m.id == id) return m;
        return null;
    }

    /// Namespaced key for per-phrase excludes ("<packId>|<index>") — colliding across packs would
    /// otherwise share an exclusion.
    public static string PhraseKey(string packId, int index) {
        return packId + "|" + index.ToString(CultureInfo.InvariantCulture);
    }

    /// Is this pack chosen as a palette SOURCE?
    public static bool IsSelected(Settings s, string id) {
        return s != null && s.selectedPacks != null && s.selectedPacks.Contains(id);
    }

    private static List<PackManifest> Selected(Settings s) {
        var r = new List<PackManifest>();
        if (!Enabled || s == null || s.selectedPacks == null) return r; // catalog hidden: no pack content
        foreach (string id in s.selectedPacks) { PackManifest m = Find(id); if (m != null && IsOwned(s, m)) r.Add(m); }
        return r;
    }

    /// Phrases from selected, owned packs — EXCLUDING any the user excluded — folded into the palette
    /// source. Not capped: the per-pack toggle is how you trim.
    public static List<string> GetSelectedPhrases(Settings s) {
        var r = new List<string>();
        foreach (PackManifest m in Selected(s)) {
            if (m.phrases == null) continue;
            for (int i = 0; i < m.phrases.Count; i++) {
                if (s.packPhrasesOff != null && s.packPhrasesOff.Contains(PhraseKey(m.id, i))) continue;
                r.Add(m.phrases[i]);
            }
        }
        return r;
    }

    /// How many of a pack's phrases are actually in the palette right now (count minus the excluded).
    public static int SelectedPhraseCount(Settings s, PackManifest m) {
        if (m == null || m.phrases == null || !IsSelected(s, m.id)) return 0;
        int n = 0;
        for (int i = 0; i < m.phrases.Count; i++)
            if (s.packPhrasesOff == null || !s.packPhrasesOff.Contains(PhraseKey(m.id, i))) n++;
        return n;
    }

    /// Absolute PNG paths for every extracted image in selected, owned packs (order follows the pack,
    /// so phrase and image palette positions stay aligned).
    public static List<string> GetSelectedImagePaths(Settings s) {
        var r = new List<string>();
        foreach (PackManifest m in Selected(s)) if (m.imagePaths != null) r.AddRange(m.imagePaths);
        return r;
    }

    /// Does an installed, owned pack include this beat?
    public static bool OwnsBeat(Settings s, double carrier, double beat) {
        if (!Enabled) return false; // catalog hidden: authorizes nothing yet
        foreach (PackManifest m in _packs) {
            if (!IsOwned(s, m) || m.beats == null) continue;
            foreach (PackBeat b in m.beats)
                if (Math.Abs(b.carrier - carrier) < 0.5 && Math.Abs(b.beat - beat) < 0.05) return true;
        }
        return false;
    }

    public static List<Dictionary<string, object>> UiList(Settings s) {
        var list = new List<Dictionary<string, object>>();
        foreach (PackManifest m in _packs) {
            bool owned = IsOwned(s, m);
            var d = new Dictionary<string, object>();
            d["id"] = m.id;
            d["name"] = m.name;
            d["artist"] = m.artist;
            d["owned"] = owned;
            d["free"] = m.free;
            d["count"] = m.phrases == null ? 0 : m.phrases.Count;
            d["imageCount"] = m.images == null ? 0 : m.images.Count;
            d["art"] = string.IsNullOrEmpty(m.artworkPngB64) ? "" : "data:image/png;base64," + m.artworkPngB64;
            if (owned) {
                d["phrases"] = m.phrases;                     // this pack's own words (for the expandable list)
                d["imagePaths"] = m.imagePaths ?? new List<string>(); // extracted PNGs for the image gallery
                var bl = new List<Dictionary<string, object>>();
                if (m.beats != null) foreach (PackBeat b in m.beats) {
                    var o = new Dictionary<string, object>();
                    o["name"] = b.name; o["carrier"] = b.carrier; o["beat"] = b.beat; bl.Add(o);
                }
                d["beats"] = bl;
            } else if (m.phrases != null && m.phrases.Count > 0) {
                d["preview"] = string.Join(" · ", m.phrases.GetRange(0, Math.Min(2, m.phrases.Count)).ToArray());
            }
            list.Add(d);
        }
        return list;
    }

    // ----- SOMOTEPACK1.PAYLOAD.SIGNATURE, signed with the owner's key -----
    private static PackManifest ParseAndVerify(string text) {
        try {
            if (text == null) return null;
            string[] p = text.Trim().Split('.');
            if (p.Length != 3 || p[0] != "SOMOTEPACK1") return null;
            byte[] body = License.FromB64Url(p[1]), sig = License.FromB64Url(p[2]);
            if (!License.VerifyOwnerSignature(body, sig)) return null;
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; // packs carry PNGs; no phrase-only cap
            return js.Deserialize<PackManifest>(Encoding.UTF8.GetString(body));
        } catch { return null; }
    }

    // Refuse pack files over 25 MB.
    private static string ReadCapped(string path) {
        FileInfo fi = new FileInfo(path);
        if (fi.Length > 26214400L) throw new IOException("pack too large");
        return File.ReadAllText(path);
    }
}
}
