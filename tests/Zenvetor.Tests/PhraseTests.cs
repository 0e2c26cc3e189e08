/*
 * Checks Settings.ActivePhrases on a free plan. Foundations is built in and enabled, so its first
 * five phrases a–e are taken and then b, which is off, is dropped, leaving a, c, d, e; f is never
 * reached. Mine is not built in and Health is disabled, so neither counts. The selected free pack
 * calm comes last with p0 turned off, adding p1.
 */
using System.Collections.Generic;
using Xunit;

namespace Zenvetor.Tests
{
    public class PhraseTests
    {
        [Fact]
        public void WithoutPlusOnlyBuiltInPlaylistsPlayTheirFirstFivePhrasesThenThePacks()
        {
            var pack = new PackManifest { id = "calm", name = "Calm", free = true, phrases = new List<string> { "p0", "p1" } };
            PackStore.All.Add(pack);
            try
            {
                var s = new Settings
                {
                    plan = "free",
                    playlists = new List<Playlist>
                    {
                        new Playlist { name = "Foundations", builtin = true,
                            phrases = new List<string> { "a", "b", "c", "d", "e", "f" },
                            phrasesOff = new List<string> { "b" } },
                        new Playlist { name = "Mine", phrases = new List<string> { "own" } },
                        new Playlist { name = "Health", builtin = true, enabled = false, phrases = new List<string> { "off" } },
                    },
                    selectedPacks = new List<string> { "calm" },
                    packPhrasesOff = new List<string> { PackStore.PhraseKey("calm", 0) },
                };
                Assert.Equal(new[] { "a", "c", "d", "e", "p1" }, s.ActivePhrases);
            }
            finally { PackStore.All.Remove(pack); }
        }
    }
}
