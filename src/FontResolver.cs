/*
 * Turns a requested face name into a WPF FontFamily. Resolve scans the given folder once into a
 * static cache keyed by face name, then looks for an exact match or, failing that, a
 * case-insensitive prefix match. The family it builds ends with the fallback chain from
 * ScriptFallbacks. Any failure during the scan or the lookup falls through to the default family,
 * which carries the same chain.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
namespace Zenvetor
{
    // Display faces bundled in a fonts folder, resolved by family name. A face
    // found in that folder is preferred; Georgia is the fallback.
    public static class FontResolver
    {
        /// <summary>
        /// Filled on the first Resolve call from the folder that call passed; later calls reuse it
        /// without rescanning.
        /// </summary>
        private static Dictionary<string, FontFamily> _cache;

        public static FontFamily Resolve(string fontDir, string name)
        {
            // Helvetica isn't always installed, so fall back to Arial, with
            // script coverage appended for the same reason as below.
            if (name == "Helvetica") return new FontFamily("Helvetica, Arial, " + ScriptFallbacks());
            try
            {
                if (_cache == null)
                {
                    _cache = new Dictionary<string, FontFamily>();
                    foreach (var f in Fonts.GetFontFamilies(fontDir.TrimEnd('\\') + "\\"))
                    {
                        // family name = the face name in the "#Family" part
                        _cache[f.Source.Substring(f.Source.IndexOf('#') + 1)] = f;
                    }
                }
                string key = null;
                // The exact lookup uses the dictionary's default ordinal, case-sensitive comparer;
                // only the prefix scan ignores case.
                if (_cache.ContainsKey(name)) key = name;
                else
                {
                    // No exact match: take the first cached family whose name
                    // starts with the requested one.
                    foreach (var kv in _cache)
                        if (kv.Key.StartsWith(name, StringComparison.OrdinalIgnoreCase)) { key = kv.Key; break; }
                }
                if (key != null)
                    return new FontFamily(new Uri(fontDir.TrimEnd('\\') + "\\"), "./#" + key + ", " + ScriptFallbacks());
            }
            catch (Exception) { }
            // Explicit script fallbacks so Japanese, Korean, Chinese and Hindi
            // text still renders.
            return new FontFamily("Georgia, " + ScriptFallbacks());
        }

        // Bundled-then-system script fallbacks, ordered so the viewer's own
        // language comes first (ja, ko, zh, zhs/SC, hi).
        private static string ScriptFallbacks()
        {
            var order = new List<string> { "ja", "ko", "zh", "zhs", "hi" };
            // zh-CN maps to zhs; any other code is cut at its first hyphen, so ko-KR gives ko and
            // zh-TW gives zh.
            string code = Lang.Code == "zh-CN" ? "zhs" : Lang.Code.Split('-')[0];
            // Remove returns false for a language not in the list, which leaves the default order;
            // ko gives ko, ja, zh, zhs, hi.
            if (order.Remove(code)) order.Insert(0, code);
            var fb = new List<string>();
            // Each code adds two families; the last branch catches everything not matched earlier,
            // which here is only hi.
            foreach (var s in order)
                if (s == "ja") fb.AddRange(new[] { "Noto Sans JP", "Yu Gothic" });
                else if (s == "ko") fb.AddRange(new[] { "Pretendard", "Malgun Gothic" });
                else if (s == "zh") fb.AddRange(new[] { "Noto Sans TC", "Microsoft JhengHei" });
                else if (s == "zhs") fb.AddRange(new[] { "Noto Sans SC", "Microsoft YaHei" });
                else fb.AddRange(new[] { "Noto Sans Devanagari", "Nirmala UI" });
            return string.Join(", ", fb);
        }
    }
}
