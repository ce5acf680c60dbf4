/*
 * Turns an ammo item's configuration into a GuidedMissileAmmoFx bundle of settings for a guided
 * missile. Resolve fills every field with a built-in default, looks the ammo up by name, then
 * overrides fields from the item's own properties, falling back to values stored on the item's
 * actions. The plain Get helpers read item-level properties only, and the Any variants add the
 * action fallback. When nothing is found or parses, each returns the default it is given. Many
 * optional settings also carry a has flag, so callers can tell a configured value from a built-in
 * default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ElreTix {
    public static class GuidedMissileAmmo {
        /// <summary>
        /// Reads an item-level property as an integer. A plain integer string is used as is;
        /// otherwise an invariant-culture float is rounded, so "2.6" gives 3. A missing key,
        /// unparseable text, a null item or any exception yields def.
        /// </summary>
        private static int GetInt(ItemClass item, string key, int def) {
            try {
                string v;
                if (item != null && item.Properties?.Values != null && item.Properties.Values.TryGetValue(key, out v)) {
                    int i;
                    if (int.TryParse(v, out i)) return i;
                    float f;
                    if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                        return Mathf.RoundToInt(f);
                }
            } catch {
            }
            return def;
        }

        /// <summary>
        /// Accepts "true" or "false" in any letter case, then falls back to an integer where any
        /// non-zero number means true ("0" gives false, "2" gives true). Anything else, or a
        /// missing key, returns def.
        /// </summary>
        private static bool GetBool(ItemClass item, string key, bool def) {
            try {
                string v;
                if (item != null && item.Properties?.Values != null && item.Properties.Values.TryGetValue(key, out v)) {
                    bool b;
                    if (bool.TryParse(v, out b)) return b;
                    int i;
                    if (int.TryParse(v, out i)) return i != 0;
                }
            } catch {
            }
            return def;
        }

        /// <summary>
        /// True when the key exists on the item itself, even with an empty value, or when any of
        /// the item's actions holds a non-empty value for it. Resolve uses this to decide whether a
        /// setting is configured at all, which is what sets the matching has flag.
        /// </summary>
        private static bool HasKeyAny(ItemClass item, string key) {
            try {
                if (item != null && item.Properties?.Values != null && item.Properties.Values.ContainsKey(key)) return true;
            } catch {
            }
            try {
                string action;
                if (TryGetActionValue(item, key, out action)) return true;
            } catch {
            }
            return false;
        }

        /// <summary>
        /// Normalises the GM_WeaponNode value. When the text before the first ';' names a node (it
        /// contains weaponnode or weponnode, or is exactly node, in any case), only the trimmed
        /// text after the ';' is returned, so "Node;barrel" gives "barrel". Otherwise the whole
        /// trimmed string is kept with commas turned into semicolons, so "a,b" gives "a;b". Null,
        /// empty or whitespace-only input gives an empty string.
        /// </summary>
        private static string ParseWeaponNodeValue(string raw) {
            if (string.IsNullOrEmpty(raw)) return "";
            string v = raw.Trim();
            if (v.Length == 0) return "";
            // Generic support for weird prefixes like "Node ; toweraa" or "weaponnode; toweraa".
            int split = v.IndexOf(';');
            if (split >= 0) {
                string prefix = v.Substring(0, split).Trim().ToLowerInvariant();
                // A ';' at the very end leaves an empty suffix, which skips the prefix rule and
                // falls through to the comma replacement.
                string suffix = (split < v.Length - 1) ? v.Substring(split + 1).Trim() : "";
                if (!string.IsNullOrEmpty(suffix) &&
                    (prefix.Contains("weaponnode") || prefix.Contains("weponnode") || prefix == "node")) {
                    return suffix;
                }
            }
            // Also allow comma/semicolon as desired.
            return v.Replace(",", ";");
        }

        /// <summary>
        /// Last source for the visual model. It takes the text after the last '?' of the Meshfile
        /// property and cuts it at the first '|', ';' or ','. For "bundle?Missile|x" this returns
        /// "Missile"; a Meshfile without a '?', or ending in one, gives an empty string.
        /// </summary>
        private static string TryModelFromMeshfile(ItemClass item) {
            string meshfile = GetString(item, "Meshfile", "");
            if (string.IsNullOrEmpty(meshfile)) return "";
            int q = meshfile.LastIndexOf('?');
            if (q < 0 || q >= meshfile.Length - 1) return "";
            string model = meshfile.Substring(q + 1).Trim();
            if (string.IsNullOrEmpty(model)) return "";
            int cut = model.IndexOfAny(new[] { '|', ';', ',' });
            if (cut > 0) model = model.Substring(0, cut).Trim();
            return model;
        }

        /// <summary>
        /// Uses the invariant culture, so "0.5" parses the same under every system locale. Resolve
        /// and GetFloatAny pass NaN as def to detect a missing or unparseable value.
        /// </summary>
        private static float GetFloat(ItemClass item, string key, float def) {
            try {
                string v;
                if (item != null && item.Properties?.Values != null && item.Properties.Values.TryGetValue(key, out v)) {
                    float f;
                    if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return f;
                }
            } catch {
            }
            return def;
        }

        /// <summary>
        /// Returns the raw stored string, so a key present with an empty value yields an empty
        /// string rather than def.
        /// </summary>
        private static string GetString(ItemClass item, string key, string def) {
            try {
                string v;
                if (item != null && item.Properties?.Values != null && item.Properties.Values.TryGetValue(key, out v)) return v;
            } catch {
            }
            return def;
        }

        /// <summary>
        /// Never returns null. If the item class is unknown or any step throws, the defaults set
        /// here are returned, along with whatever had already been overridden.
        /// </summary>
        public static GuidedMissileAmmoFx Resolve(string ammoName) {
            var fx = new GuidedMissileAmmoFx {
                attackingItem = ItemValue.None,
                sndLaunch = string.Empty,
                sndExplode = string.Empty,
                fxExplode = string.Empty,
                particleIndex = -1,
                entityDamage = 1000,
                entityRadius = 10f,
                blockDamage = 2000,
                blockRadius = 4f,
                blastPower = 200,
                lifeTime = 10f,
                vehicleDamage = 0,
                vehicleRadius = 0f,
                maxSpeed = 0f,
                hasMaxSpeed = false,
                accel = 0f,
                hasAccel = false,
                turnRate = 0f,
                hasTurnRate = false,
                startSpeed = 0f,
                hasStartSpeed = false,
                armingDelay = 0f,
                hasArmingDelay = false,
                noTargetGravity = 0f,
                hasNoTargetGravity = false,
                maxTravelDistance = 0f,
                hasMaxTravelDistance = false,
                fallbackDistance = 0f,
                hasFallbackDistance = false,
                hasLifeTime = false,
                weaponNode = "",
                hasWeaponNode = false,
                guided = true,
                hasGuided = false,
                visualModel = "",
                hasVisualModel = false,
                visualScale = 0.25f,
                hasVisualScale = false,
                rackSize = 0,
                hasRackSize = false,
                reloadTime = 0f,
                hasReloadTime = false,
                sndReload = string.Empty,
                hasSndReload = false,
                lockRange = 0f,
                hasLockRange = false,
                coneAngle = 0f,
                hasConeAngle = false,
                acquireTime = 0f,
                hasAcquireTime = false,
                loseTime = 0f,
                hasLoseTime = false,
                lockConfirmTime = 0f,
                hasLockConfirmTime = false,
                alternateFire = false,
                hasAlternateFire = false,
                hasSndLaunch = false
            };

            try {
                ItemClass ic = ItemClass.GetItemClass(ammoName, true);
                // Unknown ammo name: the untouched defaults go back, with attackingItem left as
                // ItemValue.None.
                if (ic == null) return fx;
                fx.attackingItem = ItemClass.GetItem(ammoName, true);

                // Only override launch audio when explicitly configured.
                if (HasKeyAny(ic, "GM_SndLaunch") || HasKeyAny(ic, "SndLaunch")) {
                    // For paired keys the plain name is read second, with the GM_ result as its
                    // default. When both keys are set the plain key wins; when only one is set,
                    // that one is used.
                    fx.sndLaunch = GetStringAny(ic, "GM_SndLaunch", fx.sndLaunch);
                    fx.sndLaunch = GetStringAny(ic, "SndLaunch", fx.sndLaunch);
                    // The flag is set once either key exists, even when its value is empty; in
                    // that case sndLaunch stays empty unless an action supplies a value.
                    fx.hasSndLaunch = true;
                }
                // Explosion and vehicle values are always read and carry no has flag; missing keys
                // keep the defaults set above.
                fx.fxExplode = GetStringAny(ic, "GM_FxExplode", fx.fxExplode);
                fx.sndExplode = GetStringAny(ic, "Explosion.AudioName", fx.sndExplode);

                fx.particleIndex = GetIntAny(ic, "Explosion.ParticleIndex", fx.particleIndex);
                fx.entityDamage = GetIntAny(ic, "Explosion.EntityDamage", fx.entityDamage);
                fx.entityRadius = GetFloatAny(ic, "Explosion.EntityRadius", fx.entityRadius);
                fx.blockDamage = GetIntAny(ic, "Explosion.BlockDamage", fx.blockDamage);
                fx.blockRadius = GetFloatAny(ic, "Explosion.BlockRadius", fx.blockRadius);
                fx.blastPower = GetIntAny(ic, "Explosion.BlastPower", fx.blastPower);
                fx.vehicleDamage = GetIntAny(ic, "GM_VehicleDamage", fx.vehicleDamage);
                fx.vehicleRadius = GetFloatAny(ic, "GM_VehicleRadius", fx.vehicleRadius);

                // Motion settings are taken only when their key is present. A value that is
                // present but unparseable keeps 0 but still sets the has flag.
                if (HasKeyAny(ic, "GM_MaxSpeed")) { fx.maxSpeed = GetFloatAny(ic, "GM_MaxSpeed", fx.maxSpeed); fx.hasMaxSpeed = true; }
                if (HasKeyAny(ic, "GM_Accel")) { fx.accel = GetFloatAny(ic, "GM_Accel", fx.accel); fx.hasAccel = true; }
                if (HasKeyAny(ic, "GM_TurnRate")) { fx.turnRate = GetFloatAny(ic, "GM_TurnRate", fx.turnRate); fx.hasTurnRate = true; }
                if (HasKeyAny(ic, "GM_StartSpeed")) { fx.startSpeed = GetFloatAny(ic, "GM_StartSpeed", fx.startSpeed); fx.hasStartSpeed = true; }
                if (HasKeyAny(ic, "GM_ArmingDelay")) { fx.armingDelay = GetFloatAny(ic, "GM_ArmingDelay", fx.armingDelay); fx.hasArmingDelay = true; }
                if (HasKeyAny(ic, "GM_NoTargetGravity")) { fx.noTargetGravity = GetFloatAny(ic, "GM_NoTargetGravity", fx.noTargetGravity); fx.hasNoTargetGravity = true; }
                if (HasKeyAny(ic, "GM_MaxTravelDistance")) { fx.maxTravelDistance = GetFloatAny(ic, "GM_MaxTravelDistance", fx.maxTravelDistance); fx.hasMaxTravelDistance = true; }
                if (HasKeyAny(ic, "GM_FallbackDistance")) { fx.fallbackDistance = GetFloatAny(ic, "GM_FallbackDistance", fx.fallbackDistance); fx.hasFallbackDistance = true; }

                // The weapon node comes from the item first, and from the actions only when the
                // item value is missing or empty. It is then normalised, and an empty result
                // leaves hasWeaponNode false.
                string rawNode = GetString(ic, "GM_WeaponNode", "");
                if (string.IsNullOrEmpty(rawNode)) rawNode = GetStringAny(ic, "GM_WeaponNode", "");
                rawNode = ParseWeaponNodeValue(rawNode);
                if (!string.IsNullOrEmpty(rawNode)) {
                    fx.weaponNode = rawNode;
                    fx.hasWeaponNode = true;
                }

                // Same order as the launch sound: LifeTime overrides GM_LifeTime, and with neither
                // key the default of 10 stays and hasLifeTime is false.
                if (HasKeyAny(ic, "GM_LifeTime") || HasKeyAny(ic, "LifeTime")) {
                    fx.lifeTime = GetFloatAny(ic, "GM_LifeTime", fx.lifeTime);
                    fx.lifeTime = GetFloatAny(ic, "LifeTime", fx.lifeTime);
                    fx.hasLifeTime = true;
                }

                // GM_IsGuided is read second, so it overrides GM_Guided. Each read starts from the
                // current guided value, which is true by default.
                if (HasKeyAny(ic, "GM_Guided") || HasKeyAny(ic, "GM_IsGuided")) {
                    fx.guided = GetBoolAny(ic, "GM_Guided", fx.guided);
                    fx.guided = GetBoolAny(ic, "GM_IsGuided", fx.guided);
                    fx.hasGuided = true;
                }

                // Model sources are tried in order: GM_VisualModel, then GM_MissileVisual, then
                // the name after '?' in Meshfile. The first non-empty one wins.
                string rawModel = GetStringAny(ic, "GM_VisualModel", "");
                if (string.IsNullOrEmpty(rawModel)) rawModel = GetStringAny(ic, "GM_MissileVisual", "");
                if (string.IsNullOrEmpty(rawModel)) rawModel = TryModelFromMeshfile(ic);
                if (!string.IsNullOrEmpty(rawModel)) {
                    fx.visualModel = rawModel.Trim();
                    fx.hasVisualModel = true;
                }

                // NaN marks "not found". Only a positive scale replaces the 0.25 default, so zero
                // or negative values are ignored and hasVisualScale stays false.
                float visualScale = GetFloat(ic, "GM_VisualScale", float.NaN);
                if (float.IsNaN(visualScale)) visualScale = GetFloatAny(ic, "GM_VisualScale", float.NaN);
                if (!float.IsNaN(visualScale) && visualScale > 0f) {
                    fx.visualScale = visualScale;
                    fx.hasVisualScale = true;
                }

                // Rack, reload, lock and firing-mode settings all follow the paired pattern: the
                // plain key overrides its GM_ counterpart, and the flag is set when either key is
                // present.
                if (HasKeyAny(ic, "GM_RackSize") || HasKeyAny(ic, "RackSize")) {
                    fx.rackSize = GetIntAny(ic, "GM_RackSize", fx.rackSize);
                    fx.rackSize = GetIntAny(ic, "RackSize", fx.rackSize);
                    fx.hasRackSize = true;
                }
                if (HasKeyAny(ic, "GM_ReloadTime") || HasKeyAny(ic, "ReloadTime")) {
                    fx.reloadTime = GetFloatAny(ic, "GM_ReloadTime", fx.reloadTime);
                    fx.reloadTime = GetFloatAny(ic, "ReloadTime", fx.reloadTime);
                    fx.hasReloadTime = true;
                }
                if (HasKeyAny(ic, "GM_SndReload") || HasKeyAny(ic, "SndReload")) {
                    fx.sndReload = GetStringAny(ic, "GM_SndReload", fx.sndReload);
                    fx.sndReload = GetStringAny(ic, "SndReload", fx.sndReload);
                    fx.hasSndReload = true;
                }
                if (HasKeyAny(ic, "GM_LockRange") || HasKeyAny(ic, "LockRange")) {
                    fx.lockRange = GetFloatAny(ic, "GM_LockRange", fx.lockRange);
                    fx.lockRange = GetFloatAny(ic, "LockRange", fx.lockRange);
                    fx.hasLockRange = true;
                }
                if (HasKeyAny(ic, "GM_ConeAngle") || HasKeyAny(ic, "ConeAngle")) {
                    fx.coneAngle = GetFloatAny(ic, "GM_ConeAngle", fx.coneAngle);
                    fx.coneAngle = GetFloatAny(ic, "ConeAngle", fx.coneAngle);
                    fx.hasConeAngle = true;
                }
                if (HasKeyAny(ic, "GM_AcquireTime") || HasKeyAny(ic, "AcquireTime")) {
                    fx.acquireTime = GetFloatAny(ic, "GM_AcquireTime", fx.acquireTime);
                    fx.acquireTime = GetFloatAny(ic, "AcquireTime", fx.acquireTime);
                    fx.hasAcquireTime = true;
                }
                if (HasKeyAny(ic, "GM_LoseTime") || HasKeyAny(ic, "LoseTime")) {
                    fx.loseTime = GetFloatAny(ic, "GM_LoseTime", fx.loseTime);
                    fx.loseTime = GetFloatAny(ic, "LoseTime", fx.loseTime);
                    fx.hasLoseTime = true;
                }
                if (HasKeyAny(ic, "GM_LockConfirmTime") || HasKeyAny(ic, "LockConfirmTime")) {
                    fx.lockConfirmTime = GetFloatAny(ic, "GM_LockConfirmTime", fx.lockConfirmTime);
                    fx.lockConfirmTime = GetFloatAny(ic, "LockConfirmTime", fx.lockConfirmTime);
                    fx.hasLockConfirmTime = true;
                }
                if (HasKeyAny(ic, "GM_AlternateFire") || HasKeyAny(ic, "AlternateFire")) {
                    fx.alternateFire = GetBoolAny(ic, "GM_AlternateFire", fx.alternateFire);
                    fx.alternateFire = GetBoolAny(ic, "AlternateFire", fx.alternateFire);
                    fx.hasAlternateFire = true;
                }
            } catch {
            }

            return fx;
        }

        /// <summary>
        /// Scans the item's actions in array order and returns the first non-empty value for the
        /// key, skipping null actions and actions without properties. Unlike the item-level
        /// lookups, empty values are ignored here.
        /// </summary>
        private static bool TryGetActionValue(ItemClass item, string key, out string value) {
            value = null;
            try {
                ItemAction[] actions = item != null ? item.Actions : null;
                if (actions == null) return false;
                for (int i = 0; i < actions.Length; i++) {
                    ItemAction a = actions[i];
                    if (a == null) continue;
                    DynamicProperties p = a.Properties;
                    if (p == null || p.Values == null) continue;
                    string v;
                    if (p.Values.TryGetValue(key, out v) && !string.IsNullOrEmpty(v)) {
                        value = v;
                        return true;
                    }
                }
            } catch {
            }
            return false;
        }

        /// <summary>
        /// int.MinValue marks a missing item-level value, so an item property of exactly that
        /// number is treated as absent and the actions are consulted. Action values get the same
        /// parsing as GetInt: integer first, then a rounded float.
        /// </summary>
        private static int GetIntAny(ItemClass item, string key, int def) {
            int v = GetInt(item, key, int.MinValue);
            if (v != int.MinValue) return v;
            string s;
            if (TryGetActionValue(item, key, out s)) {
                int i;
                if (int.TryParse(s, out i)) return i;
                float f;
                if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return Mathf.RoundToInt(f);
            }
            return def;
        }

        /// <summary>
        /// An item-level result equal to def cannot be told apart from a missing key, so the
        /// actions are still consulted in that case. For example, with def true and the item saying
        /// "true", an action saying "false" makes this return false.
        /// </summary>
        private static bool GetBoolAny(ItemClass item, string key, bool def) {
            bool v = GetBool(item, key, def);
            if (!EqualityComparer<bool>.Default.Equals(v, def)) return v;
            string s;
            if (TryGetActionValue(item, key, out s)) {
                bool b;
                if (bool.TryParse(s, out b)) return b;
                int i;
                if (int.TryParse(s, out i)) return i != 0;
            }
            return def;
        }

        /// <summary>
        /// A NaN from GetFloat means the item value is missing or unparseable. The first non-empty
        /// action value is then parsed with the invariant culture.
        /// </summary>
        private static float GetFloatAny(ItemClass item, string key, float def) {
            float v = GetFloat(item, key, float.NaN);
            if (!float.IsNaN(v)) return v;
            string s;
            if (TryGetActionValue(item, key, out s)) {
                float f;
                if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return f;
            }
            return def;
        }

        /// <summary>
        /// An empty item-level string counts as missing, so an action value, or else def, is used
        /// instead.
        /// </summary>
        private static string GetStringAny(ItemClass item, string key, string def) {
            string v = GetString(item, key, null);
            if (!string.IsNullOrEmpty(v)) return v;
            string s;
            if (TryGetActionValue(item, key, out s)) return s;
            return def;
        }
    }
}
