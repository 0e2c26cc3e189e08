using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace Zenvetor
{
    // persistence: %APPDATA%\ZENVETOR\settings.json
    public static class Store
    {
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZENVETOR");
        static readonly string SettingsPath = Path.Combine(Dir, "settings.json");

        public const string AppVersion = "1.1.0"; // used for the health notice

        static readonly string[] FoundationsPhrases = new[] {
            "I am worthy of everything good",
            "I am enough as I am now",
            "I am receiving everything I want and better",
            "I am seen and loved deeply",
            "Creating my ideal life feels fun to me" };
        // the Foundations starters before the 1.2.3 pass — the migration matches these
        // to re-seed the current stock without touching an edited playlist
        static readonly string[] FoundationsPhrasesBefore123 = new[] {
            "I am seen and loved deeply",
            "Creating my ideal life feels fun to me",
            "I always achieve my goals",
            "I am easily maintaining my growth mindset",
            "I am making decisions that benefit my future" };

        const string DefaultJson = @"{
  ""playlists"": [
    { ""name"": ""Foundations"", ""builtin"": true, ""phrases"": [""I am worthy of everything good"", ""I am enough as I am now"", ""I am receiving everything I want and better"", ""I am seen and loved deeply"", ""Creating my ideal life feels fun to me""] }
  ],
  ""activePlaylist"": 0,
  ""activePack"": null,
  ""startersV2"": true,
  ""font"": ""Bodoni Moda"",
  ""size"": 76,
  ""opacity"": 55,
  ""frequency"": 6,
  ""flashLen"": 2.2,
  ""motion"": ""Flash"",
  ""textColor"": ""auto"",
  ""backing"": ""none"",
  ""addons"": [],
  ""photos"": [],
  ""photoOpacity"": 55,
  ""source"": ""both"",
  ""order"": ""seq"",
  ""posMode"": ""center"",
  ""posFixed"": ""tl"",
  ""wallStyle"": ""light"",
  ""wallLayout"": ""stack"",
  ""wallRotate"": false,
  ""wallEverySec"": 1800,
  ""wallOrder"": ""seq"",
  ""wallSource"": ""both"",
  ""wallPhotos"": [],
  ""screenMode"": ""primary"",
  ""screenIndex"": 0,
  ""soundOn"": false,
  ""soundMode"": ""binaural"",
  ""bilateralPreset"": ""drift"",
  ""bilateralRate"": 0.35,
  ""bilateralSound"": ""noise"",
  ""soundPreset"": ""alpha"",
  ""soundCarrier"": 240,
  ""soundBeat"": 10,
  ""soundVolume"": 40,
  ""soundTimer"": 0,
  ""voiceClips"": [],
  ""voiceOn"": false,
  ""voiceOrder"": ""seq"",
  ""voiceGap"": 4,
  ""voiceVolume"": 70,
  ""running"": true,
  ""healthAck"": false,
  ""healthAckVersion"": """",
  ""plan"": ""free"",
  ""licenseKey"": """",
  ""licenseEmail"": """",
  ""licenseChecked"": """"
}";

        /// True when the most recent save failed — the window reads this to say so.
        public static bool LastSaveFailed = false;

        /// <summary>
        /// The JSON to load. The profile folder can be redirected by the system,
        /// OneDrive, antivirus, and disk-full can truncate the file. So: try the main
        /// file, then the backup, and if both fail, hand back the defaults.
        /// </summary>
        public static string LoadRaw()
        {
            string[] sources = { SettingsPath, SettingsPath + ".bak" };
            foreach (string src in sources)
            {
                try
                {
                    if (!File.Exists(src)) continue;
                    string raw = File.ReadAllText(src);
                    if (Parseable(raw)) return raw;
                }
                catch (Exception) { }
            }
            return DefaultJson;
        }

        static bool Parseable(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return false;
            try { return new JavaScriptSerializer().Deserialize<Settings>(json) != null; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Write the settings safely: to a temp file first, then swap it in, keeping the
        /// previous copy as settings.json.bak. A crash or power cut in the middle leaves
        /// either the old file or the new one — never a half-written settings.json.
        /// </summary>
        public static void SaveRaw(string json)
        {
            string tmp = SettingsPath + ".tmp";
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(tmp, json);
                if (File.Exists(SettingsPath))
                    File.Replace(tmp, SettingsPath, SettingsPath + ".bak", true);
                else
                    File.Move(tmp, SettingsPath);
                LastSaveFailed = false;
            }
            catch (Exception)
            {
                // Fall back to a crash-tolerant direct write rather than losing the data.
                // The .bak call stands alone: a failure while KEEPING the last good copy
                // must never make this report a failed save when the write below succeeds.
                try
                {
                    try { if (File.Exists(SettingsPath)) File.Copy(SettingsPath, SettingsPath + ".bak", true); }
                    catch (Exception) { }
                    File.WriteAllText(SettingsPath, json);
                    LastSaveFailed = false;
                }
                catch (Exception) { LastSaveFailed = true; }
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); }
                catch (Exception) { }
            }
        }

        public static Settings Parse(string json)
        {
            try
            {
                var ser = new JavaScriptSerializer();
                var s = ser.Deserialize<Settings>(json);
                if (s != null) return Migrate(s, json);
            }
            catch (Exception) { }
            return new JavaScriptSerializer().Deserialize<Settings>(DefaultJson);
        }

        static Settings Migrate(Settings s, string json)
        {
            if (s.source == null) s.source = "both";
            if (s.order == null) s.order = "seq";
            if (s.posMode == null) s.posMode = "center";
            if (s.posFixed == null) s.posFixed = "tl";
            if (s.addons == null) s.addons = new List<string>();
            if (s.revokedSerials == null) s.revokedSerials = new List<string>();
            if (s.revokedChecked == null) s.revokedChecked = "";
            if (s.plusOff) s.plan = "free"; // migrate the old flag
            if (s.photosOff == null) s.photosOff = new List<string>();
            if (s.wallPhotosOff == null) s.wallPhotosOff = new List<string>();
            if (s.packPhrasesOff == null) s.packPhrasesOff = new List<string>();
            // 1.2.3: packs stack — migrate the old single activePack into the new list
            if (s.selectedPacks == null)
            {
                s.selectedPacks = new List<string>();
                if (!string.IsNullOrEmpty(s.activePack)) { s.selectedPacks.Add(s.activePack); s.playlistOff = true; }
            }
            s.activePack = null; // gone for good — starters are ordinary playlists now
            if (s.backing == "plate") s.backing = "card"; // migrate the old setting name
            if (s.backing == null) s.backing = "none";
            if (s.holdActive) { s.running = s.holdRunning; s.holdActive = false; s.holdRunning = false; }
            if (s.wallOrder == null) s.wallOrder = "seq";
            if (s.wallSource == null) s.wallSource = "both";
            if (s.wallPhotos == null) s.wallPhotos = new List<string>();
            if (s.wallEverySec < 2) s.wallEverySec = s.wallEvery >= 1 ? s.wallEvery * 60 : 1800;
            if (json.IndexOf("\"photoOpacity\"", StringComparison.Ordinal) < 0) s.photoOpacity = 55;
            if (s.screenMode == null) { s.screenMode = "primary"; s.screenIndex = 0; }
            if (s.healthAckVersion != AppVersion) s.healthAck = false; // re-show notice each version
            // 1.2.3 rebrand: carry the old Wealth starter to its new name
            if (s.playlists != null)
                foreach (var p in s.playlists)
                    if (p != null && p.builtin && p.name == "Wealth") p.name = "Affluence";
            // 1.2.3: re-seed the new Foundations starters, but only into a Foundations
            // that still holds the pre-1.2.3 stock — one the member edited is left alone.
            if (s.playlists != null)
                foreach (var p in s.playlists)
                    if (p != null && p.builtin && p.name == "Foundations"
                        && SamePhrases(p.phrases, FoundationsPhrasesBefore123))
                        p.phrases = new List<string>(FoundationsPhrases);
            // 1.1.x: presets sat on top of opacity/flashLen/frequency. In 1.2.x the
            // three sliders are the single source of truth, so a stale preset has to
            // be dissolved exactly once — restoring the look it was captured from.
            if (s.preset != null)
            {
                if (s.prePreset != null) { s.opacity = s.prePreset.opacity; s.flashLen = s.prePreset.flashLen; s.frequency = s.prePreset.frequency; }
                else { s.opacity = 55; s.flashLen = 2.2; s.frequency = 6; }
                s.preset = null;
            }
            s.prePreset = null;
            if (s.motion == "Still") s.motion = "Flash"; // Still was removed
            SeedStarterPlaylists(s);
            // 1.2.3: selections must point at phrases that still exist
            if (s.playlists != null)
                foreach (Playlist p in s.playlists)
                    if (p != null && p.phrasesOff != null) p.phrasesOff.RemoveAll(t => t == null || p.phrases == null || !p.phrases.Contains(t));
            // The free plan always keeps a starter playlist: when none is left,
            // Foundations is put back at the top.
            if (!s.IsPlus && s.playlists != null)
            {
                bool has = false; foreach (var p in s.playlists) if (p != null && p.builtin) { has = true; break; }
                if (!has)
                {
                    var fp = new Playlist { name = "Foundations", builtin = true, phrases = new List<string>(FoundationsPhrases) };
                    s.playlists.Insert(0, fp);
                    if (s.activePlaylist >= 0) s.activePlaylist++;
                }
            }
            if (s.soundMode == null) { s.soundMode = "binaural"; s.bilateralPreset = "drift"; s.bilateralRate = 0.35; s.bilateralSound = "noise"; }
            if (s.voiceClips == null) s.voiceClips = new List<VoiceClip>();
            if (s.voiceOrder == null) { s.voiceOrder = "seq"; s.voiceGap = 4; s.voiceVolume = 70; }
            if (s.soundPreset == null) { s.soundPreset = "alpha"; s.soundCarrier = 240; s.soundBeat = 10; s.soundVolume = 40; s.soundTimer = 0; s.soundOn = false; }
            return s;
        }

        /// <summary>
        /// Seed the starter playlists, once (startersV2 gates it).
        /// </summary>
        static void SeedStarterPlaylists(Settings s)
        {
            if (s.startersV2) return;
            if (s.playlists == null) s.playlists = new List<Playlist>();
            // 1.2.3 rebrand: rename the old starters in place, keeping the phrases a
            // user may have imported into them.
            foreach (Playlist p in s.playlists)
            {
                if (p == null || p.name == null) continue;
                if (p.name == "Emotional Wellness") p.name = "Wellness";
                else if (p.name == "Financial Success") p.name = "Affluence";
                else if (p.name == "Physical Health") p.name = "Health";
            }
            if (s.playlists.Count > 0 && s.playlists[0] != null) s.playlists[0].builtin = true;
            // Every starter carries the flag; only the ADD below is seed-once (via startersV2).
            foreach (Playlist p in s.playlists)
                if (p != null && (p.name == "Foundations" || p.name == "Health" || p.name == "Wellness" || p.name == "Affluence")) p.builtin = true;
            AddStarter(s, "Foundations", new List<string>(FoundationsPhrases));
            s.startersV2 = true;
        }

        /// <summary>True when have holds exactly the phrases want — count and each one.</summary>
        static bool SamePhrases(List<string> have, string[] want)
        {
            if (have == null || have.Count != want.Length) return false;
            foreach (string t in want) if (!have.Contains(t)) return false;
            return true;
        }

        static void AddStarter(Settings s, string name, List<string> phrases)
        {
            foreach (Playlist p in s.playlists)
                if (p != null && p.name == name) return;
            // Foundations is only added to an empty library.
            if (name == "Foundations" && s.playlists.Count > 0) return;
            s.playlists.Add(new Playlist { name = name, phrases = phrases, builtin = true });
        }

        public static string Serialize(Settings s)
        {
            var ser = new JavaScriptSerializer();
            return ser.Serialize(s);
        }
    }
}
