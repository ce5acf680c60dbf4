/*
 * Stores per-vehicle-type key bindings in SdPlayerPrefs, with an in-memory cache in front. Every
 * id is built by MakeId, so reads, writes and resets agree on the key. The EntityVehicle overloads
 * only derive the class name and then delegate to the string overloads. Once an id has been read,
 * it is never read from storage again, so only SetKey and ResetAllForVehicle can change what
 * GetKey returns for it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// 全局键位绑定。
    /// 所有存储键均为 "Zenvovan_VW_Keybind_{VehType}_S{Seat}_{ActionName}"。
    /// GetKey 逻辑：先查内存缓存 → 未命中则读 SdPlayerPrefs → 无则用 fallback。
    /// </summary>
    public static class VehicleKeybinds
    {
        private const string PREF_PREFIX = "Zenvovan_VW_Keybind_";

        /// <summary>
        /// The cache is case-insensitive, so ids that differ only in letter case share one entry.
        /// </summary>
        private static readonly Dictionary<string, KeyCode> cache =
            new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase);

        // ------------------------------------------------------------------
        // 内部工具
        // ------------------------------------------------------------------
        private static string MakeId(string vehType, int seat, string action)
        {
            if (string.IsNullOrEmpty(vehType)) vehType = "veh";
            // Example: vehType null, seat -1 and action "Key_Pad" give
            // "Zenvovan_VW_Keybind_veh_S-1_Key_Pad".
            return $"{PREF_PREFIX}{vehType}_S{seat}_{action}";
        }

        // ------------------------------------------------------------------
        // 读写 API
        // ------------------------------------------------------------------
        public static KeyCode GetKey(string vehType, int seat, string action, KeyCode fallbackFromXml)
        {
            if (string.IsNullOrEmpty(action)) return fallbackFromXml;
            string id = MakeId(vehType, seat, action);
            if (cache.TryGetValue(id, out KeyCode val)) return val;
            try
            {
                // Storage holds the KeyCode as an int, and the fallback's int value is the default
                // when nothing is stored.
                int i = SdPlayerPrefs.GetInt(id, (int)fallbackFromXml);
                val = (KeyCode)i;
            }
            catch { val = fallbackFromXml; }
            // The fallback is cached too, so a different fallback passed later for the same id is
            // ignored.
            cache[id] = val;
            return val;
        }

        public static void SetKey(string vehType, int seat, string action, KeyCode value)
        {
            if (string.IsNullOrEmpty(action)) return;
            string id = MakeId(vehType, seat, action);
            // The cache is updated before the write, so the new key takes effect even if saving
            // throws.
            cache[id] = value;
            try
            {
                SdPlayerPrefs.SetInt(id, (int)value);
                SdPlayerPrefs.Save();
            }
            catch { }
        }

        /// <summary> 把绑定重置为 fallback（通常是 XML 里的默认值）。 </summary>
        public static void ClearKey(string vehType, int seat, string action, KeyCode fallbackFromXml)
        {
            // A reset is just a write of the fallback, so a stored value remains rather than being
            // deleted.
            SetKey(vehType, seat, action, fallbackFromXml);
        }

        // ------------------------------------------------------------------
        // 便捷方法：直接从 veh 对象拿 type
        // ------------------------------------------------------------------
        public static KeyCode GetKey(EntityVehicle veh, int seat, string action, KeyCode fallbackFromXml)
        {
            string vehType = veh?.EntityClass?.entityClassName ?? "veh";
            return GetKey(vehType, seat, action, fallbackFromXml);
        }
        public static void SetKey(EntityVehicle veh, int seat, string action, KeyCode value)
        {
            string vehType = veh?.EntityClass?.entityClassName ?? "veh";
            SetKey(vehType, seat, action, value);
        }
        public static void ClearKey(EntityVehicle veh, int seat, string action, KeyCode fallbackFromXml)
        {
            string vehType = veh?.EntityClass?.entityClassName ?? "veh";
            ClearKey(vehType, seat, action, fallbackFromXml);
        }

        /// <summary> 删除某载具类型下所有键位绑定（恢复到默认）。 </summary>
        public static void ResetAllForVehicle(string vehType)
        {
            if (string.IsNullOrEmpty(vehType)) vehType = "veh";
            var toRemove = new List<string>();
            // The cache match covers every seat of this vehicle type, not only seat -1.
            foreach (var kv in cache)
                if (kv.Key.IndexOf(PREF_PREFIX + vehType + "_S", StringComparison.OrdinalIgnoreCase) >= 0)
                    toRemove.Add(kv.Key);
            foreach (string k in toRemove) cache.Remove(k);
            // 同时删除磁盘上的存储值。
            try
            {
                // Storage ids are rebuilt from this fixed name list at seat -1, the seat the
                // overlay writes with.
                string[] names = {
                    "YawLeft", "YawRight", "YawLeftJoy", "YawRightJoy",
                    "TVOLToggle", "TVOLToggle_Pad",
                    "CameraToggle", "CameraToggle_Pad",
                    "Key", "Key_Pad",
                    "AmmoSwitchKey", "AmmoSwitchKey_Pad"
                };
                foreach (var n in names)
                {
                    string id = MakeId(vehType, -1, n);
                    // With the stored value removed, later reads return the XML fallback.
                    SdPlayerPrefs.DeleteKey(id);
                }
                SdPlayerPrefs.Save();
            }
            catch { }
        }
    }
}
