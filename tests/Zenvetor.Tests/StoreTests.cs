/*
 * Tests Store on the sandbox data folder: the default document on first launch, conversion of an
 * older interval field, a save that reads back exactly and keeps a backup, falling back to the
 * backup when the file is broken, and checks on notices. Every test but the last clears the folder
 * first; the last only parses strings.
 */
using System.IO;
using Xunit;

namespace Zenvetor.Tests
{
    public class StoreTests
    {
        [Fact]
        public void FirstLaunchGivesTheDefaultDocument()
        {
            Sandbox.Clear();
            // The data folder comes from the temporary path Sandbox sets, so the assertions below
            // touch only test files.
            Assert.StartsWith(Path.GetTempPath(), Store.Dir);
            Settings s = Store.Parse(Store.LoadRaw());
            Assert.Equal("Foundations", s.playlists[0].name);
            Assert.True(s.playlists[0].builtin);
            Assert.True(s.running);
            // The default wallpaper interval is 1800 seconds.
            Assert.Equal(1800, s.wallEverySec);
        }

        [Fact]
        public void AnOldWallpaperIntervalInMinutesBecomesSeconds()
        {
            Sandbox.Clear();
            File.WriteAllText(Sandbox.SettingsPath,
                "{\"playlists\":[{\"name\":\"Mine\",\"phrases\":[\"one\"]}],\"wallEvery\":15}");
            Settings s = Store.Parse(Store.LoadRaw());
            // The old wallEvery is in minutes: 15 × 60 gives 900 seconds. Wallpaper fields missing
            // from the file get defaults.
            Assert.Equal(900, s.wallEverySec);
            Assert.Equal("seq", s.wallOrder);
            Assert.Equal("both", s.wallSource);
            Assert.NotNull(s.wallPhotos);
            Assert.NotNull(s.wallPhotosOff);
        }

        [Fact]
        public void ASaveIsWhatTheNextLoadGivesAndKeepsTheOldFileAsBackup()
        {
            Sandbox.Clear();
            Settings first = Store.Parse(Store.LoadRaw());
            // The first save writes the default, so the second save has an earlier file to keep as
            // .bak.
            Store.SaveRaw(Store.Serialize(first));
            first.playlists[0].phrases.Add("I finish what I start");
            first.size = 90;
            string changed = Store.Serialize(first);
            Store.SaveRaw(changed);
            Assert.False(Store.LastSaveFailed);

            Assert.Equal(changed, Store.LoadRaw());
            Settings again = Store.Parse(Store.LoadRaw());
            Assert.Contains("I finish what I start", again.playlists[0].phrases);
            Assert.Equal(90, again.size);
            // The backup is the file from before the last save, so it lacks the new phrase.
            Assert.DoesNotContain("I finish what I start", File.ReadAllText(Sandbox.SettingsPath + ".bak"));
        }

        [Fact]
        public void ABrokenSettingsFileFallsBackToTheBackup()
        {
            Sandbox.Clear();
            File.WriteAllText(Sandbox.SettingsPath + ".bak",
                "{\"playlists\":[{\"name\":\"Kept\",\"builtin\":true,\"phrases\":[\"still here\"]}]}");
            // The file stops mid-document and cannot be parsed, so the load falls back to .bak.
            File.WriteAllText(Sandbox.SettingsPath, "{\"playlists\": [ {\"name\": ");
            Settings s = Store.Parse(Store.LoadRaw());
            Assert.Equal("Kept", s.playlists[0].name);
            Assert.Equal("still here", s.playlists[0].phrases[0]);
        }

        [Fact]
        public void LoadingKeepsAValidNoticeAndDropsAnInvalidOne()
        {
            // Only the end time and the language of the single text entry vary, so each dropped
            // case differs from the kept one in just that value.
            string Doc(string end, string lang) =>
                "{\"playlists\":[],\"notice\":{\"id\":\"spring-1\",\"start\":\"2026-03-01T00:00:00Z\",\"end\":\"" + end +
                "\",\"audience\":\"everyone\",\"action\":\"none\",\"text\":{\"" + lang +
                "\":{\"title\":\"Hello\",\"body\":\"A short note.\",\"dismiss\":\"OK\"}}}}";

            Notice kept = Store.Parse(Doc("2026-04-01T00:00:00Z", "en")).notice;
            Assert.NotNull(kept);
            Assert.Equal("Hello", kept.For("en").title);
            Assert.Null(Store.Parse(Doc("2026-05-03T00:00:00Z", "en")).notice); // 63 days
            // A notice whose text has no English entry is dropped.
            Assert.Null(Store.Parse(Doc("2026-04-01T00:00:00Z", "fr")).notice); // no English
        }
    }
}
