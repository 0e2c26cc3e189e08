/*
 * Reads and writes the settings object as one JSON file in the roaming folder, with a .bak copy
 * kept by each save and a built-in document for first launch. Loading runs LoadRaw and then Parse
 * or TryParse: raw text from the main file, else the backup, else DefaultJson, then deserialising,
 * Migrate, a null-shape check and a trial serialisation. Migrate runs on every parse and rewrites
 * old, missing or hand-edited values in place, starter playlists included, so its steps depend on
 * their order. Saving goes through SaveRaw's temp-file swap, and a review build moves all folders
 * under its own root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

// Settings as one small JSON file — legible to anyone who wants to look under the hood.
// Presets move between machines with a plain copy: nothing is bound to one computer.
namespace Zenvetor
{
    public static partial class Store
    {
        /// <summary>
        /// Used both as the serializer's MaxJsonLength and as TryParse's character limit, so text
        /// over 8 MiB (8,388,608 characters) is refused before deserialising.
        /// </summary>
        public const int MaxSettingsJsonLength = 8 * 1024 * 1024;

        /// <summary>
        /// A new serializer per call, each carrying the same length cap.
        /// </summary>
        static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = MaxSettingsJsonLength };
        }

        /// <summary>
        /// Migrate compares healthAckVersion with this string, so changing it clears every saved
        /// health acknowledgement on the next load.
        /// </summary>
        public const string AppVersion = "1.3.0";

        // A hidden review build keeps your real session separate automatically.
        public static readonly string ReviewRoot = Environment.GetEnvironmentVariable("ZENVETOR_REVIEW_DATA")
            ?? (string.Equals(AppDomain.CurrentDomain.FriendlyName, "ZenvetorReview.exe",
                StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReviewData") : null);
        /// <summary>
        /// ReviewRoot comes from the ZENVETOR_REVIEW_DATA environment variable or, when the running
        /// executable has the review name, a ReviewData folder beside it; any non-empty value makes
        /// this a review build.
        /// </summary>
        public static bool IsReview { get { return !string.IsNullOrEmpty(ReviewRoot); } }
        // Review-only access for testing a tester build without any key or account.
        public static bool ReviewPlusEnabled { get { return false; } }
        // A tag derived from the review root; empty outside a review build.
        public static string ReviewSuffix
        {
            get
            {
                // Hashing the upper-cased root gives one tag for paths that differ only in letter
                // case; the 12 hex characters are the first 6 bytes of the SHA-256.
                if (!IsReview) return "";
                using (var sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(ReviewRoot.ToUpperInvariant()));
                    return "_REVIEW_" + BitConverter.ToString(hash).Replace("-", "").Substring(0, 12);
                }
            }
        }
        /// <summary>
        /// A review build keeps machine-local and roaming data under its own root, so it never
        /// touches the normal per-user folders.
        /// </summary>
        public static readonly string LocalDir = IsReview
            ? Path.Combine(ReviewRoot, "Local")
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENVETOR");
        /// <summary>
        /// Holds settings.json, its .bak and .tmp siblings and the before-restore snapshots.
        /// </summary>
        public static readonly string Dir = IsReview
            ? Path.Combine(ReviewRoot, "Roaming")
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZENVETOR");
        static readonly string SettingsPath = Path.Combine(Dir, "settings.json");

        // Kept byte-for-byte: this is what a first launch means.
        const string DefaultJson = @"{
  ""playlists"": [
    { ""name"": ""Foundations"", ""builtin"": true, ""phrases"": [""I am resilient and always figure things out"", ""Every day, in every way, I am getting better and better"", ""I am receiving everything I want and better"", ""I am seen and loved deeply"", ""Creating my ideal life feels fun to me""] }
  ],
  ""activePlaylist"": 0,
  ""activePack"": null,
  ""startersV2"": true,
  ""font"": ""Bodoni Moda"",
  ""size"": 76,
  ""opacity"": 55,
  ""frequency"": 6,
  ""flashLen"": 2.2,
  ""flashFit"": false,
  ""flashWord"": 0.25,
  ""motion"": ""Flash"",
  ""textColor"": ""auto"",
  ""backing"": ""none"",
  ""backingStrength"": 60,
  ""addons"": [],
  ""photos"": [],
  ""photoOpacity"": 55,
  ""source"": ""both"",
  ""ratioPhrases"": 1,
  ""ratioPhotos"": 1,
  ""videos"": [],
  ""videosOff"": [],
  ""ratioVideos"": 1,
  ""videoRotOff"": false,
  ""videoMuted"": false,
  ""kalOn"": false,
  ""kalPalette"": ""ocean"",
  ""kalPace"": 1,
  ""kalSides"": 6,
  ""kalTimer"": false,
  ""kalMinutes"": 5,
  ""kalPlaylistDuring"": false,
  ""order"": ""seq"",
  ""posMode"": ""center"",
  ""posFixed"": ""tl"",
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
  ""trialPromoSeen"": false,
  ""firstRunDone"": false,
  ""subliminalCard"": true,
  ""affirmNotifyOn"": false,
  ""affirmFrom"": ""09:00"",
  ""affirmTo"": ""21:00"",
  ""affirmEvery"": 180,
  ""pausedReminderOff"": true,
  ""remindAfterMin"": 180,
  ""quietFrom"": ""22:00"",
  ""quietTo"": ""08:00"",
  ""notifySound"": ""bowl"",
  ""language"": """",
  ""plan"": ""free"",
  ""licenseKey"": """",
  ""licenseEmail"": """",
  ""licenseChecked"": """"
}";

        /// <summary>
        /// Returns text, not an object: the first of the main file and its backup that passes the
        /// full TryParse, else the built-in defaults. A file that is missing, unreadable or fails
        /// the check is skipped silently, and the caller still has to parse the returned string.
        /// </summary>
        public static string LoadRaw()
        {
            // Main file first; the backup is used only when the main one is absent or does not
            // parse.
            string[] paths = { SettingsPath, SettingsPath + ".bak" };
            foreach (string path in paths)
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    string json = File.ReadAllText(path);
                    if (Parseable(json)) return json;
                }
                catch (Exception)
                {
                }
            }
            // Reached on first launch and when both files are missing or broken, so a damaged pair
            // starts over from the defaults.
            return DefaultJson;
        }

        public static bool HasSavedSettings()
        {
            // Either copy counts; when the check itself throws, the answer is true so callers
            // treat the settings as existing.
            try { return File.Exists(SettingsPath) || File.Exists(SettingsPath + ".bak"); }
            catch (Exception) { return true; }   // can't tell — assume they are there
        }

        /// <summary>
        /// Valid here means the whole TryParse path, migration included, succeeds; the parsed
        /// object is discarded.
        /// </summary>
        static bool Parseable(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                Settings parsed;
                return TryParse(json, out parsed);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Set by every SaveRaw call: false after either write path lands, true only when both
        /// fail.
        /// </summary>
        public static bool LastSaveFailed;   // lets the operator be told when a save did not land

        /// <summary>
        /// Writes json to settings.json.tmp and swaps it in with File.Replace, which moves the
        /// previous file to .bak in the same step; the first save has nothing to replace and just
        /// renames the temp file. Any failure falls back to copying the current file to .bak and
        /// overwriting settings.json directly.
        /// </summary>
        public static void SaveRaw(string json)
        {
            string tmp = SettingsPath + ".tmp";
            try
            {
                Directory.CreateDirectory(Dir);
                // Writing the temp file first means a write that stops part-way leaves
                // settings.json whole.
                File.WriteAllText(tmp, json);
                // The true argument lets Replace go ahead when file metadata cannot be merged.
                if (File.Exists(SettingsPath))
                    File.Replace(tmp, SettingsPath, SettingsPath + ".bak", true);
                else
                    File.Move(tmp, SettingsPath);
                LastSaveFailed = false;
            }
            catch (Exception)
            {
                try
                {
                    try
                    {
                        // A failed backup copy is ignored so the direct write is still tried.
                        if (File.Exists(SettingsPath))
                            File.Copy(SettingsPath, SettingsPath + ".bak", true);
                    }
                    catch (Exception)
                    {
                    }
                    // This write is not atomic: if it stops part-way settings.json can be damaged,
                    // and LoadRaw then passes over it for the .bak copy.
                    File.WriteAllText(SettingsPath, json);
                    LastSaveFailed = false;
                }
                catch (Exception)
                {
                    LastSaveFailed = true;
                }
                finally
                {
                    // After a successful Replace or Move no temp file remains; this only clears
                    // one left by the failed attempt.
                    try
                    {
                        if (File.Exists(tmp))
                            File.Delete(tmp);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        // Accept only a usable, bounded Settings JSON document before it becomes backup-of-record.
        public static bool TryParse(string json, out Settings settings)
        {
            // Cleared first so every false return leaves settings null.
            settings = null;
            try
            {
                // Empty, whitespace-only or over-cap text fails without deserialising.
                if (string.IsNullOrWhiteSpace(json) || json.Length > MaxSettingsJsonLength)
                    return false;
                var parsed = Serializer().Deserialize<Settings>(json);
                if (parsed == null) return false;
                // Migrate gets the raw text too, because some of its defaults depend on whether a
                // key appears in the file at all.
                var migrated = Migrate(parsed, json);
                // After migration the playlist list, each playlist, each phrase list and each
                // phrase must be non-null; one null phrase fails the whole document rather than
                // being dropped.
                if (migrated.playlists == null || migrated.playlists.Exists(delegate (Playlist p)
                    { return p == null || p.phrases == null || p.phrases.Exists(delegate (string t)
                        { return t == null; }); }))
                    return false;
                // Serialising once proves the migrated object can be written back; an exception
                // here lands in the catch and fails the parse.
                Serializer().Serialize(migrated);
                settings = migrated;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Throwing form of TryParse for callers that must not go on with a half-read document.
        /// </summary>
        public static Settings Parse(string json)
        {
            Settings settings;
            if (!TryParse(json, out settings))
                throw new InvalidDataException("ZENVETOR could not read these settings. Existing content has been kept.");
            return settings;
        }

        /// <summary>
        /// Writes the current settings to a new before-restore file named with a UTC timestamp to
        /// the millisecond plus a GUID, so snapshots never share a name; returns false on any
        /// failure instead of throwing.
        /// </summary>
        public static bool PreserveBeforeRestore(Settings current)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                string path = Path.Combine(Dir, "before-restore-"
                    + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-"
                    + Guid.NewGuid().ToString("N") + ".json");
                byte[] bytes = Encoding.UTF8.GetBytes(Serialize(current));
                // CreateNew refuses to overwrite an existing file, and Flush(true) pushes the
                // bytes to disk before success is reported.
                using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The one allow-list every place that accepts HH:mm shares: clamping
        // a bad stored value must not depend on any caller remembering to.
        public static bool IsClock(string t)
        {
            DateTime unused;
            // Exactly five characters in 24-hour HH:mm: 07:30 and 23:59 pass, while 7:30, 24:00
            // and null fail.
            return t != null && t.Length == 5 &&
                   DateTime.TryParseExact(t, "HH:mm",
                       System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.None, out unused);
        }

        /// <summary>
        /// Order is ignored: the counts must be equal and every wanted phrase present, so a
        /// reordered but otherwise untouched seed still matches.
        /// </summary>
        static bool SamePhrases(List<string> have, string[] want)
        {
            if (have == null || have.Count != want.Length) return false;
            foreach (string t in want)
                if (!have.Contains(t)) return false;
            return true;
        }

        static void AddStarter(Settings s, string name, List<string> phrases)
        {
            // A playlist already carrying the name wins, and Foundations is only added into an
            // empty library.
            if (s.playlists.FindAll(delegate (Playlist p) { return p != null; })
                .Exists(delegate (Playlist p) { return p.name == name; })) return;
            if (name == "Foundations" && s.playlists.Count > 0) return;
            s.playlists.Add(new Playlist { name = name, phrases = phrases, builtin = true });
        }

        // Earlier builds seeded other starter lists under older names.
        // Migrate only those exact starter names; leave every altered list alone.
        static void SeedStarterPlaylists(Settings s)
        {
            // Runs once per settings file; startersV2 is saved as true afterwards, so renames and
            // built-in flags are not applied again to later edits.
            if (s.startersV2) return;
            if (s.playlists == null) s.playlists = new List<Playlist>();
            foreach (Playlist p in s.playlists)
            {
                if (p == null || p.name == null) continue;
                // Renames go by exact name only, so a list the user renamed is left alone.
                if (p.name == "Emotional Wellness") p.name = "Wellness";
                else if (p.name == "Financial Success") p.name = "Abundance";
                else if (p.name == "Physical Health") p.name = "Health";
            }
            // The first playlist is treated as the original starter and marked built-in whatever
            // its name.
            if (s.playlists.Count > 0 && s.playlists[0] != null) s.playlists[0].builtin = true;
            foreach (Playlist p in s.playlists)
                if (p != null && (p.name == "Foundations" || p.name == "Health" ||
                    p.name == "Wellness" || p.name == "Money" || p.name == "Abundance")) p.builtin = true;
            // With any playlist present AddStarter returns without adding, so only an empty
            // library gets the Foundations seed here.
            AddStarter(s, "Foundations", new List<string>(FoundationsPhrases));
            s.startersV2 = true;
        }

        // Upgrade old settings in place, so an update loses nothing.
        static Settings Migrate(Settings s, string json)
        {
            // Every parse, the built-in defaults included, runs all of these steps, and some rely
            // on earlier ones: plan is settled before the free-tier starter check, and the
            // Foundations rewrites run before the off-lists are trimmed against the phrases.
            if (s.source == null) s.source = "both";
            // Example: 0.2 becomes 0.5, while NaN is left unchanged.
            if (!double.IsNaN(s.frequency) && s.frequency < 0.5) s.frequency = 0.5;
            s.fastFlashAck = false;
            // The caps the settings pane enforces, applied where every load goes.
            s.ratioPhrases = Math.Max(1, Math.Min(5, s.ratioPhrases));
            s.ratioPhotos = Math.Max(1, Math.Min(5, s.ratioPhotos));
            s.ratioVideos = Math.Max(1, Math.Min(5, s.ratioVideos));
            if (s.videos == null) s.videos = new List<string>();
            if (string.IsNullOrEmpty(s.kalPalette)) s.kalPalette = "ocean";
            // A real clock or nothing. A custom range that fails this reads as 09:00-21:00.
            if (!IsClock(s.affirmFrom)) s.affirmFrom = "09:00";
            if (!IsClock(s.affirmTo)) s.affirmTo = "21:00";
            // Only the listed minute counts survive; 45, say, becomes 180.
            if (Array.IndexOf(Settings.AffirmEveryChoices, s.affirmEvery) < 0) s.affirmEvery = 180;
            // Anything other than bell, null included, becomes bowl.
            if (s.notifySound != "bell") s.notifySound = "bowl";
            // Unknown codes become the empty string, meaning follow the system language.
            if (!Lang.IsChoice(s.language)) s.language = "";   // unknown → match the system
            s.notice = Notice.Recheck(s.notice);
            if (!IsClock(s.quietFrom)) s.quietFrom = "22:00";
            if (!IsClock(s.quietTo)) s.quietTo = "08:00";
            // Out-of-range paces reset to 1 rather than clamping, so 7 becomes 1, not 4.
            if (s.kalPace < 1 || s.kalPace > 4) s.kalPace = 1;
            s.kalSides = Settings.NormalizeKaleidoscopeSides(s.kalSides);
            // Below 1 gets the default 5; above 999 is clamped to 999.
            if (s.kalMinutes < 1) s.kalMinutes = 5;
            if (s.kalMinutes > 999) s.kalMinutes = 999;
            if (s.videosOff == null) s.videosOff = new List<string>();
            if (s.videoClipVolume == null) s.videoClipVolume = new Dictionary<string, int>();
            if (s.videoClipMuted == null) s.videoClipMuted = new List<string>();
            // Safe fallbacks for missing or hand-edited values.
            if (s.order == null) s.order = "seq";
            if (s.posMode == null) s.posMode = "center";
            if (s.posFixed == null) s.posFixed = "tl";
            if (s.addons == null) s.addons = new List<string>();
            if (s.revokedSerials == null) s.revokedSerials = new List<string>();
            if (s.revokedChecked == null) s.revokedChecked = "";
            // A Plus key must not be silently switchable off by the Free toggle.
            if (s.plusOff)
            {
                // The switch is always cleared, and a stored license key sets plan back to plus;
                // without a key plan is left as found.
                s.plusOff = false;
                if (!string.IsNullOrEmpty(s.licenseKey)) s.plan = "plus";
            }
            if (s.photosOff == null) s.photosOff = new List<string>();
            if (s.packPhrasesOff == null) s.packPhrasesOff = new List<string>();
            // A file from before several packs could be chosen: its single activePack becomes the
            // only selected pack, and own playlists are switched off so the same phrases keep
            // playing.
            if (s.selectedPacks == null)
            {
                s.selectedPacks = new List<string>();
                if (!string.IsNullOrEmpty(s.activePack))
                {
                    s.selectedPacks.Add(s.activePack);
                    s.playlistOff = true;
                }
            }
            // Always cleared, so nothing reads activePack after load.
            s.activePack = null;
            // Plate became Card.
            if (s.backing == "plate") s.backing = "card";
            if (s.backing == null) s.backing = "none";
            // A settings file written before the strength dial has no such field;
            // it gets the default rather than 0.
            if (json.IndexOf("\"backingStrength\"", StringComparison.Ordinal) < 0)
                s.backingStrength = 60;
            // Held to 0…100 whether it came from the file or the default above.
            s.backingStrength = Math.Max(0, Math.Min(100, s.backingStrength));
            // A file written before the first-run card existed belongs to someone
            // who has already used the app.
            if (json.IndexOf("\"firstRunDone\"", StringComparison.Ordinal) < 0)
                s.firstRunDone = true;
            // Settings from before the subliminal card: values matching the old preset
            // get the card backing, and everyone starts with the card on.
            if (!s.subliminalCard)
            {
                // Exact matches only: size 48, opacity 80, frequency 7, flashLen within a
                // millionth of 0.05, no backing and no fit switch the look to a card at strength
                // 60.
                if (s.backing == "none" && s.size == 48 && s.opacity == 80
                    && Math.Abs(s.flashLen - 0.05) < 0.000001
                    && !s.flashFit && s.frequency == 7)
                {
                    s.backing = "card";
                    s.backingStrength = 60;
                }
                // Set in every case, so this upgrade runs at most once per file.
                s.subliminalCard = true;
            }
            // Convert an in-flight hold back to the running state from before it.
            if (s.holdActive)
            {
                // A hold saved part-way is undone here, so the app opens in the running state
                // recorded before the hold began.
                s.running = s.holdRunning;
                s.holdActive = false;
                s.holdRunning = false;
            }
            // A settings file written before the photos' own dial has no such field;
            // it gets the default rather than 0.
            if (json.IndexOf("\"photoOpacity\"", StringComparison.Ordinal) < 0) s.photoOpacity = 55;
            // Both are reset together so a missing mode never keeps an old screen index.
            if (s.screenMode == null) { s.screenMode = "primary"; s.screenIndex = 0; }
            MigrateWallpaper(s);
            // A file without healthcare acknowledgement is not a record of consent, and one naming
            // an earlier build is stale, whatever its healthAck says — the nudge comes back the
            // first time a session is about to run after the app has been upgraded.
            if (s.healthAckVersion != AppVersion) s.healthAck = false;
            // Built-in Wealth, Affluence and Money lists are now Abundance.
            if (s.playlists != null)
                foreach (Playlist p in s.playlists)
                    if (p != null && p.builtin && (p.name == "Wealth" || p.name == "Affluence" || p.name == "Money"))
                        p.name = "Abundance";
            // Foundations lists still carrying the whole older seed move to the current one;
            // an edited list is left alone.
            if (s.playlists != null)
                foreach (Playlist p in s.playlists)
                    if (p != null && p.builtin && p.name == "Foundations" && SamePhrases(p.phrases, FoundationsPhrasesBefore123))
                        p.phrases = new List<string>(FoundationsPhrases);
            // The retired "I am enough as I am now" becomes the current anchor,
            // in the off-list too.
            if (s.playlists != null)
                foreach (var p in s.playlists)
                    if (p != null && p.builtin && p.name == "Foundations")
                    {
                        // Only when the current anchor is absent, so the rewrite can never create
                        // a second copy of it.
                        bool anchorMissing = p.phrases != null &&
                            !p.phrases.Contains(FoundationsPhrases[1]);
                        if (anchorMissing)
                            for (int i = 0; i < p.phrases.Count; i++)
                                if (p.phrases[i] == "I am enough as I am now")
                                    p.phrases[i] = FoundationsPhrases[1];
                        // Off-list entries are rewritten in every case, so a switched-off old
                        // anchor stays switched off under its new text.
                        if (p.phrasesOff != null)
                            for (int i = 0; i < p.phrasesOff.Count; i++)
                                if (p.phrasesOff[i] == "I am enough as I am now")
                                    p.phrasesOff[i] = FoundationsPhrases[1];
                    }
            // The retired opener "I am worthy of everything good" becomes the current one.
            if (s.playlists != null)
                foreach (var p in s.playlists)
                    if (p != null && p.builtin && p.name == "Foundations")
                    {
                        // FoundationsPhrases[0] is the current opener and [1] the anchor;
                        // reordering that array changes what these rewrites insert.
                        if (p.phrases != null && !p.phrases.Contains(FoundationsPhrases[0]))
                            for (int i = 0; i < p.phrases.Count; i++)
                                if (p.phrases[i] == "I am worthy of everything good")
                                    p.phrases[i] = FoundationsPhrases[0];
                        // Has its own check so a list already holding the new opener in its
                        // off-list does not gain a second entry.
                        if (p.phrasesOff != null && !p.phrasesOff.Contains(FoundationsPhrases[0]))
                            for (int i = 0; i < p.phrasesOff.Count; i++)
                                if (p.phrasesOff[i] == "I am worthy of everything good")
                                    p.phrasesOff[i] = FoundationsPhrases[0];
                    }
            // Retired presets: restore the values from before the preset, or the default look.
            if (s.preset != null)
            {
                // The three values saved before a preset was applied are copied back; the preset
                // name is then dropped.
                if (s.prePreset != null)
                {
                    s.opacity = s.prePreset.opacity;
                    s.flashLen = s.prePreset.flashLen;
                    s.frequency = s.prePreset.frequency;
                }
                else
                {
                    // No saved values: the default look from DefaultJson.
                    s.opacity = 55; s.flashLen = 2.2; s.frequency = 6;
                }
                s.preset = null;
            }
            // Cleared even when no preset was set, so a stray prePreset never survives a load.
            s.prePreset = null;
            // Still is no longer a motion and falls back to Flash.
            if (s.motion == "Still") s.motion = "Flash";
            // The settings file is trusted with control but not layout authority: 0 would hide every word.
            s.flashWord = s.flashWord > 0
                ? Math.Max(0.1, Math.Min(0.5, s.flashWord))
                : 0.25;
            // Runs after the Foundations rewrites, so a starter it adds already carries the
            // current seed.
            SeedStarterPlaylists(s);
            // Off-list entries whose phrase left the playlist would miss Contains everywhere.
            if (s.playlists != null)
                foreach (Playlist p in s.playlists)
                {
                    if (p == null || p.phrasesOff == null) continue;
                    // Drops null entries, entries whose text no longer appears in the playlist,
                    // and every entry of a playlist with no phrases; it runs after the phrase
                    // rewrites, so renamed off-entries are kept.
                    p.phrasesOff.RemoveAll(delegate (string t)
                    { return t == null || p.phrases == null || !p.phrases.Contains(t); });
                }
            // The free tier can never run on an empty library: if a downgraded settings file has no
            // built-in Foundations starter left, put one back — active only if nothing else selected.
            if (!s.IsPlus && s.playlists != null)
            {
                // Any built-in list, whatever its name, satisfies the check.
                bool hasBuiltin = false;
                foreach (Playlist p in s.playlists) { if (p != null && p.builtin) { hasBuiltin = true; break; } }
                if (!hasBuiltin)
                {
                    var starter = new Playlist { name = "Foundations", builtin = true,
                        phrases = new List<string>(Store.FoundationsPhrases) };
                    // Inserted at the front; with Plus this step never runs.
                    s.playlists.Insert(0, starter);
                    // Example: activePlaylist 2 becomes 3; a negative index, meaning none
                    // selected, stays as it is.
                    if (s.activePlaylist >= 0) s.activePlaylist++; // keep selection on its playlist
                }
            }
            // Sound advanced beyond the two-ear tones: a setting file written by an
            // earlier build has neither the mode nor a single preset name.
            if (s.soundMode == null)
            {
                // A missing soundMode marks a file from before bilateral sound, so the whole
                // bilateral group gets its defaults together.
                s.soundMode = "binaural";
                s.bilateralPreset = "drift";
                s.bilateralRate = 0.35;
                s.bilateralSound = "noise";
            }
            if (s.voiceClips == null) s.voiceClips = new List<VoiceClip>();
            // voiceOrder decides for the whole voice group, so when an order is set, gap and
            // volume stay as stored, even at 0.
            if (s.voiceOrder == null)
            {
                s.voiceOrder = "seq";
                s.voiceGap = 4;
                s.voiceVolume = 70;
            }
            if (s.soundPreset == null)
            {
                // A missing soundPreset also switches sound off, so an old file never starts
                // playing tones after an upgrade.
                s.soundPreset = "alpha";
                s.soundCarrier = 240;
                s.soundBeat = 10;
                s.soundVolume = 40;
                s.soundTimer = 0;
                s.soundOn = false;
            }
            return s;
        }

        // The current Foundations seed.
        static readonly string[] FoundationsPhrases = {
            "I am resilient and always figure things out",
            "Every day, in every way, I am getting better and better",
            "I am receiving everything I want and better",
            "I am seen and loved deeply", "Creating my ideal life feels fun to me"
        };

        // The older Foundations seed. Only lists still carrying all of it are replaced.
        static readonly string[] FoundationsPhrasesBefore123 = {
            "I am seen and loved deeply", "Creating my ideal life feels fun to me",
            "I always achieve my goals", "I am easily maintaining my growth mindset",
            "I am making decisions that benefit my future"
        };

        /// <summary>
        /// Writes every public field; members marked ScriptIgnore, such as IsPlus and the derived
        /// phrase lists, are left out.
        /// </summary>
        public static string Serialize(Settings s)
        {
            return Serializer().Serialize(s);
        }

        /// <summary>
        /// Round-trips through a dictionary to replace plan with the effective state from IsPlus,
        /// so the interface sees free whenever access is not trusted, while the saved file keeps
        /// the stored plan.
        /// </summary>
        public static string SerializeForUi(Settings s)
        {
            var values = Serializer().Deserialize<Dictionary<string, object>>(Serialize(s));
            values["plan"] = s.IsPlus ? "plus" : "free";
            return Serializer().Serialize(values);
        }
    }
}
