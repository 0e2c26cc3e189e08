/*
 * Plain data objects with public fields and parameterless constructors, for playlists of phrases,
 * voice clips and presets; they hold no logic.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows;

namespace Zenvetor
{
    #region Playlist

    public class Playlist
    {
        public string name;
        public List<string> phrases;
        public bool builtin;
        public List<string> phrasesOff;
        // Defaults to on, so data written without this field still deserialises as enabled.
        public bool enabled = true;
        /// <summary>
        /// Leaves name and both phrase lists null.
        /// </summary>
        public Playlist() { }
    }

    /// <summary>A voice clip: its id, an optional label, its file and whether it is enabled.</summary>
    public class VoiceClip
    {
        public string id;
        public string label;
        public string file;
        /// <summary>
        /// Defaults to false, unlike Playlist.enabled.
        /// </summary>
        public bool enabled;

        public VoiceClip() { }
    }

    #endregion

    #region PrePreset

    /// <summary>A preset: opacity, flash length and frequency.</summary>
    public class PrePreset { public double opacity, flashLen, frequency; }

    #endregion
}
