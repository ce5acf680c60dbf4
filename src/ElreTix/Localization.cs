// Simple localization stub for Vehicle Mods scripts.
// Uses GamePrefs.GetString(EnumGamePrefs.Language) to determine language
// and falls back to English. You can extend `dict` with more languages.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElreTix
{
    /// <summary>
    /// Keeps UI strings per language code in the static dict. The built-in English entries seed it,
    /// and the external loaders add to it or overwrite it. T reads the dict on every call, so a key
    /// loaded from a file replaces the built-in text for the same language.
    /// </summary>
    public static class Localization
    {
        // Language -> key -> text
        private static readonly Dictionary<string, Dictionary<string, string>> dict = new Dictionary<string, Dictionary<string, string>>
        {
            {
                "en", new Dictionary<string, string>
                {
                    { "HUD_SEATS", "SEATS (TAB frees mouse)" },
                    { "HUD_AMMO", "Ammo" },
                    { "HUD_RACK", "Rack" },
                    { "HUD_RELOAD", "Reload" },
                    { "HUD_AP_ON", "AP: ON" },
                    { "HUD_AP_OFF", "AP: OFF" },
                    { "HUD_GM_ON", "GM: AUTO" },
                    { "HUD_GM_OFF", "GM: OFF" },
                    { "HUD_NO_AMMO", "No Ammo" },
                    { "HUD_RELOADING", "Reloading..." },
                    { "HUD_WEAPON_MG", "Machine Gun" },
                    { "HUD_WEAPON_MISSILE", "Missiles" },
                    { "HUD_MODE_SEAT", "Seat Mode" },
                    { "HUD_MODE_CAMERA", "Camera" },
                    // VehicleKeybinds UI
                    { "VK_TITLE", "Vehicle Keybinds" },
                    { "VK_EDITING", "Editing vehType: {0}  ({1})" },
                    { "VK_IN_VEHICLE", "IN VEHICLE" },
                    { "VK_ON_FOOT", "ON FOOT" },
                    { "VK_HELP_CLICK", "Right click: rebind | Left click: reset" },
                    { "VK_WAITING", "Press a {0} for: {1}  (ESC cancels)" },
                    { "VK_DEV_KB", "KB" },
                    { "VK_DEV_PAD", "PAD" },
                    { "VK_GLOBAL_HEADER", "GLOBAL (one key for all seats)" },
                    { "VK_GLOBAL_SUB", "KB = keyboard | PAD = gamepad (joystick buttons)" },
                    { "VK_ROW_FIRE", "Fire" },
                    { "VK_ROW_AMMO", "Reload/Ammo" },
                    { "VK_ROW_CAMERA", "Camera" },
                    { "VK_ROW_FREELOOK", "Free Look" },
                    { "VK_ROW_TVOL", "Airplane <-> TVOL" },
                    { "VK_ROW_YAWLEFT", "Yaw Left" },
                    { "VK_ROW_YAWRIGHT", "Yaw Right" },
                    { "VK_TAG_KB", "KB" },
                    { "VK_TAG_PAD", "PAD" },
                    { "VK_BTN_WAIT", "..." },
                    { "VK_DEF", "(def: {0})" }
                            ,{ "VK_ROW_TOW_HITCH", "Tow Hitch" }
                    ,{ "TOW_ATTACHED", "Trailer attached" }
                    ,{ "TOW_DETACHED", "Trailer detached" }
                    ,{ "TOW_MOD_REQUIRED", "Tow hitch mod required" }
                    ,{ "TOW_MOD_REQUIRED_NAMED", "Required mod not installed: {0}" }
                }
            }
        };

        /// <summary>
        /// Current two-letter code used by T. It may name a language that has no table; lookups
        /// then fall through to English.
        /// </summary>
        private static string lang;

        /// <summary>
        /// Runs once before first use. It resolves the game's language preference to a code, using
        /// "en" when the preference cannot be recognized, then merges an external file. Any failure
        /// while loading is swallowed, so the built-in English table stays usable.
        /// </summary>
        static Localization()
        {
            string langPref = null;
            langPref = GamePrefs.GetString((EnumGamePrefs)215); // GamePrefs.Language
            string candidate = NormalizeLangCode(langPref);
            lang = !string.IsNullOrEmpty(candidate) ? candidate : "en";

            // Attempt to load an external localization file (CSV or legacy XML).
            try { LoadExternalLocalization(); } catch { }
        }

        /// <summary>
        /// Looks up key in the current language, then in English, then returns the key itself, so a
        /// missing entry shows its key rather than throwing. Example: preference "German"
        /// normalizes to "de". If a loaded file added a "de" table, lang switches to it; otherwise
        /// lang is unchanged and English fills keys the current table lacks.
        /// </summary>
        public static string T(string key)
        {
            // If the game language changed at runtime, update our runtime language so
            // that we can pick up external localization entries.
            string langPref = GamePrefs.GetString((EnumGamePrefs)215);
            string candidate = NormalizeLangCode(langPref);
            if (!string.IsNullOrEmpty(candidate) && candidate != lang)
            {
                // Only switches to languages that already have a table, so a change to a language
                // with no table keeps the previous language.
                if (dict.ContainsKey(candidate)) lang = candidate;
            }

            if (dict.TryGetValue(lang, out Dictionary<string, string> d) && d.TryGetValue(key, out string v))
                return v;
            if (dict.TryGetValue("en", out Dictionary<string, string> e) && e.TryGetValue(key, out string ev))
                return ev;
            return key; // fallback to key
        }



        /// <summary>
        /// Turns a language name or locale string into a lowercase two-letter code, or null when it
        /// cannot. Examples: " de " gives "de". "pt_BR" becomes "pt-BR" and gives "pt". "English"
        /// and "Deutsch" go through the name map to "en" and "de". "eng" matches nothing and gives
        /// null.
        /// </summary>
        private static string NormalizeLangCode(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            try
            {
                raw = raw.Trim();
                // Any two-character input is returned as a code without checking it against known
                // languages.
                if (raw.Length == 2) return raw.ToLowerInvariant();
                raw = raw.Replace('_', '-');
                var parts = raw.Split(new[] { '-' }, StringSplitOptions.None);
                // Takes the leading segment when it has two letters, so region suffixes such as
                // "-US" are dropped.
                if (parts.Length > 0 && parts[0].Length == 2) return parts[0].ToLowerInvariant();
                var lower = raw.ToLowerInvariant();
                // Name lookup ignores case. The whole string is tried first, then only the part
                // before the first hyphen.
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "spanish", "es" }, { "español", "es" }, { "espanol", "es" }, { "spanish (spain)", "es" },
                    { "english", "en" }, { "french", "fr" }, { "français", "fr" }, { "german", "de" }, { "deutsch", "de" },
                    { "italian", "it" }, { "italiano", "it" }, { "portuguese", "pt" }, { "português", "pt" }, { "russian", "ru" }, { "русский", "ru" }, { "chinese", "zh" }, { "中文", "zh" }
                };
                if (map.TryGetValue(lower, out string mapped)) return mapped;
                if (parts.Length > 0 && map.TryGetValue(parts[0].ToLowerInvariant(), out mapped)) return mapped;
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Probes ten fixed paths under the game folder in order, from mod-specific folders down to
        /// the game root, and merges only the first file that exists. A file that throws while
        /// loading is logged, and the search moves on to the next candidate.
        /// </summary>
        private static void LoadExternalLocalization()
        {
            string dataP = UnityEngine.Application.dataPath;
            // Application.dataPath points at the game's data folder, so its parent is taken as the
            // game root. The fallback keeps a usable path when there is no parent.
            string gameRootLoc = System.IO.Path.GetDirectoryName(dataP) ?? dataP;
            var candidates = new[] {
                System.IO.Path.Combine(gameRootLoc, "Mods", "Zenvovan", "Localization.csv"),
                System.IO.Path.Combine(gameRootLoc, "Mods", "Zenvovan", "Localization.xml"),
                System.IO.Path.Combine(gameRootLoc, "Mods", "00-ZenvovanVehicleCore", "Config", "Localization.csv"),
                System.IO.Path.Combine(gameRootLoc, "Mods", "00-ZenvovanVehicleCore", "Config", "Localization.xml"),
                System.IO.Path.Combine(gameRootLoc, "Mods", "Localization.csv"),
                System.IO.Path.Combine(gameRootLoc, "Mods", "Localization.xml"),
                System.IO.Path.Combine(gameRootLoc, "config", "Localization.csv"),
                System.IO.Path.Combine(gameRootLoc, "config", "Localization.xml"),
                System.IO.Path.Combine(gameRootLoc, "Localization.csv"),
                System.IO.Path.Combine(gameRootLoc, "Localization.xml")
            };

            foreach (var p in candidates)
            {
                try
                {
                    if (!System.IO.File.Exists(p)) continue;
                    var lower = p.ToLowerInvariant();
                    if (lower.EndsWith(".csv") || lower.EndsWith(".txt"))
                    {
                        ParseCsv(p);
                        UnityEngine.Debug.Log("Localization: loaded external CSV: " + p);
                        break;
                    }
                    else if (lower.EndsWith(".xml"))
                    {
                        ParseXml(p);
                        UnityEngine.Debug.Log("Localization: loaded external XML: " + p);
                        break;
                    }
                    // An existing file with any other extension also ends the search without
                    // loading it.
                    break;
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning("Localization: failed to load " + p + ": " + ex.Message);
                    continue;
                }
            }
        }

        /// <summary>
        /// Reads a table whose first row is a header: the first column holds keys and each further
        /// column a language. Example: header "Key,English,Deutsch" maps columns to "en" and "de",
        /// and row "HUD_AMMO,Ammo,Munition" stores both texts. Files with fewer than two lines or
        /// fewer than two header columns are ignored. Each line is split on its own, so a quoted
        /// value cannot span lines.
        /// </summary>
        private static void ParseCsv(string path)
        {
            var lines = File.ReadAllLines(path);
            if (lines == null || lines.Length < 2) return;
            var header = SplitCsvLine(lines[0]);
            if (header.Length < 2) return;
            // Header names that do not normalize are kept trimmed and lowercased, so an unknown
            // column still gets its own table. A blank header cell yields an empty code, and that
            // column is skipped.
            var langs = header.Skip(1).Select(h => NormalizeLangCode(h) ?? h.Trim().ToLowerInvariant()).ToArray();
            foreach (var l in langs) { if (string.IsNullOrEmpty(l)) continue; if (!dict.ContainsKey(l)) dict[l] = new Dictionary<string, string>(); }

            for (int i = 1; i < lines.Length; i++)
            {
                var cols = SplitCsvLine(lines[i]);
                if (cols.Length < 1) continue;
                string key = cols[0].Trim();
                if (string.IsNullOrEmpty(key)) continue;
                // Stops at the shorter of header and row, so short rows leave other languages
                // untouched and surplus cells are ignored. An empty cell still overwrites an
                // existing value with an empty string.
                for (int c = 1; c <= langs.Length && c < cols.Length; c++)
                {
                    var lang = langs[c - 1];
                    if (string.IsNullOrEmpty(lang)) continue;
                    string value = cols[c].Trim();
                    // Strips one remaining pair of surrounding quotes from the trimmed cell.
                    if (value.StartsWith("\"") && value.EndsWith("\"")) value = value.Substring(1, value.Length - 2);
                    dict[lang][key] = value;
                }
            }
        }

        /// <summary>
        /// Extracts entries with regular expressions rather than an XML parser. It expects entry
        /// elements whose children are named by language, e.g. &lt;entry
        /// key="HUD_AMMO"&gt;&lt;english&gt;Ammo&lt;/english&gt;&lt;de&gt;Munition&lt;/de&gt;&lt;/entry&gt;
        /// stores "Ammo" under "en" and "Munition" under "de". Values are trimmed but entities are
        /// not decoded, and later entries overwrite earlier ones for the same key and language.
        /// </summary>
        private static void ParseXml(string path)
        {
            var text = File.ReadAllText(path);
            if (string.IsNullOrEmpty(text)) return;
            // The lazy body match ends at the first closing entry tag. Key must be the only
            // attribute for an entry to match.
            var entryRx = new Regex("<entry\\s+key\\s*=\\s*\"([^\"]+)\"\\s*>\\s*(.*?)\\s*</entry>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // The backreference requires the closing tag to repeat the opening tag's name, so each
            // language element is matched as one pair.
            var langRx = new Regex("<([a-zA-Z_\\-]+)[^>]*>(.*?)</\\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            foreach (Match m in entryRx.Matches(text))
            {
                string key = m.Groups[1].Value;
                string body = m.Groups[2].Value;
                if (string.IsNullOrEmpty(key)) continue;
                foreach (Match lm in langRx.Matches(body))
                {
                    string tag = lm.Groups[1].Value;
                    string value = lm.Groups[2].Value ?? string.Empty;
                    string code = NormalizeLangCode(tag) ?? tag.ToLowerInvariant();
                    if (string.IsNullOrEmpty(code)) continue;
                    if (!dict.ContainsKey(code)) dict[code] = new Dictionary<string, string>();
                    dict[code][key] = value.Trim();
                }
            }
        }

        /// <summary>
        /// Splits one CSV line on commas, honouring double-quoted fields in which a doubled quote
        /// stands for one quote character. Example: a,"b,c","say ""hi""" gives a, then b,c, then
        /// say "hi". A null or empty line gives no columns, a leading comma gives an empty first
        /// column, and a trailing comma adds no empty last column.
        /// </summary>
        private static string[] SplitCsvLine(string line)
        {
            var cols = new System.Collections.Generic.List<string>();
            if (line == null) return cols.ToArray();
            int i = 0; int len = line.Length;
            while (i < len)
            {
                if (line[i] == '"')
                {
                    i++;
                    int start = i; string cur = "";
                    while (i < len)
                    {
                        if (line[i] == '"')
                        {
                            // A quote followed by another quote is an escaped quote; a single
                            // quote closes the field.
                            if (i + 1 < len && line[i + 1] == '"') { cur += "\""; i += 2; continue; } else { i++; break; }
                        }
                        cur += line[i]; i++;
                    }
                    cols.Add(cur);
                    if (i < len && line[i] == ',') i++;
                }
                else
                {
                    int start = i; while (i < len && line[i] != ',') i++;
                    cols.Add(line.Substring(start, i - start));
                    if (i < len && line[i] == ',') i++;
                }
            }
            return cols.ToArray();
        }
    }
}
