/*
 * Holds one interface translation at a time as static state. Load picks a file, parses its
 * "strings" object into a lookup table and keeps the raw JSON. T then maps English source lines
 * through that table and passes lines with arguments through Counted, which replaces plural blocks
 * using Category. Category reads Code, so Load must run before counted text is formatted, or
 * English rules apply. PageScript hands the same kept JSON to the page, and every failure path
 * resets the state to English.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Zenvetor
{
    // The user's interface language.  English is written in the source and needs no file.  Any
    // other language is read from <uiDir>\i18n\<code>.json; the page script also uses i18n.js
    // from <uiDir>.
    internal static class Lang
    {
        /// <summary>
        /// The code stored with the loaded translation (its "lang" entry, else the file name), and
        /// "en" whenever nothing loaded.
        /// </summary>
        public static string Code { get { return _code; } private set { _code = value; } }
        private static string _code = "en";

        /// <summary>
        /// Maps an English line to its translated line; null means English, so T returns its input
        /// unchanged.
        /// </summary>
        private static Dictionary<string, string> _t;
        /// <summary>
        /// Raw file text, kept so PageScript can embed it as it was read; set together with _t and
        /// reset together with it.
        /// </summary>
        private static string _json;

        /// <summary>
        /// Matches a one-digit argument index, a bar, then category:text parts up to the first
        /// closing brace, so {0|one:a|other:b} gives group 1 "0" and group 2 "one:a|other:b"; the
        /// parts cannot contain a closing brace, and indexes above 9 never match.
        /// </summary>
        private static readonly Regex CountWord = new Regex(@"\{(\d)\|([^}]*)\}");

        public static bool IsChoice(string code)
        {
            // Accepts shapes like "fr" or "pt-BR" only: two lower-case letters, optionally a
            // hyphen and two upper-case letters, so a choice carries no path separators into
            // Path.Combine.
            return code != null && Regex.IsMatch(code, "^[a-z]{2}(-[A-Z]{2})?$");
        }

        // Reads one usable translation into memory: a file that can't be read or parsed
        // leaves English in place rather than crashing.  An explicit choice is only read if
        // there is such a translation; otherwise it tries the various variants of the
        // Windows display language.
        public static void Load(string uiDir, string choice)
        {
            // Reset first so a later Load that fails or finds nothing never leaves the previous
            // language partly in place.
            _t = null;
            _json = null;
            Code = "en";
            try
            {
                if (choice == "en") return;
                string dir = Path.Combine(uiDir, "i18n");
                if (!Directory.Exists(dir)) return;
                List<string> names = new List<string>();
                // An explicit choice with no file falls through to the Windows language rather
                // than to English.
                if (IsChoice(choice) && File.Exists(Path.Combine(dir, choice + ".json")))
                    names.Add(choice);
                else if (!AddWindowsLanguage(dir, names))
                    return;
                // The first name whose file exists wins; later candidates are not read, even when
                // that file has no usable strings object.
                foreach (string name in names)
                {
                    string path = Path.Combine(dir, name + ".json");
                    if (!File.Exists(path)) continue;
                    string json = File.ReadAllText(path, Encoding.UTF8);
                    var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    var root = serializer.Deserialize<Dictionary<string, object>>(json);
                    // Indexing a missing "strings" key throws, which the catch turns into English.
                    var strings = root["strings"] as Dictionary<string, object>;
                    if (strings == null) return;
                    var table = new Dictionary<string, string>();
                    foreach (var kv in strings)
                        if (kv.Value is string) table[kv.Key] = (string)kv.Value;
                    object languageCode;
                    Code = root.TryGetValue("lang", out languageCode) && languageCode is string
                        ? (string)languageCode : name;
                    _t = table;
                    _json = json;
                    return;
                }
            }
            catch (Exception)   // any failure leaves everything in English
            {
                _t = null;
                _json = null;
                Code = "en";
            }
        }

        // The display language, best variant first: exact country, then bare language,
        // Chinese script or country, Norwegian as Bokmal, then whatever translation
        // this language has for other countries.
        private static bool AddWindowsLanguage(string dir, List<string> names)
        {
            CultureInfo c = CultureInfo.CurrentUICulture;
            // An English display language adds no candidates; false makes Load keep the built-in
            // English.
            if (c.TwoLetterISOLanguageName == "en") return false;
            names.Add(c.Name);
            names.Add(c.TwoLetterISOLanguageName);
            if (c.TwoLetterISOLanguageName == "zh")
            {
                string name = c.Name.ToLowerInvariant();
                bool hant = name.Contains("hant") || name.EndsWith("-tw") || name.EndsWith("-hk")
                    || name.EndsWith("-mo") || name == "zh-cht";
                // Inserting at 1 puts the script guess right after the exact name: zh-HK gives
                // zh-HK, zh-TW, zh, then any zh-*.json.
                names.Insert(1, hant ? "zh-TW" : "zh-CN");
            }
            if (c.TwoLetterISOLanguageName == "nn" || c.TwoLetterISOLanguageName == "no")
                names.Add("nb");
            // Names found here may repeat ones already added; Load simply tries them in order.
            foreach (string path in Directory.GetFiles(dir, c.TwoLetterISOLanguageName + "-*.json"))
                names.Add(Path.GetFileNameWithoutExtension(path));
            return true;
        }

        // {0} takes the plural category of the word beside it: {0|one:one ZENVETOR|other:2 SOMOTEs}.
        // A single {0} is as before.  A category the text doesn't give, or an argument that
        // isn't a number, falls back to "other", then to nothing; if the translation won't
        // format, the English line is used.
        public static string T(string en, params object[] args)
        {
            string s;
            // A missing key, or no translation at all, falls back to the English text, which is
            // also the key.
            if (_t == null || !_t.TryGetValue(en, out s)) s = en;
            // Without arguments no formatting runs, so braces in the text come back as written.
            if (args.Length == 0) return s;
            try
            {
                return string.Format(Counted(s, args), args);
            }
            catch (FormatException)
            {
                // The English line gets the same Counted pass; if it too fails to format, the
                // exception reaches the caller.
                return string.Format(Counted(en, args), args);
            }
        }

        private static string Counted(string s, object[] args)
        {
            return CountWord.Replace(s, m =>
            {
                // Subtracting '0' turns the matched digit into an index; an index past the
                // arguments gives "other".
                int i = m.Groups[1].Value[0] - '0';
                long n;
                string cat = i < args.Length
                    && long.TryParse(Convert.ToString(args[i], CultureInfo.InvariantCulture), out n)
                    ? Category(n) : "other";
                string fallback = "";
                // Parts without a colon are skipped, and the first part naming the category wins;
                // with cat "few" and "one:x|other:y" the result is y.
                foreach (string part in m.Groups[2].Value.Split('|'))
                {
                    int k = part.IndexOf(':');
                    if (k < 0) continue;
                    if (part.Substring(0, k) == cat) return part.Substring(k + 1);
                    if (part.Substring(0, k) == "other") fallback = part.Substring(k + 1);
                }
                return fallback;
            });
        }

        // CLDR cardinal rules for whole numbers: English needs only one/other.
        private static string Category(long n)
        {
            // Only the language part counts: "pl-PL" uses the Polish rule.
            string lang = Code.Split('-')[0];
            long m10 = n % 10, m100 = n % 100;
            if (lang == "pl")
                return n == 1 ? "one" : m10 >= 2 && m10 <= 4 && !(m100 >= 12 && m100 <= 14) ? "few" : "many";
            if (lang == "ro")
                return n == 1 ? "one" : n == 0 || m100 >= 1 && m100 <= 19 ? "few" : "other";
            if (lang == "is")
                return m10 == 1 && m100 != 11 ? "one" : "other";
            if (lang == "ja" || lang == "ko" || lang == "zh")
                return "other";
            return n == 1 ? "one" : "other";
        }

        // The translation as a script to put at the head of a page: window.ZENVETOR_I18N,
        // followed by i18n.js.
        public static string PageScript(string uiDir)
        {
            // Null while English is active, so there is no page script for English.
            if (_json == null) return null;
            try
            {
                string js = File.ReadAllText(Path.Combine(uiDir, "i18n.js"), Encoding.UTF8);
                // The JSON text goes in unchanged as a JavaScript object literal ahead of i18n.js,
                // so that script can read it when it runs.
                return "window.ZENVETOR_I18N = " + _json + ";\n" + js;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
