/*
 * Keeps a per-airplane record of whether an engine's gear list has been replaced by flight-mode
 * gears, and of the ground gears it replaced. SwapToFlightGears saves the ground list, parses
 * flightGear1 onward from the vehicle properties through ParseFlightGears and ParseGearString, and
 * overwrites VPEngine.gears. SwapToGroundGears puts the saved list back and forgets it. Both
 * static collections are keyed by entityId and shared by every airplane. IsSwapped and
 * HasFlightGearConfig are what the engine-sound prefix checks to decide whether vanilla sound
 * updates run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// Swaps VPEngine.gears to flight-mode gears read from the vehicle
    /// properties (flightGear1..N), and restores the saved ground gears.
    ///
    /// Gear-string format in XML (comma-separated):
    ///   rpmMin, rpmMax, rpmDecel,
    ///   downShiftPoint, downShiftTo,
    ///   rpmAccel, upShiftPoint, upShiftTo,
    ///   accelSoundName, decelSoundName,
    ///   [pitchMin, pitchMax, volMin, volMax, pitchFadeMin, pitchFadeMax, pitchFadeRange, name]* repeated
    /// </summary>
    public static class FlightGearSwapper
    {
        /// <summary>Entity IDs whose engine gears are currently flight-mode.</summary>
        private static readonly HashSet<int> _swappedIds = new HashSet<int>();

        /// <summary>Saved ground gears per entity, restored on landing.</summary>
        private static readonly Dictionary<int, List<VPEngine.Gear>> _savedGears =
            new Dictionary<int, List<VPEngine.Gear>>();

        /// <summary>
        /// True only between a SwapToFlightGears call that installed gears and the next
        /// SwapToGroundGears call for this id. A swap that found no parseable flight gears never
        /// adds the id.
        /// </summary>
        public static bool IsSwapped(int entityId) => _swappedIds.Contains(entityId);

        /// <summary>
        /// Checks only whether a flightGear1 key exists in the root Values or in any class's
        /// Values, not whether its string parses. A missing Properties object, or any exception
        /// while reading, gives false.
        /// </summary>
        public static bool HasFlightGearConfig(EntityAirplanePro ap)
        {
            try
            {
                var props = ap.vehicle?.Properties;
                if (props == null) return false;
                if (props.Values != null && props.Values.ContainsKey("flightGear1"))
                    return true;
                if (props.Classes != null)
                    foreach (var kvp in props.Classes)
                        if (kvp.Value?.Values != null && kvp.Value.Values.ContainsKey("flightGear1"))
                            return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Stops the current engine sounds and replaces the engine gears with
        /// the flight gears.
        /// </summary>
        public static void SwapToFlightGears(EntityAirplanePro ap)
        {
            try
            {
                if (ap.vehicle == null) { Log.Warning("[FlightGearSwapper] vehicle is null"); return; }

                // The engine is looked up by the part tag "engine". When it is missing, each
                // part's tag and runtime type is logged and nothing is changed.
                var part = ap.vehicle.FindPart("engine");
                if (part == null)
                {
                    Log.Warning("[FlightGearSwapper] FindPart(engine) returned null");
                    if (ap.vehicle.vehicleParts != null)
                        foreach (var p in ap.vehicle.vehicleParts)
                            Log.Out($"[FlightGearSwapper]   part tag={p?.tag} type={p?.GetType().Name}");
                    return;
                }

                var engine = part as VPEngine;
                if (engine == null)
                {
                    Log.Warning($"[FlightGearSwapper] engine part is {part.GetType().Name}, not VPEngine");
                    return;
                }

                // Save ground gears on first entry only
                if (!_savedGears.ContainsKey(ap.entityId))
                    _savedGears[ap.entityId] = new List<VPEngine.Gear>(engine.gears);

                // The ground list is saved before parsing, so it stays saved even when parsing
                // finds nothing and the method returns without swapping; the next
                // SwapToGroundGears then restores that same list. Because the save is skipped when
                // an entry exists, a second swap without a restore keeps the first ground list
                // instead of saving the flight gears.
                var flightGears = ParseFlightGears(ap);
                if (flightGears == null || flightGears.Count == 0)
                {
                    Log.Warning("[FlightGearSwapper] no flightGear1..N found in XML — vanilla silenced but no custom sound");
                    return;
                }

                // stop the ground gear's sounds before swapping
                engine.stopEngineSounds();

                // Clear and AddRange edit the engine's own list in place, so the saved copy (a
                // separate List holding the same Gear objects) is unaffected.
                engine.gears.Clear();
                engine.gears.AddRange(flightGears);
                // The index is reset to the first gear so it cannot point past the end of a
                // shorter list.
                engine.gearIndex = 0;

                // The id is marked only after the gears are in place. An exception earlier skips
                // this and is logged instead.
                _swappedIds.Add(ap.entityId);
                Log.Out($"[FlightGearSwapper] swapped to {flightGears.Count} flight gear(s) for entity {ap.entityId}");
            }
            catch (Exception ex) { Log.Error($"[FlightGearSwapper] SwapToFlightGears: {ex}"); }
        }

        /// <summary>
        /// The id is unmarked first, so the sound prefix stops treating the airplane as swapped
        /// even when no engine or saved list is found. When a saved list exists, it is copied back,
        /// the gear index is reset to 0 and the entry is removed, so the next flight entry saves a
        /// fresh ground list.
        /// </summary>
        public static void SwapToGroundGears(EntityAirplanePro ap)
        {
            try
            {
                _swappedIds.Remove(ap.entityId);

                if (!(ap.vehicle?.FindPart("engine") is VPEngine engine)) return;
                // Without a saved entry there is nothing to restore, and the engine keeps whatever
                // gears it has.
                if (!_savedGears.TryGetValue(ap.entityId, out var saved)) return;

                // stop the flight gear's sounds before restoring
                engine.stopEngineSounds();

                engine.gears.Clear();
                engine.gears.AddRange(saved);
                engine.gearIndex = 0;

                _savedGears.Remove(ap.entityId);
                Log.Out($"[FlightGearSwapper] restored {saved.Count} ground gear(s) for entity {ap.entityId}");
            }
            catch (Exception ex) { Log.Error($"[FlightGearSwapper] SwapToGroundGears: {ex}"); }
        }

        // -- Parse ----------------------------------------------------------------

        private static List<VPEngine.Gear> ParseFlightGears(EntityAirplanePro ap)
        {
            // flightGear1..N may be in vehicle.Properties.Values or in a class's
            // Values (usually Classes["engine"]). Check the root first, then the
            // engine class, then any class.
            DynamicProperties src = null;
            try
            {
                var rootProps = ap.vehicle?.Properties;
                if (rootProps == null) { Log.Warning("[FlightGearSwapper] vehicle.Properties is null"); return null; }
                if (rootProps.Values != null && rootProps.Values.ContainsKey("flightGear1"))
                {
                    src = rootProps;
                    Log.Out("[FlightGearSwapper] found flightGear1 in vehicle.Properties.Values");
                }
                // The engine class is consulted only when the root has no flightGear1. The scan of
                // every class runs only when neither matched, and the first class in the
                // dictionary's enumeration order that has the key wins.
                if (src == null && rootProps.Classes != null &&
                    rootProps.Classes.TryGetValue("engine", out var engineClass) &&
                    engineClass?.Values != null &&
                    engineClass.Values.ContainsKey("flightGear1"))
                {
                    src = engineClass;
                    Log.Out("[FlightGearSwapper] found flightGear1 in vehicle.Properties.Classes[\"engine\"]");
                }
                // safety: also check any other class that might have it
                if (src == null && rootProps.Classes != null)
                    foreach (var kv in rootProps.Classes)
                        if (kv.Value?.Values != null && kv.Value.Values.ContainsKey("flightGear1"))
                        { src = kv.Value; Log.Out($"[FlightGearSwapper] found flightGear1 in class \"{kv.Key}\""); break; }
                // With no source, the top-level keys are logged and null is returned;
                // SwapToFlightGears treats null the same as an empty list.
                if (src == null)
                {
                    Log.Warning("[FlightGearSwapper] flightGear1 not found in vehicle.Properties");
                    Log.Out($"[FlightGearSwapper] vehicle.Properties top keys: {(rootProps.Values != null ? string.Join(", ", rootProps.Values.Keys) : "null")}");
                    return null;
                }
            }
            catch (Exception ex) { Log.Error($"[FlightGearSwapper] ParseFlightGears lookup: {ex}"); return null; }

            // Keys flightGear1 through flightGear8 are read in order, and reading stops at the
            // first missing or blank key, so if flightGear3 is absent every later gear is dropped.
            // A string that fails to parse is logged and skipped without stopping the loop, so the
            // list can hold fewer gears than there are keys.
            var list = new List<VPEngine.Gear>();
            for (int i = 1; i < 9; i++)
            {
                string key = "flightGear" + i;
                if (!src.Values.TryGetValue(key, out var raw) || string.IsNullOrEmpty(raw?.Trim()))
                    break;
                var gear = ParseGearString(raw);
                if (gear != null) list.Add(gear);
                else Log.Warning($"[FlightGearSwapper] failed to parse {key}");
            }
            return list;
        }

        /// <summary>
        /// Parses one gear string:
        ///   rpmMin, rpmMax, rpmDecel,
        ///   downShiftPoint, downShiftTo,
        ///   rpmAccel, upShiftPoint, upShiftTo,
        ///   accelSoundName, decelSoundName,
        ///   then, per sound range:
        ///     [pitchMin, pitchMax, volMin, volMax, pitchFadeMin, pitchFadeMax, pitchFadeRange, name]
        /// </summary>
        private static VPEngine.Gear ParseGearString(string raw)
        {
            // The first ten comma-separated fields are required. With fewer, an index runs past
            // the array and the catch turns that into a logged null. Numbers use the invariant
            // culture, so a dot is the decimal separator; a field that fails TryParse leaves that
            // member at 0.
            try
            {
                var culture = CultureInfo.InvariantCulture;
                var styles = NumberStyles.Float;
                var part = raw.Split(',');

                var gear = new VPEngine.Gear();
                int pos = 0;
                float.TryParse(part[pos++].Trim(), styles, culture, out gear.rpmMin);
                float.TryParse(part[pos++].Trim(), styles, culture, out gear.rpmMax);
                float.TryParse(part[pos++].Trim(), styles, culture, out gear.rpmDecel);
                float.TryParse(part[pos++].Trim(), styles, culture, out gear.rpmDownShiftPoint);
                float.TryParse(part[pos++].Trim(), styles, culture, out gear.rpmDownShiftTo);
                float.TryParse(part[pos++].Trim(), styles, culture, out gear.rpmAccel);
                float.TryParse(part[pos++].Trim(), styles, culture, out gear.rpmUpShiftPoint);
                float.TryParse(part[pos++].Trim(), styles, culture, out gear.rpmUpShiftTo);
                // Sound names are taken as trimmed text with no validation, so an empty field
                // gives an empty name.
                gear.accelSoundName = part[pos++].Trim();
                gear.decelSoundName = part[pos++].Trim();

                // Each complete group of eight trailing fields becomes one SoundRange, and
                // leftover fields are ignored. With 26 fields, (26 - 10) / 8 = 2 ranges; with 22
                // fields there is 1 range and the last four are dropped. With no complete group,
                // soundRanges is not assigned.
                int rangeCount = (part.Length - pos) / 8;
                if (rangeCount > 0)
                {
                    gear.soundRanges = new VPEngine.SoundRange[rangeCount];
                    for (int r = 0; r < rangeCount; r++)
                    {
                        var sr = new VPEngine.SoundRange();
                        gear.soundRanges[r] = sr;
                        // Group r starts at field 10 + r * 8, so the second range reads fields 18
                        // to 25.
                        int off = pos + r * 8;
                        float.TryParse(part[off + 0].Trim(), styles, culture, out sr.pitchMin);
                        float.TryParse(part[off + 1].Trim(), styles, culture, out sr.pitchMax);
                        float.TryParse(part[off + 2].Trim(), styles, culture, out sr.volumeMin);
                        float.TryParse(part[off + 3].Trim(), styles, culture, out sr.volumeMax);
                        float.TryParse(part[off + 4].Trim(), styles, culture, out sr.pitchFadeMin);
                        float.TryParse(part[off + 5].Trim(), styles, culture, out sr.pitchFadeMax);
                        float.TryParse(part[off + 6].Trim(), styles, culture, out sr.pitchFadeRange);
                        // A tiny amount is added so that a parsed 0 becomes 0.00001 rather than
                        // exactly zero; other values shift negligibly.
                        sr.pitchFadeRange += 0.00001f;
                        sr.name = part[off + 7].Trim();
                    }
                }
                return gear;
            }
            catch (Exception ex) { Log.Error($"[FlightGearSwapper] ParseGearString: {ex}\nraw: {raw}"); return null; }
        }
    }
}
