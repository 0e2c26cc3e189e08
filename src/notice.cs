/*
 * Turns a JSON notice file into a Notice only when every field passes validation, and returns null
 * when nothing should be shown. FromFile checks the outer document, Check builds and normalizes
 * the notice, and NoticeText.Check cleans each language's strings. At display time, IsFor decides
 * visibility from the stored UTC window and audience, and For picks the texts. Recheck serializes
 * an existing notice and runs it back through Check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Zenvetor
{
    // A notice for the program's users, parsed and validated here.
    //
    // Text travels as an object keyed by lowercase language, values shaped {title, body,
    // button?, dismiss}; the getter falls back: exact tag -> primary subtag -> en.
    // Window: start at or before now, end after now (open-ended notices are refused).
    public class Notice {
        /// <summary>
        /// Public lowercase fields serialize under the same keys that Check reads, which is what
        /// lets Recheck round-trip a notice unchanged.
        /// </summary>
        public string id, start, end, audience, action, plan;          // start/end: ISO UTC
        public Dictionary<string, NoticeText> text;

        // The page the button opens; the plan picks monthly or yearly.
        public const string PlusPage = "https://store.example/pluspurchase/?plan=";
        /// <summary>
        /// For example, action "plus" with plan "monthly" gives PlusPage + "monthly", any other
        /// plan gives "yearly", and action "none" gives null. ScriptIgnore keeps this derived value
        /// out of serialized output.
        /// </summary>
        [ScriptIgnore]
        public string ActionUrl { get { return action == "plus" ? PlusPage + (plan == "monthly" ? "monthly" : "yearly") : null; } }

        // Visible inside its window, to everyone or only to users without Plus.
        public bool IsFor(bool isPlus, DateTime utcNow) {
            DateTime s, e;
            if (!TryUtc(start, out s) || !TryUtc(end, out e)) return false;
            // The start is inclusive and the end exclusive; an unparseable bound hides the notice.
            if (utcNow < s || utcNow >= e) return false;
            // After Check, the only other audience is "foundations", which is shown only when
            // isPlus is false.
            return audience == "everyone" || !isPlus;
        }

        public NoticeText For(string lang) {
            if (text == null) return null;
            // A null language counts as English; lowercasing matches the lowercased keys that
            // Check stores.
            var l = (lang ?? "en").ToLowerInvariant();
            NoticeText t;
            if (text.TryGetValue(l, out t)) return t;
            // For example, "pt-BR" becomes "pt-br"; if that key is missing, "pt" or "pt-pt"
            // matches, whichever the enumeration reaches first.
            var primary = l.Split('-')[0];
            foreach (var kv in text)
                if (kv.Key.Split('-')[0] == primary) return kv.Value;
            return text.TryGetValue("en", out t) ? t : null;
        }

        // Parse and validate one notice file ({version, windows?}); null when no notice
        // applies. Throws FormatException for anything that is not the expected document.
        public static Notice FromFile(string json) {
            Dictionary<string, object> doc;
            // Oversized, malformed or non-object input all surface as the same FormatException.
            try { doc = new JavaScriptSerializer { MaxJsonLength = 262144 }.Deserialize<Dictionary<string, object>>(json); }
            catch (Exception) { throw new FormatException("not JSON"); }
            object version;
            // Version must deserialize as an int equal to 1, so 1.0 or "1" is refused as not a
            // notice file.
            if (doc == null || !doc.TryGetValue("version", out version) || !(version is int) || (int)version != 1)
                throw new FormatException("not a notice file");
            object windows;
            // A missing windows entry means no notice rather than an error; a present but invalid
            // one also yields null from Check.
            if (!doc.TryGetValue("windows", out windows)) return null;
            return Check(windows as Dictionary<string, object>);
        }

        public static Notice Check(Dictionary<string, object> d) {
            if (d == null) return null;
            var n = new Notice { id = Str(d, "id") };
            // The id is 1 to 40 characters of lowercase letters, digits and hyphens, and may not
            // start with a hyphen.
            if (n.id == null || !Regex.IsMatch(n.id, "^[a-z0-9][a-z0-9-]{0,39}$")) return null;
            n.start = Str(d, "start");
            n.end = Str(d, "end");
            DateTime s, e;
            // For example, a start and end 63 days apart fail the 62-day limit, as does an end
            // equal to the start.
            if (!TryUtc(n.start, out s) || !TryUtc(n.end, out e) || e <= s || e - s > MaxLength) return null;
            // Rewriting both bounds in round-trip "o" form with a trailing Z means a later parse
            // yields the same instants. For example, 10:00+02:00 is stored as 08:00Z.
            n.start = s.ToString("o", CultureInfo.InvariantCulture);
            n.end = e.ToString("o", CultureInfo.InvariantCulture);
            n.audience = Str(d, "audience");
            if (n.audience != "foundations" && n.audience != "everyone") return null;
            // A missing or non-string action counts as "none"; any other value rejects the notice.
            n.action = Str(d, "action") ?? "none";
            if (n.action != "plus" && n.action != "none") return null;
            n.plan = Str(d, "plan") == "monthly" ? "monthly" : "yearly";
            object raw;
            var texts = d.TryGetValue("text", out raw) ? raw as Dictionary<string, object> : null;
            if (texts == null) return null;
            n.text = new Dictionary<string, NoticeText>();
            foreach (var kv in texts) {
                var l = (kv.Key ?? "").ToLowerInvariant();
                // Keys failing the tag pattern are skipped. The 40 cap counts only accepted texts,
                // so later valid languages are dropped once it is reached.
                if (!Regex.IsMatch(l, "^[a-z]{2}(-[a-z0-9]{2,4})?$") || n.text.Count >= 40) continue;
                var t = NoticeText.Check(kv.Value as Dictionary<string, object>, n.action != "none");
                // Keys differing only in case collapse to one entry, and the last accepted one
                // wins.
                if (t != null) n.text[l] = t;
            }
            // English must survive validation because For falls back to it.
            return n.text.ContainsKey("en") ? n : null;
        }

        // Recheck re-validates a notice whose checks have passed somewhere else — the round
        // trip keeps one set of checks behind every way of building a notice.
        public static Notice Recheck(Notice n) {
            if (n == null) return null;
            // Any failure during the round trip, not only a failed check, yields null.
            try { var j = new JavaScriptSerializer { MaxJsonLength = 262144 }; return Check(j.Deserialize<Dictionary<string, object>>(j.Serialize(n))); }
            catch (Exception) { return null; }
        }

        public static bool TryUtc(string iso, out DateTime utc) {
            // AssumeUniversal treats a time without an offset as UTC, and AdjustToUniversal
            // converts one with an offset; null or empty input returns false.
            return DateTime.TryParse(iso ?? "", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
        }

        static readonly TimeSpan MaxLength = TimeSpan.FromDays(62);
        /// <summary>
        /// Returns null for a null dictionary, a missing key or a non-string value.
        /// </summary>
        internal static string Str(Dictionary<string, object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) ? v as string : null; }
    }

    public class NoticeText {
        public string title, body, button, dismiss;
        /// <summary>
        /// The limits are 80 characters for the title, 320 for the body and 40 each for the button
        /// and dismiss labels, all measured after cleaning. The button is required only when the
        /// notice has an action.
        /// </summary>
        public static NoticeText Check(Dictionary<string, object> d, bool needsButton) {
            if (d == null) return null;
            var t = new NoticeText { title = Clean(Notice.Str(d, "title"), 80), body = Clean(Notice.Str(d, "body"), 320),
                button = Clean(Notice.Str(d, "button"), 40), dismiss = Clean(Notice.Str(d, "dismiss"), 40) };
            if (t.title == null || t.body == null || t.dismiss == null) return null;
            if (needsButton && t.button == null) return null;
            return t;
        }
        // Turn control characters into spaces, collapse whitespace and trim; empty or
        // over-long text is refused.
        static string Clean(string s, int max) {
            if (s == null) return null;
            var sb = new StringBuilder(s.Length);
            // U+2028 and U+2029 are not control characters but still break lines, so they are
            // replaced too. For example, "  Hi\r\n there " becomes "Hi there", 8 characters.
            foreach (var c in s) sb.Append(char.IsControl(c) || c == 0x2028 || c == 0x2029 ? ' ' : c);
            var t = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            return t.Length == 0 || t.Length > max ? null : t;
        }
    }
}
