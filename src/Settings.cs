/*
 * Holds every setting as public fields that the JSON serializer reads and writes, plus computed
 * views that decide what actually plays. The derived members (IsPlus, the Active properties,
 * OrderedVoiceFiles, the Resolve methods) check the plan again on every read, so a value set by
 * hand in the file is reduced to its free-tier form wherever it is used. ActivePhrases joins
 * OwnPhrases with the pack phrases from PackStore, and ResolveSound and ResolveBilateral turn
 * preset names into frequencies through BinauralFor and PaceFor. Clamping of stored numbers
 * happens partly here and partly in Store's load-time migration.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Zenvetor
{
    //  Everything the app remembers, in one object.
    public partial class Settings
    {
        public const double VideoClipSeconds = 5.0;
        /// <summary>
        /// Free-tier limit on phrases taken from each built-in playlist; OwnPhrases keeps the first
        /// five, in list order, before removing switched-off ones.
        /// </summary>
        public const int FreePhraseCap = 5;

        /// <summary>
        /// Load rejects a file in which this list, any entry, any phrase list or any phrase is
        /// null, so code after Store.TryParse can rely on all of them being present.
        /// </summary>
        public List<Playlist> playlists;
        /// <summary>
        /// Index into playlists; when load inserts a starter at position 0 it is raised by one so
        /// it still points at the same playlist.
        /// </summary>
        public int activePlaylist;
        /// <summary>
        /// Read only by the load migration, which makes it the sole entry of selectedPacks when
        /// that list is missing and then always sets it to null.
        /// </summary>
        public string activePack;
        public List<string> selectedPacks;
        public List<string> packPhrasesOff;
        /// <summary>
        /// When true, ActivePhrases skips the user's own playlists and plays only the selected
        /// packs.
        /// </summary>
        public bool playlistOff;
        /// <summary>
        /// Once true, Store never reseeds or renames the starter playlists again.
        /// </summary>
        public bool startersV2;
        public string font;
        /// <summary>
        /// Load raises a frequency below 0.5 to 0.5; a NaN value is left as it is.
        /// </summary>
        public double size, opacity, frequency;
        public bool fastFlashAck;   // obsolete; cleared on load
        public double flashLen;             // seconds
        public bool flashFit;
        public double flashWord;            // per-word minimum on screen, 0.1…0.5
        public string motion;
        /// <summary>
        /// A non-null preset is retired on load: opacity, flashLen and frequency come back from
        /// prePreset, or become 55, 2.2 and 6 without one, and both fields are cleared.
        /// </summary>
        public string preset;
        public PrePreset prePreset;
        public string textColor;    // "auto" | "#RRGGBB"
        public string backing;      // none | card | …
        public double backingStrength;
        public List<string> addons;
        public List<string> photos;
        public List<string> photosOff;   // photo paths held back
        public double photoOpacity;   // %, the photos' own dial
        public string source;      // obsolete; defaults to both
        /// <summary>
        /// Load clamps each ratio to 1…5, so a 0 in the file becomes 1 and a 9 becomes 5.
        /// </summary>
        public int ratioPhrases, ratioPhotos;
        public List<string> videos;
        public List<string> videosOff;   // library paths held back
        public int ratioVideos;
        public bool videoRotOff;
        public bool videoMuted;
        public int? videoVolume;        // null when unset
        /// <summary>
        /// Per-clip volume keyed by a string; load replaces a missing map with an empty one, as it
        /// does the muted list below.
        /// </summary>
        public Dictionary<string, int> videoClipVolume;
        public List<string> videoClipMuted;
        // Kaleidoscope: kalPace runs 1…4, kalSides is even, 6…20.
        public bool kalOn;
        public string kalPalette;
        public int kalPace, kalSides;
        public bool kalTimer;
        public int kalMinutes;
        public bool kalPlaylistDuring;
        public bool sanctNoPhrases, sanctNoPhotos, sanctNoVideos;
        public string order;
        public string posMode, posFixed;
        public string screenMode;
        public int screenIndex;
        public bool soundOn;
        public string soundMode;        // binaural | bilateral
        public string bilateralPreset;  // drift | settle | sway | pulse | custom
        public double bilateralRate;    // Hz, custom preset only
        public string bilateralSound;   // noise | tone
        public string soundPreset;      // delta | theta | alpha | beta | gamma | custom
        public double soundCarrier;     // Hz, custom only
        public double soundBeat;        // Hz apart, custom only
        public double soundVolume;      // 0…100
        public double soundTimer;       // minutes
        public List<VoiceClip> voiceClips;
        public bool voiceOn;
        public string voiceOrder;       // seq | rand
        public double voiceGap;         // seconds of silence between clips
        public double voiceVolume;      // 0…100
        /// <summary>
        /// When load finds holdActive set, this is overwritten with holdRunning.
        /// </summary>
        public bool running;
        // A hold in progress and whether the session was running before it; cleared on load.
        public bool holdActive;
        public bool holdRunning;
        /// <summary>
        /// Load clears this whenever healthAckVersion differs from Store.AppVersion, and
        /// VoiceActive needs it set.
        /// </summary>
        public bool healthAck;
        public string healthAckVersion;
        public bool trialPromoSeen;
        public bool firstRunDone;   // the demo card has been shown and dismissed once
        public bool subliminalCard;
        /// <summary>
        /// A file without this key keeps true, because the serializer builds the object through the
        /// parameterless constructor.
        /// </summary>
        public bool pausedReminderOff = true;
        public bool affirmNotifyOn;
        public string affirmFrom, affirmTo;
        /// <summary>
        /// Load resets any value that is not one of AffirmEveryChoices to 180 minutes.
        /// </summary>
        public int affirmEvery;
        public int remindAfterMin = 180;
        public string quietFrom, quietTo;
        public string notifySound;   // bowl | bell
        public string language;      // "" = match the system
        public string plan;          // free | plus; IsPlus also requires trusted access
        /// <summary>
        /// Load always turns this back to false, setting plan to plus when a license key is stored.
        /// </summary>
        public bool plusOff;
        public List<string> revokedSerials;        // denylist cached from the API
        public string revokedChecked;              // UTC stamp of last revoked.json fetch, "" = never fetched
        public string licenseKey, licenseEmail, licenseChecked;   // the Lemon purchase, if any
        public string plusSource;                         // manual | lemon
        public string plusLinkedAccount, plusLinkedChecked, plusLinked;  // account-linked Plus
        public bool updateCheckOff;
        public string updateCheckedDay;                  // UTC date "yyyy-MM-dd" of last successful check
        public string installPing;                       // UTC date this install has been pinged on, "" = never
        public string latestVersion;                     // newest release tag seen, e.g. "v1.6.0"
        public Notice notice;                            // the current trusted notice
        public string noticeSeen;                        // id whose banner was dismissed
        public string noticeNotified;                    // id already shown as a desktop notification

        /// <summary>
        /// MemberwiseClone copies field values only, so the copy shares its lists and dictionaries
        /// with the original; changing playlists in one shows in the other.
        /// </summary>
        public Settings ShallowCopy()
        {
            return (Settings)MemberwiseClone();
        }

        /// <summary>
        /// ScriptIgnore keeps this computed flag out of the JSON, so the file can only hold plan,
        /// which this getter checks again against License.HasTrustedAccess on every read.
        /// </summary>
        [ScriptIgnore]
        public bool IsPlus
        {
            get
            {
                return Store.ReviewPlusEnabled
                    || (plan == "plus" && License.HasTrustedAccess(this));
            }
        }

        /// <summary>
        /// Worked through: 0 or below gives 6, 3 clamps to 6, 13 gives 12 and 25 clamps to 20, so
        /// the result is always even and within 6…20.
        /// </summary>
        public static int NormalizeKaleidoscopeSides(int value)
        {
            if (value <= 0)
            {
                return 6;
            }
            int clamped = Math.Max(6, Math.Min(20, value));
            return clamped - clamped % 2;
        }

        // Plus-only features. Reading them through these, not the raw settings,
        // is what turns a hand-edited settings.json back into plain listening.
        [ScriptIgnore]
        public bool BilateralActive { get { return IsPlus && soundMode == "bilateral"; } }
        [ScriptIgnore]
        public bool VoiceActive
        {
            // Voice needs Plus, the switch, the health acknowledgement and at least one clip whose
            // file is found right now; OrderedVoiceFiles checks the disk on each read.
            get { return IsPlus && voiceOn && healthAck && OrderedVoiceFiles.Count > 0; }
        }

        // The enabled voice clips whose files still exist, in list order.
        [ScriptIgnore]
        public List<string> OrderedVoiceFiles
        {
            get
            {
                var files = new List<string>();
                if (voiceClips == null)
                {
                    return files;
                }
                // Disabled, null or blank entries are skipped, and a file check that throws drops
                // only that clip, not the whole list.
                foreach (var clip in voiceClips)
                {
                    if (clip != null && clip.enabled && !string.IsNullOrEmpty(clip.file))
                    {
                        try
                        {
                            if (System.IO.File.Exists(clip.file)) files.Add(clip.file);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                return files;
            }
        }

        // The mover's speed and sound after Custom's defaults are folded in.
        public void ResolveBilateral(out double panHz, out bool softNoise)
        {
            // Custom pans at bilateralRate held to 0.1…3.0 Hz, so 5 becomes 3.0; every other name,
            // null included, goes through PaceFor.
            panHz = bilateralPreset == "custom"
                ? Math.Max(0.1, Math.Min(3.0, bilateralRate))
                : PaceFor(bilateralPreset);
            // Anything but exactly "tone", null included, plays soft noise.
            softNoise = bilateralSound != "tone";
        }

        /// <summary>
        /// Unknown names and null fall to the drift pace of 0.35 Hz.
        /// </summary>
        public static double PaceFor(string preset)
        {
            switch (preset)
            {
                case "settle": return 0.55;
                case "sway": return 0.85;
                case "pulse": return 1.25;
                default: return 0.35; // drift
            }
        }

        // The two-ear version: a carrier and the beat between the ears. Without Plus it is
        // always alpha; Custom's values are clamped.
        public void ResolveSound(out double carrier, out double beat)
        {
            // On Plus a null soundPreset reads as alpha; without Plus the stored preset is never
            // looked at.
            string preset = IsPlus ? (soundPreset ?? "alpha") : "alpha";
            if (preset == "custom")
            {
                // Example: a carrier of 700 becomes 600 and a beat of 0.2 becomes 0.5.
                carrier = Math.Max(80.0, Math.Min(600.0, soundCarrier));
                beat = Math.Max(0.5, Math.Min(40.0, soundBeat));
            }
            else
            {
                BinauralFor(preset, out carrier, out beat);
            }
        }

        /// <summary>
        /// Unrecognised names, and custom when passed in directly, get the alpha pair of 240 Hz and
        /// 10 Hz.
        /// </summary>
        public static void BinauralFor(string p, out double carrier, out double beat)
        {
            switch (p)
            {
                case "delta": carrier = 150; beat = 2; return;
                case "theta": carrier = 200; beat = 6; return;
                case "beta": carrier = 340; beat = 18; return;
                case "gamma": carrier = 440; beat = 40; return;
                default: carrier = 240; beat = 10; return; // alpha, relaxed focus
            }
        }

        // What plays now: your playlists, then the selected packs.
        [ScriptIgnore]
        public List<string> ActivePhrases
        {
            get
            {
                // Own phrases come first, then pack phrases; a phrase present in both appears
                // twice.
                var list = new List<string>();
                if (!playlistOff)
                {
                    list.AddRange(OwnPhrases);
                }
                list.AddRange(PackStore.GetSelectedPhrases(this));
                return list;
            }
        }

        // Your phrases: every switched-on playlist, with anything you've switched off removed.
        // Without Plus only built-in playlists count, and only their first five phrases.
        [ScriptIgnore]
        List<string> OwnPhrases
        {
            get
            {
                if (playlists == null || playlists.Count == 0)
                {
                    return new List<string>();
                }
                var all = new List<string>();
                foreach (var p in playlists)
                {
                    if (p == null || !p.enabled || p.phrases == null)
                    {
                        continue;
                    }
                    if (!IsPlus && !p.builtin)
                    {
                        continue; // only built-in playlists contribute without Plus
                    }
                    var phrases = p.phrases;
                    // The cap is taken before the off-list is applied, so switching off one of the
                    // first five leaves four rather than pulling in the sixth.
                    if (!IsPlus && phrases.Count > FreePhraseCap)
                    {
                        phrases = phrases.GetRange(0, FreePhraseCap);
                    }
                    var off = p.phrasesOff;
                    if (off != null && off.Count > 0)
                    {
                        // Removal matches by text, so every copy of a switched-off phrase goes.
                        phrases = phrases.FindAll(delegate (string t) { return !off.Contains(t); });
                    }
                    all.AddRange(phrases);
                }
                return all;
            }
        }

        public Settings()
        {
        }
        /// <summary>
        /// Load resets affirmEvery to 180 when it is not one of these minute counts.
        /// </summary>
        public static readonly int[] AffirmEveryChoices =
            { 30, 60, 120, 180, 240, 360, 720, 1440 }; // 30 min … once a day
        public static readonly string[] VideoExtensions = { ".mp4", ".m4v", ".mov", ".wmv" };
    }
}
