/*
 * Holds per-seat settings parsed from one text value of key=value pairs, and hands them out as
 * strings, numbers, booleans or Unity KeyCodes. Each getter falls back to a caller-supplied
 * default, and keys are compared without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ElreTix {
    // ----------------------------
    // SEAT CONFIG PARSER
    // ----------------------------
    public class VW_SeatConfig {
        readonly Dictionary<string, string> kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void SetString(string key, string value) {
            if (string.IsNullOrEmpty(key)) return;
            // A null value is stored as empty text, which every getter treats like a missing value
            // and answers with its default.
            kv[key] = value ?? "";
        }

        /// <summary>
        /// Splits on ';' and line breaks. Each segment needs an '=' after at least one character,
        /// and only the first '=' splits, so "A=b=c" stores "b=c" under A. Segments without a key
        /// are skipped, and a repeated key keeps its last value.
        /// </summary>
        public static VW_SeatConfig Parse(string value) {
            var cfg = new VW_SeatConfig();
            if (string.IsNullOrEmpty(value)) return cfg;

            var parts = value.Split(new char[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) {
                var t = parts[i].Trim();
                if (t.Length == 0) continue;

                int eq = t.IndexOf('=');
                if (eq > 0) {
                    string k = t.Substring(0, eq).Trim();
                    string v = t.Substring(eq + 1).Trim();
                    if (k.Length == 0) continue;
                    cfg.kv[k] = v;
                }
            }

            return cfg;
        }

        public string GetString(string key, string def = "") {
            string v;
            if (kv.TryGetValue(key, out v) && !string.IsNullOrEmpty(v)) return v;
            return def;
        }

        /// <summary>
        /// Tries an invariant integer first, then rounds a float, so "3.7" gives 4; text that is
        /// neither returns def.
        /// </summary>
        public int GetInt(string key, int def = 0) {
            string v;
            if (!kv.TryGetValue(key, out v)) return def;

            int i;
            if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return i;

            float f;
            if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return Mathf.RoundToInt(f);

            return def;
        }

        public float GetFloat(string key, float def = 0f) {
            string v;
            if (!kv.TryGetValue(key, out v)) return def;

            float f;
            if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return f;

            return def;
        }

        public bool GetBool(string key, bool def = false) {
            string v;
            if (!kv.TryGetValue(key, out v)) return def;

            bool b;
            if (bool.TryParse(v, out b)) return b;

            int i;
            if (int.TryParse(v, out i)) return i != 0;

            return def;
        }

        /// <summary>
        /// Names match KeyCode members in any letter case, so "space" gives KeyCode.Space. Empty or
        /// unknown names return def.
        /// </summary>
        public KeyCode GetKey(string key, KeyCode def) {
            string v = GetString(key, null);
            if (string.IsNullOrEmpty(v)) return def;

            KeyCode kc;
            if (Enum.TryParse(v, true, out kc)) return kc;

            return def;
        }
    }
}
