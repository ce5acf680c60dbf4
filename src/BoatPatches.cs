/*
 * Harmony patches that tie the game's vehicle entities to the BoatVariableCoM_Standalone physics
 * component and let vehicle spawn items place boats on water. The Init postfix registers the
 * component of each "MyBoat" entity in Cache by entity id. The PhysicsFixedUpdate postfix looks it
 * up every physics step and pushes the current fuel fraction and bag cargo weight into it. The
 * unload prefix removes the entry, and the tick ignores any entity that Init did not register. The
 * CalcSpawnPosition prefix replaces the game's placement only when the spawned vehicle's
 * properties enable placeOnWater.
 */
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;

public static class BoatPatches
{
    /// <summary>
    /// Shared by the init, tick and cleanup patches and keyed by entityId; each id maps to at most
    /// one component, and a repeated Init overwrites the entry.
    /// </summary>
    internal static readonly Dictionary<int, BoatVariableCoM_Standalone> Cache =
        new Dictionary<int, BoatVariableCoM_Standalone>(128);

    [HarmonyPatch(typeof(EntityVehicle), "Init")]
    public class Patch_Init
    {
        static void Postfix(EntityVehicle __instance)
        {
            try
            {
                if (__instance == null) return;
                var ec = __instance.EntityClass?.entityClassName;
                // Only entities whose class is named "MyBoat" are registered; a missing
                // EntityClass yields null and also returns here.
                if (ec != "MyBoat") return;

                var physT = __instance.PhysicsTransform; // entity transform
                if (physT == null) return;

                var phys = physT.GetComponent<BoatVariableCoM_Standalone>();
                if (phys == null) return; // entity must have the behavior baked

                // The component is registered before rb and baseMass are checked, so the tick
                // feeds it fuel and cargo even if no Rigidbody is found below.
                Cache[__instance.entityId] = phys;

                if (phys.rb == null)
                    phys.rb = physT.GetComponent<Rigidbody>();

                // A baseMass at or below 0.01 is treated as unset and replaced by the Rigidbody's
                // mass, so the later mass sum starts from that value.
                if (phys.rb != null && phys.baseMass <= 0.01f)
                    phys.baseMass = phys.rb.mass;

                // Mass, centre of mass and inertia are applied at once instead of waiting for the
                // component's own timer in FixedUpdate.
                phys.ForceUpdate();
            }
            catch (Exception e)
            {
                // The inner try stops a failure inside logging from escaping the patch and
                // breaking the game's Init.
                try { Log.Warning($"Boat.Patch_Init failed: {e}"); } catch { }
            }
        }
    }

    // Cleanup cache on despawn without depending on OnEntityDespawned signature
    [HarmonyPatch(typeof(Entity), "OnEntityUnload")]
    public class Patch_Cleanup
    {
        static void Prefix(Entity __instance)
        {
            try
            {
                // Any vehicle's id is removed, not only boats; Remove on an absent key does
                // nothing.
                if (__instance is EntityVehicle ev)
                    Cache.Remove(ev.entityId);
            }
            catch (Exception e)
            {
                try { Log.Warning($"Boat.Patch_Cleanup failed: {e}"); } catch { }
            }
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "PhysicsFixedUpdate")]
    public class Patch_Tick
    {
        static void Postfix(EntityVehicle __instance)
        {
            try
            {
                if (__instance == null) return;
                // A null entry value, including a destroyed Unity object, stops the tick here.
                if (!Cache.TryGetValue(__instance.entityId, out var phys) || phys == null) return;

                // If entity disappeared, drop it
                if (phys.gameObject == null)
                {
                    // Unity's equality reports a destroyed object as null, so a boat destroyed
                    // without an unload call is purged here.
                    Cache.Remove(__instance.entityId);
                    return;
                }

                // --- Fuel (0..1) ---
                float fuel01 = GetFuel01(__instance);

                // --- Cargo mass from bag ---
                float cargoMass = GetCargoMass(__instance);

                // Write into physics
                phys.fuel01 = fuel01;
                // These values are only stored; the component folds them into mass and centre of
                // mass on its next ForceUpdate, at most updateInterval later.
                phys.cargoMass = cargoMass;
            }
            catch (Exception ex)
            {
                try { Log.Warning($"Boat.Patch_Tick failed: {ex}"); } catch { }
            }
        }

