/*
 * Small lookups for the missile code: resolving an item by name, finding the player seated in a
 * vehicle, toggling named child nodes, checking whether a vehicle carries a named mod, and
 * choosing a HUD anchor above an entity. Mod detection walks the vehicle item's mod arrays and
 * then its parts through reflection helpers that read members by name and swallow failures, so a
 * missing member just means no match. GM_WorldQueries finds a World method by name and parameter
 * type, caches it after one lookup, and fills one static list that every query returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace ElreTix
{
    public static class GM_Utils
    {
        public static ItemValue ResolveItemValue(string itemName)
        {
            // A null or empty name returns ItemValue.None without any lookup.
            if (string.IsNullOrEmpty(itemName)) return ItemValue.None;
            try
            {
                ItemValue iv = ItemClass.GetItem(itemName, _caseInsensitive: true);
                // The first lookup is accepted only when it yields a real item with type above 0.
                // Otherwise, or on an exception, a fresh ItemValue is built from the item class
                // id.
                if (iv != null && iv != ItemValue.None && iv.type > 0) return iv;
            }
            catch { }

            try
            {
                var ic = ItemClass.GetItemClass(itemName, _caseInsensitive: true);
                if (ic == null) return ItemValue.None;
                return new ItemValue(ic.Id, 0, 0, false, null, 1f);
            }
            catch { }

            return ItemValue.None;
        }

        public static int ResolveVehicleOperatorEntityId(EntityVehicle veh, int fallbackOwnerId)
        {
            if (veh == null) return fallbackOwnerId;
            try
            {
                // The first EntityPlayer in seats 0-7 wins, so the lowest occupied player seat is
                // the operator. If none is found or an exception occurs, fallbackOwnerId is
                // returned.
                for (int s = 0; s < 8; s++)
                {
                    var att = veh.GetAttached(s);
                    if (att is EntityPlayer ep) return ep.entityId;
                }
            }
            catch { }
            return fallbackOwnerId;
        }

        public static int ResolveVehicleOperatorEntityId(EntityVehicle veh, int fallbackOwnerId, int preferredSeat)
        {
            if (veh == null) return fallbackOwnerId;
            try
            {
                // A negative preferredSeat, an empty or non-player seat, or an exception falls
                // back to the seat scan in the two-argument overload.
                if (preferredSeat >= 0)
                {
                    var att = veh.GetAttached(preferredSeat);
                    if (att is EntityPlayer ep2) return ep2.entityId;
                }
            }
            catch { }

            return ResolveVehicleOperatorEntityId(veh, fallbackOwnerId);
        }

        public static void SetVisualNodeActive(Transform vehicleRoot, string visualNodeName, bool active)
        {
            if (vehicleRoot == null || string.IsNullOrEmpty(visualNodeName)) return;
            // Several names may be given, separated by commas, semicolons or pipes. For example,
            // "a, b|c" toggles a, b and c after trimming, and blank entries are skipped.
            var names = visualNodeName.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < names.Length; i++)
            {
                string n = names[i].Trim();
                if (string.IsNullOrEmpty(n)) continue;
                var t = GM_Hardpoints.FindNode(vehicleRoot, n);
                // SetActive is called only when the state differs. Names that
                // GM_Hardpoints.FindNode cannot resolve are ignored.
                if (t != null && t.gameObject.activeSelf != active)
                    t.gameObject.SetActive(active);
            }
        }

        public static bool VehicleHasMod(Entity vehicle, string modItemName)
        {
            // An empty mod name counts as present, so callers with no requirement always pass.
            if (string.IsNullOrEmpty(modItemName)) return true;

            EntityVehicle veh = vehicle as EntityVehicle;
            if (veh == null) return false;

            try
            {
                Vehicle v = veh.vehicle;
                if (v == null) return false;

                // The vehicle item's mod arrays are checked before the per-part members. Any
                // exception makes the answer false.
                if (TryHasModInItemValue(v.itemValue, modItemName)) return true;

                if (TryHasModInVehicleParts(v.vehicleParts, modItemName)) return true;
            }
            catch { }

            return false;
        }

        static bool TryHasModInItemValue(ItemValue vehicleItem, string modItemName)
        {
            if (vehicleItem == null || vehicleItem == ItemValue.None) return false;

            // Capitalised and lower-case member names are both tried, because reflection lookup is
            // case-sensitive. The first array holding an item with a matching name returns true.
            if (TryEnumerateItemValueArrayMember(vehicleItem, "Modifications", out var en))
                if (AnyItemValueNameMatch(en, modItemName)) return true;

            if (TryEnumerateItemValueArrayMember(vehicleItem, "CosmeticMods", out var en2))
                if (AnyItemValueNameMatch(en2, modItemName)) return true;

            if (TryEnumerateItemValueArrayMember(vehicleItem, "modifications", out var en3))
                if (AnyItemValueNameMatch(en3, modItemName)) return true;

            if (TryEnumerateItemValueArrayMember(vehicleItem, "cosmeticMods", out var en4))
                if (AnyItemValueNameMatch(en4, modItemName)) return true;

            return false;
        }

        static bool TryHasModInVehicleParts(IList parts, string modItemName)
        {
            if (parts == null) return false;

            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                if (part == null) continue;

                // A part whose modInstalled flag is false is skipped. A part without that bool
                // member is still checked.
                if (TryGetBoolMember(part, "modInstalled", out bool installed) && !installed) continue;

                // The first ItemValue-typed member found, in this order, supplies iv. Later names
                // are not tried, even if that item does not match.
                if (TryGetItemValueMember(part, "itemValue", out var iv) || TryGetItemValueMember(part, "ItemValue", out iv) || TryGetItemValueMember(part, "modItem", out iv) || TryGetItemValueMember(part, "installedItem", out iv))
                {
                    if (IsItemValueName(iv, modItemName)) return true;
                }

                if (TryGetStringMember(part, "modName", out string nm))
                {
                    if (!string.IsNullOrEmpty(nm) && nm.Equals(modItemName, StringComparison.OrdinalIgnoreCase)) return true;
                }

                if (TryGetStringMember(part, "installedMod", out string nm2))
                {
                    if (!string.IsNullOrEmpty(nm2) && nm2.Equals(modItemName, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }

            return false;
        }

        static bool TryEnumerateItemValueArrayMember(ItemValue iv, string memberName, out IEnumerable enumerable)
        {
            enumerable = null;
            if (iv == null) return false;

            try
            {
                Type t = iv.GetType();

                // The property is tried before the field. A property that is missing, null or not
                // enumerable falls through to the field lookup, and then to false.
                var prop = t.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (prop != null)
                {
                    object v = prop.GetValue(iv, null);
                    if (v is IEnumerable en)
                    {
                        enumerable = en;
                        return true;
                    }
                }

                var field = t.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    object v = field.GetValue(iv);
                    if (v is IEnumerable en)
                    {
                        enumerable = en;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures here are logged rather than swallowed, and the nested try keeps a
                // logging failure from escaping.
                try { Log.Warning($"GM_Utils.TryEnumerateItemValueArrayMember failed: {ex}"); } catch { }
            }

            return false;
        }

        static bool AnyItemValueNameMatch(IEnumerable en, string modItemName)
        {
            if (en == null) return false;

            foreach (object o in en)
            {
                // Elements that are not ItemValues, including nulls, are skipped.
                if (o is ItemValue iv)
                {
                    if (IsItemValueName(iv, modItemName)) return true;
                }
            }

            return false;
        }

        static bool IsItemValueName(ItemValue iv, string name)
        {
            try
            {
                // ItemValue.None never matches, and names compare case-insensitively.
                if (iv == null || iv == ItemValue.None) return false;
                string nm = iv.ItemClass?.GetItemName();
                return !string.IsNullOrEmpty(nm) && nm.Equals(name, StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            return false;
        }

        static bool TryGetBoolMember(object obj, string memberName, out bool value)
        {
            value = false;
            if (obj == null) return false;

            try
            {
                Type t = obj.GetType();

                var prop = t.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // The member type must be exactly bool. A same-named member of another type is
                // treated as absent.
                if (prop != null && prop.PropertyType == typeof(bool))
                {
                    value = (bool)prop.GetValue(obj, null);
                    return true;
                }

                var field = t.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(bool))
                {
                    value = (bool)field.GetValue(obj);
                    return true;
                }
            }
            catch { }
            return false;
        }

        static bool TryGetItemValueMember(object obj, string memberName, out ItemValue value)
        {
            value = ItemValue.None;
            if (obj == null) return false;

            try
            {
                Type t = obj.GetType();

                var prop = t.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Same exact-type rule, for ItemValue. A member that is found may still hold null,
                // which IsItemValueName rejects.
                if (prop != null && prop.PropertyType == typeof(ItemValue))
                {
                    value = (ItemValue)prop.GetValue(obj, null);
                    return true;
                }

                var field = t.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(ItemValue))
                {
                    value = (ItemValue)field.GetValue(obj);
                    return true;
                }
            }
            catch { }
            return false;
        }

        static bool TryGetStringMember(object obj, string memberName, out string value)
        {
            value = null;
            if (obj == null) return false;

            try
            {
                Type t = obj.GetType();

                var prop = t.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A string member that is found may hold null. Callers check for empty before
                // comparing.
                if (prop != null && prop.PropertyType == typeof(string))
                {
                    value = (string)prop.GetValue(obj, null);
                    return true;
                }

                var field = t.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(string))
                {
                    value = (string)field.GetValue(obj);
                    return true;
                }
            }
            catch { }
            return false;
        }

        public static Vector3 GetHudPoint(Entity t, float hudOffsetY)
        {
            if (t == null) return Vector3.zero;

            if (t is EntityAlive alive)
            {
                try
                {
                    // Eye position is looked up by reflection. Types without a matching method
                    // fall back to GetEyeHeight, then to a fixed 1.6. For example, an entity at
                    // y=10 with hudOffsetY 1 anchors at y=12.6 on the last path.
                    var m = AccessTools.Method(alive.GetType(), "GetEyePosition");
                    if (m != null && m.ReturnType == typeof(Vector3))
                    {
                        Vector3 eyePos = (Vector3)m.Invoke(alive, null);
                        return eyePos + (Vector3.up * hudOffsetY);
                    }

                    var m2 = AccessTools.Method(alive.GetType(), "GetEyeHeight");
                    if (m2 != null && m2.ReturnType == typeof(float))
                    {
                        float eyeH = (float)m2.Invoke(alive, null);
                        return alive.GetPosition() + (Vector3.up * (eyeH + hudOffsetY));
                    }
                }
                catch { }

                return alive.GetPosition() + (Vector3.up * (1.6f + hudOffsetY));
            }

            // Vehicles sit 1.5 above their position plus the offset. Any other entity gets only
            // the offset.
            if (t is EntityVehicle)
                return t.GetPosition() + (Vector3.up * (1.5f + hudOffsetY));

            return t.GetPosition() + (Vector3.up * hudOffsetY);
        }
    }

    public static class GM_WorldQueries
    {
        /// <summary>
        /// Set on the first resolve attempt, so resolution runs once. If nothing matched,
        /// miGetEntitiesInBounds stays null and every later query returns an empty list.
        /// </summary>
        private static bool boundsMethodResolved = false;
        private static MethodInfo miGetEntitiesInBounds = null;

        private static void ResolveGetEntitiesInBounds(World world)
        {
            if (boundsMethodResolved) return;
            boundsMethodResolved = true;

            if (world == null) return;

            Type wt = world.GetType();
            var methods = wt.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < methods.Length; i++)
            {
                var m = methods[i];
                // Takes the first method, in reflection order, whose name contains
                // GetEntitiesInBounds and that has at least one Bounds parameter.
                if (!m.Name.Contains("GetEntitiesInBounds")) continue;

                var ps = m.GetParameters();
                if (ps == null || ps.Length == 0) continue;

                bool hasBounds = false;
                for (int k = 0; k < ps.Length; k++)
                {
                    if (ps[k].ParameterType == typeof(Bounds)) { hasBounds = true; break; }
                }
                if (!hasBounds) continue;

                miGetEntitiesInBounds = m;
                break;
            }
        }

        /// <summary>
        /// Every call clears and returns this one shared list, so the next query empties and
        /// refills what a caller holds. Copy it to keep the results.
        /// </summary>
        static readonly List<Entity> tmpEnts = new List<Entity>(256);

        public static List<Entity> GetEntitiesInBounds(World world, Bounds b)
        {
            tmpEnts.Clear();
            if (world == null) return tmpEnts;

            ResolveGetEntitiesInBounds(world);
            if (miGetEntitiesInBounds == null) return tmpEnts;

            try
            {
                var ps = miGetEntitiesInBounds.GetParameters();

                // With the single-Bounds signature, entities come only from the return value.
                if (ps.Length == 1 && ps[0].ParameterType == typeof(Bounds))
                {
                    object o = miGetEntitiesInBounds.Invoke(world, new object[] { b });
                    if (o is IEnumerable enOut)
                    {
                        foreach (var it in enOut)
                        {
                            if (it is Entity e) tmpEnts.Add(e);
                        }
                    }
                    return tmpEnts;
                }

                object[] args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    Type pt = ps[i].ParameterType;

                    if (pt == typeof(Bounds))
                    {
                        args[i] = b;
                        continue;
                    }

                    // Any list parameter receives tmpEnts itself, so the method can fill it in
                    // place. bool, int and float get defaults, and every other type gets null.
                    if (typeof(IList).IsAssignableFrom(pt) || pt == typeof(List<Entity>))
                    {
                        args[i] = tmpEnts;
                        continue;
                    }

                    if (pt == typeof(bool)) { args[i] = false; continue; }
                    if (pt == typeof(int)) { args[i] = 0; continue; }
                    if (pt == typeof(float)) { args[i] = 0f; continue; }

                    args[i] = null;
                }

                // Entities from an enumerable return value are appended after whatever the call
                // already filled in.
                object outObj = miGetEntitiesInBounds.Invoke(world, args);

                if (outObj is IEnumerable en)
                {
                    foreach (var it in en)
                    {
                        if (it is Entity e) tmpEnts.Add(e);
                    }
                }

                return tmpEnts;
            }
            catch (Exception ex)
            {
                // On failure the list is emptied, so callers never see partial results.
                tmpEnts.Clear();
                try { Log.Warning($"GM_WorldQueries.GetEntitiesInBounds failed: {ex}"); } catch { Log.Warning("Logging failed."); }
                return tmpEnts;
            }
        }
    }
}
