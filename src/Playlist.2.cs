using System.Collections.Generic;

namespace Zenvetor {
    public class Playlist {
        public string name;
        public List<string> phrases;
        public bool builtin;
        public List<string> phrasesOff; // per-phrase toggles (null/empty = all on)
    }

    public class VoiceClip {
        public string id;
        public string label;
        public string file;
        public bool enabled;
    }

    public class PrePreset {
        public double opacity;
        public double flashLen;
        public double frequency;
    }

    public class Settings {
        /// <summary>free cap on phrase/affirmation flashes; Plus is unlimited</summary>
        public const int FreePhraseCap = 5;
        public List<Playlist> playlists;
        public int activePlaylist;
        public string activePack;
        public List<string> selectedPacks;     // packs chosen for playback
        public List<string> packPhrasesOff;    // per-pack per-phrase opt-outs
        public bool playlistOff;               // "don't use the playlist" — run packs/photos alone
        public bool startersV2;
        public string font;
        public double size;
        public double opacity;
        public double frequency;
        public double flashLen;
        public string motion;
        public string preset;
        public PrePreset prePreset;
        public string textColor;
        public string backing;
        public List<string> addons;
        public List<string> photos;
        public List<string> photosOff;
        public double photoOpacity;
        public string source;
        public string order;
        public string posMode;
        public string posFixed;
        public string wallStyle;
        public string wallLayout;
        public bool wallRotate;
        public double wallEvery;
        public double wallEverySec;
        public string wallOrder;
        public string wallSource;
        public List<string> wallPhotos;
        public List<string> wallPhotosOff;
        // ---------- Plus persisted state ----------
        public string screenMode;         // all | primary | pick
        public int screenIndex;           // 0-based, for pick
        public bool soundOn;
        public string soundMode;          // tone | bilateral (Plus to change)
        public string bilateralPreset;    // settle | sway | pulse | custom
        public double bilateralRate;      // custom Hz, 0.1-3
        public string bilateralSound;     // noise | tone
        public string soundPreset;        // alpha | delta | theta | beta | gamma | custom
        public double soundCarrier;       // Hz, 80-600 (custom only)
        public double soundBeat;          // Hz, 0.5-40 (custom only)
        public double soundVolume;        // 0-100, independent of visual opacity
        public double soundTimer;         // minutes, 0 = until stopped
        public List<VoiceClip> voiceClips;
        public bool voiceOn;
        public string voiceOrder;         // listed | reverse | random
        public double voiceGap;           // seconds
        public double voiceVolume;
        public bool running;
        public bool holdActive;
        public bool holdRunning;
        public bool healthAck;            // one-time health notice acknowledged
        public string healthAckVersion;
        // entitlement / license
        public string plan;               // "free" or "plus"
        public bool plusOff;              // "Disable Plus" mode: forced free, keys kept
        public string licenseKey;
        public string licenseEmail;
        public string licenseChecked;     // ISO time of last successful verification
        // signed revocation list (honored; tolerated offline)
        public List<string> revokedSerials; // offline license serials
        public string revokedChecked;       // ISO time the last signed list verified

        [System.Web.Script.Serialization.ScriptIgnore] public bool IsPlus { get { return plan == "plus"; } }
        [System.Web.Script.Serialization.ScriptIgnore] public bool BilateralActive { get { return IsPlus && soundMode == "bilateral"; } } // Plus-only
        [System.Web.Script.Serialization.ScriptIgnore] public bool VoiceActive { get { return IsPlus && voiceOn && healthAck && OrderedVoiceFiles.Count > 0; } }
        [System.Web.Script.Serialization.ScriptIgnore] public List<string> OrderedVoiceFiles {
            get {
                List<string> outList = new List<string>();
                if (voiceClips == null) { return outList; }
                for (int i = 0; i < voiceClips.Count; i++) {
                    VoiceClip c = voiceClips[i];
                    if (c == null || !c.enabled || string.IsNullOrEmpty(c.file)) { continue; }
                    try { if (System.IO.File.Exists(c.file)) { outList.Add(c.file); } } catch (System.Exception) { }
                }
                return outList;
            }
        }
        /// <summary>resolves bilateral panning rate and sound source</summary>
        public void ResolveBilateral(out double panHz, out bool softNoise) {
            switch (bilateralPreset) {
                case "settle": panHz = 0.55; break;
                case "sway": panHz = 0.85; break;
                case "pulse": panHz = 1.25; break;
                case "custom": panHz = System.Math.Max(0.1, System.Math.Min(3.0, bilateralRate)); break;
                default: panHz = 0.35; break;
            }
            softNoise = bilateralSound != "tone";
        }
        /// <summary>resolves carrier and beat</summary>
        public void ResolveSound(out double carrier, out double beat) {
            string preset = IsPlus ? (soundPreset ?? "alpha") : "alpha";
            switch (preset) {
                case "delta": carrier = 150d; beat = 2d; break;
                case "theta": carrier = 200d; beat = 6d; break;
                case "beta": carrier = 340d; beat = 18d; break;
                case "gamma": carrier = 440d; beat = 40d; break;
                case "custom": carrier = System.Math.Max(80d, System.Math.Min(600d, soundCarrier)); beat = System.Math.Max(0.5, System.Math.Min(40d, soundBeat)); break;
                default: carrier = 240d; beat = 10d; break;
            }
        }
        /// <summary>total phrases to play: own playlist (capped on free) plus the selected packs</summary>
        [System.Web.Script.Serialization.ScriptIgnore] public List<string> ActivePhrases {
            get {
                List<string> outList = new List<string>();
                if (!playlistOff) { outList.AddRange(OwnPhrases); } // "don't use the playlist": run packs/photos alone
                outList.AddRange(PackStore.GetSelectedPhrases(this));
                return outList;
            }
        }
        [System.Web.Script.Serialization.ScriptIgnore] private List<string> OwnPhrases {
            get {
                if (playlists == null || playlists.Count == 0) { return new List<string>(); }
                int i = System.Math.Max(0, System.Math.Min(activePlaylist, playlists.Count - 1));
                if (!IsPlus && playlists[i] != null && !playlists[i].builtin) { // free users fall back to the first built-in playlist
                    int d = -1;
                    for (int k = 0; k < playlists.Count; k++) { if (playlists[k] != null && playlists[k].builtin) { d = k; break; } }
                    if (d < 0) { return new List<string>(); }
                    i = d;
                }
                List<string> src = playlists[i].phrases;
                if (src == null) { return new List<string>(); }
                if (!IsPlus && src.Count > FreePhraseCap) { src = src.GetRange(0, FreePhraseCap); }
                List<string> off = playlists[i].phrasesOff;
                if (off == null || off.Count == 0) { return src; }
                return src.FindAll(delegate(string p) { return !off.Contains(p); });
            }
        }
    }
}