        // --- Helpers ---------------------------------------------------------

        // 1) Prefer GetFuelPercent(); 2) Fallback to fuel level / max level
        private static float GetFuel01(EntityVehicle veh)
        {
            try
            {
                if (veh.vehicle != null)
                {
                    // If GetFuelPercent throws, control falls through to the level ratio below.
                    return veh.vehicle.GetFuelPercent(); // 0..1
                }
            }
            catch { /* ignore and fallback */ }

            // Fallback: level / maxLevel
            try
            {
                if (veh.vehicle != null)
                {
                    float max = veh.vehicle.GetMaxFuelLevel();
                    float lev = veh.vehicle.GetFuelLevel();
                    // Example: level 40 of max 100 gives 0.4; a max of 0.0001 or less gives 0
                    // instead of dividing by a near-zero value.
                    return max > 0.0001f ? Mathf.Clamp01(lev / max) : 0f;
                }
            }
            catch { /* ignore, default below */ }

            // Reached when vehicle is null or both reads throw, so such a boat counts as having an
            // empty tank.
            return 0f;
        }

        // Sum ItemClass.Weight.Value * stack.count over all bag items.
        private static float GetCargoMass(EntityVehicle veh)
        {
            try
            {
                var bag = veh.bag;
                if (bag == null || bag.items == null) return 0f;

                float total = 0f;
                // Keep it simple: loop the items array and accumulate kg

                foreach (var stack in bag.items)
                {
                    // Empty or negative stacks add nothing.
                    if (stack.count <= 0) continue;
                    ItemValue iv = stack.itemValue;
                    if (iv.IsEmpty()) continue;
                    ItemClass ic = iv.ItemClass;
                    if (ic == null) continue;
                    float kgEach = 0f;
                    // An item whose weight read throws counts as weightless rather than aborting
                    // the sum.
                    try { kgEach = ic.Weight.Value; } catch { /* default 0 */ }

                    // Example: a stack of 10 items of weight 0.5 each adds 5.
                    total += kgEach * stack.count;
                }
                return total;
            }
            catch
            {
                // Any failure while walking the bag reports no cargo rather than a partial sum.
                return 0f;
            }
        }
    }
    [HarmonyPatch(typeof(ItemActionSpawnVehicle), "CalcSpawnPosition")]
    public class Patch_PlaceOnWater
    {
        static bool Prefix(
            ItemActionSpawnVehicle __instance,
            ItemActionSpawnVehicle.ItemActionDataSpawnVehicle _actionData,
            ref Vector3 position,
            ref bool __result)
        {
            bool wantsWater;
            float targetRange;
            // Vehicles without properties, or with placeOnWater false, use the game's own
            // placement.
            if (!TryGetPlaceOnWater(__instance, out wantsWater, out targetRange) || !wantsWater)
                return true; // run original (land-only spawn tool)

            World world = _actionData.invData.world;
            Ray lookRay = _actionData.invData.holdingEntity.GetLookRay();

            // A look ray pointing exactly straight up can never place, so it fails before any ray
            // is cast.
            if (Vector3.Dot(lookRay.direction, Vector3.up) == 1f)
            {
                __result = false;
                return false;
            }

            // Position keeps this height on the path where no water is found.
            position.y = float.MaxValue;

            // Example: with vehicleSize.x of 3 and the default targetRange of 18, range is max(7,
            // 18) = 18; the voxel ray reaches 1.5 further so that slightly distant hits are
            // reported as too far.
            float range = Mathf.Max(4f + __instance.vehicleSize.x, targetRange);

            // Solid hit: too far fails, otherwise place on it.
            if (Voxel.Raycast(world, lookRay, range + 1.5f, 8454144, 69, 0f))
            {
                float distToHit = (Voxel.voxelRayHitInfo.hit.pos - lookRay.origin).magnitude;

                if (distToHit > range)
                {
                    // The hit point is still written out even though the result is false.
                    position = Voxel.voxelRayHitInfo.hit.pos;
                    __result = false;
                    return false;
                }

                // Solid ground within reach takes precedence; water is searched only when the ray
                // hits nothing solid.
                __result = TryFindFreePlacement(__instance, lookRay, Voxel.voxelRayHitInfo.hit.pos, ref position);
                return false;
            }

            // No voxel hit: ray-march along forward until water.
            Vector3? waterHit = FindWaterAlongRay(world, lookRay, range);
            if (!waterHit.HasValue)
            {
                __result = false;
                return false;
            }

            // Climbs from the first water block, one block at a time, to the first non-water block
            // above it, capped at 128 steps, so the boat is placed on top of the surface.
            Vector3i waterBlock = World.worldToBlockPos(waterHit.Value);
            int guard = 0;
            while (world.IsWater(waterBlock) && guard++ < 128)
                waterBlock.y++;

            Vector3 hitPos = waterBlock.ToVector3();
            __result = TryFindFreePlacement(__instance, lookRay, hitPos, ref position);
            return false;
        }

