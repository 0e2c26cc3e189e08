/*
 * Tests PackStore: installing refuses a file that is not a properly signed pack and leaves nothing
 * behind, ownership decides which phrases and details a pack gives, and Remove deletes one pack's
 * file and image folder. Tests that add to the static PackStore.All remove the pack in finally so
 * later tests see the list unchanged.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Zenvetor.Tests
{
    public class PackTests
    {
        [Fact]
        public void InstallRefusesAFileThatIsNotASignedPack()
        {
            Sandbox.Clear();
            PackStore.Load();
            string fake = Path.Combine(Path.GetTempPath(), "fake.somotepack");
            // The text has the pack prefix and three dot-separated parts, the shape of a pack, but
            // its signature cannot check out.
            File.WriteAllText(fake, "SOMOTEPACK1.eyJpZCI6ImNhbG0ifQ.c2lnbmF0dXJl");
            string why;
            Assert.Null(PackStore.Install(fake, out why));
            Assert.Equal("That file isn’t a valid ZENVETOR pack (or it has been modified).", why);
            Assert.Empty(PackStore.All);
            // A refused install does not even create the packs folder.
            Assert.False(Directory.Exists(Path.Combine(Store.Dir, "packs")));
        }

        [Fact]
        public void QueriesAnswerForOwnedAndLockedPacks()
        {
            // Has a productId and no free flag, so selecting it does not make it owned.
            var paid = new PackManifest { id = "deep", name = "Deep", productId = "prod-deep",
                phrases = new List<string> { "d0", "d1", "d2" } };
            PackStore.All.Add(paid);
            try
            {
                var s = new Settings { addons = new List<string>(), selectedPacks = new List<string> { "deep" } };
                Assert.False(PackStore.IsOwned(s, paid));
                // Selected but not owned, the pack gives no phrases.
                Assert.Empty(PackStore.GetSelectedPhrases(s));
                Dictionary<string, object> locked = PackStore.UiList(s)[0];
                Assert.False((bool)locked["owned"]);
                // A locked pack shows only a preview of its first two phrases joined by " · ", and
                // not the list itself.
                Assert.Equal("d0 · d1", locked["preview"]);
                Assert.False(locked.ContainsKey("phrases"));

                // Owning comes from the pack id in addons. PhraseKey("deep", 1) turns off d1, so
                // d0 and d2 remain.
                s.addons.Add("deep");
                s.packPhrasesOff = new List<string> { PackStore.PhraseKey("deep", 1) };
                Assert.True(PackStore.IsOwned(s, paid));
                Assert.Equal(new[] { "d0", "d2" }, PackStore.GetSelectedPhrases(s));
                Dictionary<string, object> owned = PackStore.UiList(s)[0];
                Assert.True((bool)owned["owned"]);
                // count is all three phrases, including the one turned off, and the list handed
                // over is the manifest's own instance.
                Assert.Equal(3, owned["count"]);
                Assert.Same(paid.phrases, owned["phrases"]);
            }
            finally { PackStore.All.Remove(paid); }
        }

        [Fact]
        public void RemoveDeletesTheInstalledCopyAndItsImages()
        {
            Sandbox.Clear();
            string packs = Path.Combine(Store.Dir, "packs");
            Directory.CreateDirectory(Path.Combine(packs, "calm"));
            File.WriteAllText(Path.Combine(packs, "calm.somotepack"), "SOMOTEPACK1.a.b");
            File.WriteAllText(Path.Combine(packs, "calm", "sun.png"), "png");
            File.WriteAllText(Path.Combine(packs, "other.somotepack"), "SOMOTEPACK1.c.d");
            // Removes calm.somotepack and the calm folder with its images, and leaves other packs
            // alone.
            PackStore.Remove("calm");
            Assert.False(File.Exists(Path.Combine(packs, "calm.somotepack")));
            Assert.False(Directory.Exists(Path.Combine(packs, "calm")));
            Assert.True(File.Exists(Path.Combine(packs, "other.somotepack")));
        }
    }
}
