/*
 * Tests that Lang loads a chosen translation catalogue from the ui folder, falls back to English
 * on a bad choice or a missing folder, picks plural forms by count, and gives the page a script
 * only while a translation is loaded. Lang keeps its language in static state, so the constructor
 * sets an en-US UI culture for each test, and Dispose reloads English and restores the previous
 * culture, keeping one test's choice out of the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace Zenvetor.Tests
{
    public class LangTests : IDisposable
    {
        /// <summary>
        /// English text that is also the catalogue key: Lang.T returns the translation when the key
        /// is present, and the key itself when not.
        /// </summary>
        const string Hint = "Click anywhere, or press Esc, to leave";
        /// <summary>
        /// {0} is the count, and {0|one:…|other:…} picks a word by the plural category of that same
        /// argument, so 1 gives "1 screen attached" and 2 gives "2 screens attached".
        /// </summary>
        const string Screens = "{0} {0|one:screen|other:screens} attached";
        // The ui folder beside the program, as Program.Main finds it.
        static readonly string Ui = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui");
        /// <summary>
        /// Field initialisers run before the constructor body, so this holds the culture from
        /// before the test replaced it.
        /// </summary>
        readonly CultureInfo _was = Thread.CurrentThread.CurrentUICulture;

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one.
        /// </summary>
        public LangTests() { Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US"); }

        public void Dispose()
        {
            Lang.Load(Ui, "en");
            Thread.CurrentThread.CurrentUICulture = _was;
        }

        [Fact]
        public void TheChosenCatalogueTranslatesTheHostsStrings()
        {
            // The expected translation is read from the file itself rather than through Lang;
            // translations sit under a "strings" object keyed by the English text.
            var catalogue = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
                File.ReadAllText(Path.Combine(Ui, "i18n", "pl.json")));
            var strings = (Dictionary<string, object>)catalogue["strings"];
            Lang.Load(Ui, "pl");
            Assert.Equal("pl", Lang.Code);
            Assert.Equal(strings[Hint], Lang.T(Hint));
            Assert.NotEqual(Hint, Lang.T(Hint));
            Assert.Equal("Not in the catalogue", Lang.T("Not in the catalogue"));
        }

        /// <summary>
        /// "PL" is refused although pl.json exists, and "../i18n/pl" is refused rather than
        /// resolved as a path; each case leaves English and no page script.
        /// </summary>
        [Theory]
        [InlineData("xx")]          // no such catalogue
        [InlineData("../i18n/pl")]  // not a language code
        [InlineData("PL")]
        public void AnUnknownOrMalformedChoiceLeavesEnglish(string choice)
        {
            Lang.Load(Ui, choice);
            Assert.Equal("en", Lang.Code);
            Assert.Equal(Hint, Lang.T(Hint));
            Assert.Null(Lang.PageScript(Ui));
        }

        [Fact]
        public void AMissingCatalogueFolderLeavesEnglish()
        {
            Lang.Load(Path.Combine(Path.GetTempPath(), "no-ui-here"), "pl");
            Assert.Equal("en", Lang.Code);
            Assert.Equal(Hint, Lang.T(Hint));
        }

        [Fact]
        public void ACountedStringTakesTheLoadedLanguagesPluralForm()
        {
            Assert.Equal("1 screen attached", Lang.T(Screens, 1));
            Assert.Equal("2 screens attached", Lang.T(Screens, 2));
            Lang.Load(Ui, "pl");
            // Polish needs three forms: 1 is one, 2 and 22 are few, 5 and 12 are many.
            // Substring(2) or (3) drops the number and its space, so only the words are compared.
            string one = Lang.T(Screens, 1), few = Lang.T(Screens, 2), many = Lang.T(Screens, 5);
            Assert.StartsWith("1 ", one);
            Assert.Equal(few.Substring(2), Lang.T(Screens, 22).Substring(3));   // 22 is few too
            Assert.Equal(many.Substring(2), Lang.T(Screens, 12).Substring(3));  // 12 is many
            Assert.Equal(3, new HashSet<string> { one.Substring(2), few.Substring(2), many.Substring(2) }.Count);

            // A translation that won't format gives the English, counted.
            string ui = Path.Combine(Path.GetTempPath(), "zenvetor-ui-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(ui, "i18n"));
            // "{0 ekran" has an unclosed brace and cannot be formatted. Unlike "xx" in the ui
            // folder, this catalogue exists, so it loads and only the failed format is tested.
            File.WriteAllText(Path.Combine(ui, "i18n", "xx.json"), "{\"strings\": {\"" + Screens + "\": \"{0 ekran\"}}");
            Lang.Load(ui, "xx");
            Assert.Equal("2 screens attached", Lang.T(Screens, 2));
        }

        [Fact]
        public void ThePageGetsTheCatalogueAndI18nJsOnlyWhileATranslationIsLoaded()
        {
            Assert.Null(Lang.PageScript(Ui));
            Lang.Load(Ui, "pl");
            string script = Lang.PageScript(Ui);
            // The script is the raw pl.json text assigned to a window variable, then ";\n", then
            // i18n.js unchanged.
            Assert.StartsWith("window.ZENVETOR_I18N = " + File.ReadAllText(Path.Combine(Ui, "i18n", "pl.json")) + ";\n", script);
            Assert.EndsWith(File.ReadAllText(Path.Combine(Ui, "i18n.js")), script);
            Lang.Load(Ui, "en");
            Assert.Null(Lang.PageScript(Ui));
        }
    }
}