        // Tries lift heights until the vehicle's box fits.
        private static bool TryFindFreePlacement(ItemActionSpawnVehicle action, Ray look, Vector3 hitPos, ref Vector3 position)
        {
            // Tries lifts of 0.14, 0.39, 0.64, 0.89 and 1.14 above the hit, five heights, and
            // keeps the first that fits.
            for (float lift = 0.14f; lift < 1.15f; lift += 0.25f)
            {
                position = hitPos;
                position.y += lift;

                // Right and forward are derived from the look direction but lie in the horizontal
                // plane.
                Vector3 right = Vector3.Cross(look.direction, Vector3.up).normalized;
                Vector3 forward = Vector3.Cross(right, Vector3.up);

                // The candidate is shifted by Origin.position and raised to the box's vertical
                // middle plus 0.05 before the checks.
                Vector3 origin = position - Origin.position;
                origin.y += action.vehicleSize.y * 0.5f + 0.05f;

                // The box is tested by three CheckForSpace calls with its axes permuted, and all
                // must pass; if every height fails, position is left at the last lift.
                if (action.CheckForSpace(origin, right, action.vehicleSize.z, forward, action.vehicleSize.x, Vector3.up, action.vehicleSize.y) && action.CheckForSpace(origin, forward, action.vehicleSize.x, right, action.vehicleSize.z, Vector3.up, action.vehicleSize.y) && action.CheckForSpace(origin, Vector3.up, action.vehicleSize.y, right, action.vehicleSize.z, forward, action.vehicleSize.x))
                {
                    return true;
                }
            }
            return false;
        }

        // Marches a ray until we see a water block; returns the world point where it enters.
        private static Vector3? FindWaterAlongRay(World world, Ray ray, float maxRange)
        {
            Vector3 origin = ray.origin;
            Vector3 dir = ray.direction.normalized;

            // Samples every 0.5 m from 0.5 up to maxRange, e.g. 36 points for 18 m, and returns
            // the first sample that lies in a water block.
            for (float d = 0.5f; d <= maxRange; d += 0.5f)
            {
                Vector3i p = World.worldToBlockPos(origin + dir * d);
                if (world.IsWater(p))
                    return origin + dir * d;
            }
            return null;
        }

        // Reads PROPERTIES.placeOnWater + optional placeOnWaterRange from the vehicle's DynamicProperties
        private static bool TryGetPlaceOnWater(ItemActionSpawnVehicle action, out bool allow, out float range)
        {
            // Defaults are placement not allowed and an 18 m range.
            allow = false;
            range = 18f;

            try
            {
                // The property lookup uses the lowercased entity name.
                string entityName = action.entityToSpawn?.ToLowerInvariant();
                if (string.IsNullOrEmpty(entityName)) return false;

                var pm = Vehicle.PropertyMap;
                if (pm == null) return false;

                if (!pm.TryGetValue(entityName, out var props) || props == null)
                    return false;

                // Reads PROPERTIES.placeOnWater="true|false" and "placeOnWaterRange" (float, meters)
                props.ParseBool("placeOnWater", ref allow);
                float tmp = range;
                props.ParseFloat("placeOnWaterRange", ref tmp);
                // Only values above 0.1 override, so a missing or zero range keeps 18.
                if (tmp > 0.1f) range = tmp;

                // True means properties were found, even if placeOnWater is false; the caller
                // checks both outputs.
                return true;
            }
            catch { return false; }
        }
    }

}
