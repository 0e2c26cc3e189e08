/*
 * Picks one JSON catalogue and keeps its string table for T and its raw text for PageScript; on
 * any failure it falls back to English, which has no table. Load takes the file from the saved
 * choice or, failing that, from the Windows display language through AddWindowsLanguage. T looks
 * up an English source string, resolves plural forms through Counted and Category using the loaded
 * Code, and then formats the arguments. Until Load succeeds, T and PageScript give English.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Zenvetor
{
    /// <summary>
    /// Translations loaded from i18n/&lt;language&gt;.json under the UI folder, for the text the host itself shows.
    /// The page gets the same catalogue through PageScript.
    /// </summary>
    internal static class Lang
    {
        /// <summary>Two lower-case letters, optionally followed by an upper-case region; anything else, such as a
        /// path, is rejected.</summary>
        public static bool IsChoice(string code)
        {
            return code != null && Regex.IsMatch(code, @"^[a-z]{2}(-[A-Z]{2})?$");
        }
        private static Dictionary<string, string> _t;
        private static string _json;
        public static string Code { get; private set; }
        static Lang() { Code = "en"; }

        public static void Load(string uiDir, string choice)
        {
            // Resets to English first, so every early return or caught failure below leaves
            // English active.
            _t = null; _json = null; Code = "en";
            try
            {
                if (choice == "en") return;
                string dir = Path.Combine(uiDir, "i18n");
                if (!Directory.Exists(dir)) return;
                var names = new List<string>();
                if (IsChoice(choice) && File.Exists(Path.Combine(dir, choice + ".json")))
                    names.Add(choice);
                else if (!AddWindowsLanguage(dir, names))
                    return;
                // The first candidate with an existing file wins, and later candidates are not
                // read.
                foreach (string name in names)
                {
                    string path = Path.Combine(dir, name + ".json");
                    if (!File.Exists(path)) continue;
                    string json = File.ReadAllText(path);
                    var all = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                        .Deserialize<Dictionary<string, object>>(json);
                    // A missing strings key throws and is caught below; a value that is not an
                    // object returns with no table.
                    var strs = all["strings"] as Dictionary<string, object>;
                    if (strs == null) return;                      // fall back to English in one piece
                    var t = new Dictionary<string, string>();
                    foreach (var kv in strs)
                        if (kv.Value is string) t[kv.Key] = (string)kv.Value;
                    object c;
                    // Code comes from the file's lang field when that is a string, else from the
                    // file name; Category reads its language part.
                    Code = all.TryGetValue("lang", out c) && c is string ? (string)c : name;
                    _t = t;
                    _json = json;
                    return;
                }
            }
            catch (Exception) { _t = null; _json = null; Code = "en"; }
        }

        /// <summary>Adds candidate catalogue names for the Windows display language; false when that language is English.</summary>
        private static bool AddWindowsLanguage(string dir, List<string> names)
        {
            CultureInfo info = CultureInfo.CurrentUICulture;
            if (info.TwoLetterISOLanguageName == "en") return false;
            names.Add(info.Name);                              // pt-BR
            names.Add(info.TwoLetterISOLanguageName);          // pt
            // Chinese gets a script-specific catalogue second in line: Hant, -TW, -HK or -MO
            // choose zh-TW, and anything else zh-CN. For zh-HK the order becomes zh-HK, zh-TW, zh.
            if (info.TwoLetterISOLanguageName == "zh")
            {
                string lower = info.Name.ToLowerInvariant();
                bool trad = lower.Contains("hant") || lower.EndsWith("-tw") || lower.EndsWith("-hk") || lower.EndsWith("-mo") || lower == "zh-cht";
                names.Insert(1, trad ? "zh-TW" : "zh-CN");
            }
            // Norwegian nn or no also tries nb, after the exact and two-letter names.
            if (info.TwoLetterISOLanguageName == "nn" || info.TwoLetterISOLanguageName == "no") names.Add("nb");
            // Then every regional file of the same language is tried, e.g. pt-PT.json when the
            // display language is pt-BR.
            foreach (string path in Directory.GetFiles(dir, info.TwoLetterISOLanguageName + "-*.json"))
                names.Add(Path.GetFileNameWithoutExtension(path));
            return true;
        }

        public static string T(string en, params object[] args)
        {
            string s;
            // The English text is the lookup key, and a missing translation uses the English as it
            // is.
            if (_t == null || !_t.TryGetValue(en, out s)) s = en;
            // Without arguments the string is returned unformatted, so braces stay literal.
            if (args.Length == 0) return s;
            // A translation that string.Format cannot parse is replaced by the English text,
            // counted and formatted with the same arguments.
            try { return string.Format(Counted(s, args), args); }
            catch (FormatException) { return string.Format(Counted(en, args), args); }
        }

        /// <summary>
        /// Matches {N|cat:text|…} with a single-digit argument index; the text cannot contain }.
        /// </summary>
        private static readonly Regex CountWord = new Regex(@"\{(\d)\|([^}]*)\}");

        private static string Counted(string s, object[] args)
        {
            return CountWord.Replace(s, delegate (Match m) {
                int idx = m.Groups[1].Value[0] - '0';
                long n;
                // Integer arguments choose a category; anything else, or an index beyond args,
                // uses other. Example: "{0} {0|one:file|other:files}" gives "3 files" for 3 and "1
                // file" for 1.
                string cat = idx < args.Length && long.TryParse(Convert.ToString(args[idx], CultureInfo.InvariantCulture), out n) ? Category(n) : "other";
                string other = "";
                foreach (string seg in m.Groups[2].Value.Split('|'))
                {
                    int k = seg.IndexOf(':');
                    if (k < 0) continue;
                    if (seg.Substring(0, k) == cat) return seg.Substring(k + 1);
                    if (seg.Substring(0, k) == "other") other = seg.Substring(k + 1);
                }
                // With no matching category and no other segment, the whole token becomes empty.
                return other;
            });
        }

        private static string Category(long n)
        {
            string lang = Code.Split('-')[0];
            long mod10 = n % 10, mod100 = n % 100;
            // Polish: 1 is one; 2–4, 22–24, 32–34 and so on are few, except 12–14; everything
            // else, e.g. 5, 12 or 25, is many.
            if (lang == "pl")
                return n == 1 ? "one" : (mod10 >= 2 && mod10 <= 4 && !(mod100 >= 12 && mod100 <= 14) ? "few" : "many");
            // Romanian: 1 is one; 0 and any number whose last two digits are 01–19, such as 19 or
            // 105, are few; 20 or 120 are other.
            if (lang == "ro")
                return n == 1 ? "one" : (n == 0 || (mod100 >= 1 && mod100 <= 19) ? "few" : "other");
            // Icelandic: a number ending in 1 but not 11, such as 21 or 31, is one.
            if (lang == "is")
                return (mod10 == 1 && mod100 != 11) ? "one" : "other";
            // Japanese, Korean and Chinese use other for every number.
            if (lang == "ja" || lang == "ko" || lang == "zh")
                return "other";
            return n == 1 ? "one" : "other";
        }

        /// <summary>The page is handed the selected catalogue verbatim, so browser and window translate the same way.</summary>
        public static string PageScript(string uiDir)
        {
            if (_json == null) return null;
            // Puts the catalogue in a window global ahead of the contents of i18n.js; null when
            // English is active or the script cannot be read.
            try { return "window.ZENVETOR_I18N = " + _json + ";\n" + File.ReadAllText(Path.Combine(uiDir, "i18n.js")); }
            catch (Exception) { return null; }
        }
    }
}
