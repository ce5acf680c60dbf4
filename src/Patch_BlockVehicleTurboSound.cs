/*
 * Suppresses the vehicle turbo sound on vehicles whose properties set disableTurboSound. Harmony
 * calls TargetMethods once to collect and log the PlayOneShot overloads, on EntityVehicle and each
 * of its base types, whose first parameter is a string. It then runs Prefix before each call, and
 * Prefix skips the call only for an EntityVehicle with properties playing vehicle_turbo while that
 * property reads true or 1.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using System.Runtime.CompilerServices;

[HarmonyPatch]
public static class Patch_BlockVehicleTurboSound
{
    // Патчим BaseEntity / Entity / EntityVehicle — любой класс, у которого есть PlayOneShot(string, ...)
    static IEnumerable<MethodBase> TargetMethods()
    {
        var list = new List<MethodBase>();

        Type vt = typeof(EntityVehicle);
        while (vt != null)
        {
            // GetDeclaredMethods returns only methods declared on this exact type, so walking
            // BaseType up to null is what also picks up overloads from the base classes.
            foreach (var m in AccessTools.GetDeclaredMethods(vt).Where(mi => mi.Name == "PlayOneShot"))
            {
                var ps = m.GetParameters();
                if (ps.Length >= 1 && ps[0].ParameterType == typeof(string))
                    list.Add(m);
            }

            vt = vt.BaseType;
        }

        Log.Out($"[TurboSfx] TargetMethods found: {list.Count}");
        foreach (var m in list)
        {
            var sig = string.Join(", ", m.GetParameters().Select(x => x.ParameterType.Name));
            Log.Out($"[TurboSfx] -> {m.DeclaringType?.Name}.PlayOneShot({sig})");
        }

        return list;
    }

    static bool Prefix(object __instance, ref string __0)
    {
        if (string.IsNullOrEmpty(__0)) return true;
        if (!__0.Equals("vehicle_turbo", StringComparison.OrdinalIgnoreCase)) return true;

        var ev = __instance as EntityVehicle;
        if (ev == null) return true;

        var props = ev.vehicle?.Properties;
        if (props == null) return true;

        string v = props.GetString("disableTurboSound");
        bool disable = v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1";

        // Returning true lets the original PlayOneShot run, and false skips it.
        return !disable;
    }
}
