/*
 * Places hand and foot IK targets for an entity sitting in a vehicle seat and removes them when it
 * leaves. On attach, the seat's VW_SeatN config drives one child GameObject per configured limb
 * under the named vehicle node. These are recorded in a SeatState keyed by vehicle and seat. One
 * frame later they are handed to the entity, and the IK rig is rebuilt through a ModifyRig call
 * found by reflection. On detach, the entity's IKController and the created objects are destroyed
 * and the state is dropped. ClearAll destroys everything for session cleanup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Scripting;

// ============================================================
// Vehicle Seat-Sitting IK
// ----------------------------------------------------------------
// Mounts IK target GameObjects on the vehicle so the occupant's
// hands/feet pose against steering wheel / pedals. Reads VW_SeatN
// "SeatIK", "IK_LeftHandPosition", "IK_LeftHandParent" etc. from the
// vehicle XML.
//
// Pipeline:
//   1. OnAttachedToSeat(EntityVehicle,ent,slot) -> cleanup any prior
//      state then mount the seat's IK GOs + EntityAlive.SetIKTargets
//   2. OnBeforeDetach(EntityVehicle,ent,slot)   -> IKController.Cleanup
//      on the entity's emodel + destroy seat-IK GameObjects + remove caches
// ============================================================

namespace ElreTix
{
    /// <summary>
    /// All state lives in the static states dictionary, shared by every vehicle in the session, so
    /// it has to be cleared between worlds.
    /// </summary>
    public static class VehicleSeatIK
    {
        // ===== STATIC SESSION DATA =====
        private struct LimbDef
        {
            public string name;
            public AvatarIKGoal goal;
            public LimbDef(string n, AvatarIKGoal g) { name = n; goal = g; }
        }

        /// <summary>
        /// Limbs are processed in this fixed order. Each name builds the IK_&lt;Name&gt;Position,
        /// IK_&lt;Name&gt;Rotation and IK_&lt;Name&gt;Parent keys read from the seat config.
        /// </summary>
        private static readonly LimbDef[] Limbs = new LimbDef[]
        {
            new LimbDef("LeftHand",  AvatarIKGoal.LeftHand),
            new LimbDef("RightHand", AvatarIKGoal.RightHand),
            new LimbDef("LeftFoot",  AvatarIKGoal.LeftFoot),
            new LimbDef("RightFoot", AvatarIKGoal.RightFoot),
        };

        /// <summary>
        /// Bookkeeping for one occupied seat: who sits there and which GameObjects were created, so
        /// cleanup destroys exactly those objects.
        /// </summary>
        private class SeatState
        {
            public int vehicleId;
            public int seat;
            public int occupantEntityId;
            public List<GameObject> createdGOs;
            public bool applied;
        }

        private static readonly Dictionary<int, SeatState> states = new Dictionary<int, SeatState>();
        private const string TAG = "[VehicleSeatIK]";

        private static int Key(int vehicleId, int seat)
        {
            // Vehicle 42, seat 1 gives 42001. Seats must stay below 1000 for keys to stay
            // distinct.
            return vehicleId * 1000 + seat;
        }

        // ============================================================
        //  SECTION 1 :: PUBLIC HOOK FOR VEHICLE NETWORK UPDATE
        // ============================================================
        public static void NotifySeatChanged(int entityId)
        {
        }


        // ============================================================
        //  SECTION 2 :: CLEANUP HELPERS CALLED BY PATCHES
        // ============================================================
        public static void ClearAll()
        {
            try
            {
                foreach (var kv in states)
                {
                    // Objects are destroyed before states.Clear, so they are not left in the scene
                    // once their lists are dropped.
                    if (kv.Value != null) DestroyGOs(kv.Value);
                }
                states.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Destroys and forgets one seat's state whoever occupies it. An unknown seat does nothing.
        /// </summary>
        public static void Remove(int vehicleId, int seat)
        {
            int key = Key(vehicleId, seat);
            if (states.TryGetValue(key, out var s) && s != null)
            {
                DestroyGOs(s);
                states.Remove(key);
            }
        }

        // ============================================================
        //  SECTION 3 :: FIXED-UPDATE TICK
        // ============================================================
        public static void Tick(int vehicleId, int seat, Transform vehicleTransform, VW_SeatConfig cfg)
        {
            // Reserved :: no per-frame work needed for the seat IK at present.
        }


        // ============================================================
        //  SECTION 4 :: CLEANUP IMPLEMENTATION
        // ============================================================
        private static void DestroyGOs(SeatState s)
        {
            if (s == null || s.createdGOs == null) return;
            for (int i = 0; i < s.createdGOs.Count; i++)
            {
                // DestroyImmediate removes each object at once rather than at frame end. A failed
                // destroy does not stop the remaining ones.
                try { if (s.createdGOs[i] != null) UnityEngine.Object.DestroyImmediate(s.createdGOs[i]); }
                catch { }
            }
            // Clearing the list and the flag makes a second DestroyGOs on the same state do
            // nothing.
            s.createdGOs.Clear();
            s.applied = false;
        }

        private static void CleanupAllForPlayer(int vehicleId, int playerEntityId)
        {
            // Idempotent :: mopping up any IK GOs a previous attach left behind
            // for this player on this vehicle.
            var toRemove = new List<int>();
            // Keys are collected first and removed in a second loop, because removing from a
            // Dictionary while enumerating it throws.
            foreach (var kv in states)
            {
                if (kv.Value == null) continue;
                if (kv.Value.vehicleId != vehicleId) continue;
                if (kv.Value.occupantEntityId != playerEntityId) continue;
                toRemove.Add(kv.Key);
            }
            for (int i = 0; i < toRemove.Count; i++)
            {
                if (states.TryGetValue(toRemove[i], out var s))
                {
                    DestroyGOs(s);
                    states.Remove(toRemove[i]);
                }
            }
        }

        // ModifyRig is resolved once via reflection and cached across calls.
        private static MethodInfo _modifyRigMethod;
        private static bool _modifyRigResolved;

        private static void CallModifyRig(IKController ikc)
        {
            if (ikc == null) return;
            try
            {
                // The flag is set before the lookup, so ModifyRig is looked up only once. If it is
                // not found, later calls skip it silently.
                if (!_modifyRigResolved)
                {
                    _modifyRigResolved = true;
                    _modifyRigMethod = typeof(IKController).GetMethod("ModifyRig",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                }
                // Invoked with no arguments, so this only works for a parameterless ModifyRig.
                if (_modifyRigMethod != null) _modifyRigMethod.Invoke(ikc, null);
            }
            catch { }
        }


        // ============================================================
        //  SECTION 5 :: PUBLIC HOOKS CALLED BY HARMONY PATCHES
        // ============================================================
        /// <summary>
        /// Called by Patch_DetachEntity_SeatIK before the entity is detached,
        /// so the seat slot still resolves and our Dictionary lookup works.
        /// Also a no-op safety net for entities which never had state.
        /// </summary>
        public static void OnBeforeDetach(EntityVehicle veh, Entity entity, int slot)
        {
            if (veh == null || entity == null || slot < 0) return;
            int vehicleId = veh.entityId;
            int entityId = entity.entityId;
            int key = Key(vehicleId, slot);

            if (!states.TryGetValue(key, out var state) || state == null) return;
            if (state.occupantEntityId != entityId) return; // not for this occupant

            // Find the IKController under the entity's emodel and clean it up.
            try
            {
                if (entity is EntityAlive ea && ea.emodel != null)
                {
                    // Also searches inactive children. The controller is cleaned up first and then
                    // destroyed outright.
                    var ikc = ea.emodel.GetComponentInChildren<IKController>(true);
                    if (ikc != null)
                    {
                        ikc.Cleanup();
                        UnityEngine.Object.DestroyImmediate(ikc);
                    }
                }
            }
            catch { }

            // Runs even if the controller step threw, so the matching occupant's objects and state
            // are always released.
            DestroyGOs(state);
            states.Remove(key);
        }

        /// <summary>
        /// Called by Patch_AttachEntityToSelf_SeatIK when an EntityAlive is
        /// attached to a vehicle seat. The IK targets are applied one frame
        /// later via ApplyIKDelayed().
        /// </summary>
        public static void OnAttachedToSeat(EntityVehicle veh, EntityAlive ea, int slot)
        {
            if (veh == null || ea == null || slot < 0) return;
            int vehicleId = veh.entityId;
            int playerId = ea.entityId;

            // Defensive :: any IK GOs a previous attach left behind for this
            // player on this vehicle are wiped first.
            CleanupAllForPlayer(vehicleId, playerId);

            VW_SeatConfig cfg = GetSeatConfig(veh, slot);
            // Seats without a config, or with SeatIK false, get no IK. The cleanup above has
            // already run for them.
            if (cfg == null || !cfg.GetBool("SeatIK", false)) return;

            Transform meshT = null;
            try
            {
                meshT = veh.GetVehicle()?.GetMeshTransform() ?? veh.transform;
            }
            catch { meshT = veh.transform; }
            // The entity's own transform is kept as a second search root for parent nodes outside
            // the mesh.
            Transform entityT = veh.transform;

            var createdGOs = new List<GameObject>();
            var targets = new List<IKController.Target>();

            for (int i = 0; i < Limbs.Length; i++)
            {
                string limbName = Limbs[i].name;
                AvatarIKGoal goal = Limbs[i].goal;

                string posVal = cfg.GetString("IK_" + limbName + "Position", "");
                if (string.IsNullOrEmpty(posVal)) continue;
                // A limb with no position, or one that fails to parse, is skipped. For example, a
                // seat that sets only IK_LeftHandPosition and IK_RightHandPosition produces two
                // targets.
                if (!TryParseVec3(posVal, out Vector3 localPos)) continue;

                string rotVal = cfg.GetString("IK_" + limbName + "Rotation", "0,0,0");
                // An unparsable rotation falls back to zero instead of dropping the limb.
                if (!TryParseVec3(rotVal, out Vector3 localRot))
                    localRot = Vector3.zero;

                string parentName = cfg.GetString("IK_" + limbName + "Parent", "");
                Transform parentTransform = meshT;
                if (!string.IsNullOrEmpty(parentName))
                {
                    Transform found = FindNodeMultiRoot(parentName, meshT, entityT);
                    // An unknown parent name falls back to the mesh transform without any error.
                    if (found != null) parentTransform = found;
                }

                GameObject go = new GameObject("ZenvovanIK_" + limbName + "_v" + vehicleId + "_s" + slot);
                // Passing false keeps the local values set next, so the configured position and
                // rotation are offsets in the parent node's space.
                go.transform.SetParent(parentTransform, false);
                go.transform.localPosition = localPos;
                go.transform.localEulerAngles = localRot;
                createdGOs.Add(go);

                targets.Add(new IKController.Target
                {
                    avatarGoal = goal,
                    transform = go.transform,
                    position = Vector3.zero,
                    rotation = Vector3.zero
                });
            }

            // With no usable limbs, nothing is recorded and no coroutine starts, so the seat
            // behaves as if SeatIK were off.
            if (targets.Count == 0)
            {
                for (int i = 0; i < createdGOs.Count; i++)
                {
                    try { UnityEngine.Object.Destroy(createdGOs[i]); } catch { }
                }
                return;
            }

            int key = Key(vehicleId, slot);
            // applied is set here, a frame before the targets actually reach the entity.
            states[key] = new SeatState
            {
                vehicleId = vehicleId,
                seat = slot,
                occupantEntityId = playerId,
                createdGOs = createdGOs,
                applied = true
            };

            // Apply the targets one frame later, then rebuild the rig.
            GameManager.Instance.StartCoroutine(ApplyIKDelayed(ea, targets));
        }

        /// <summary>
        /// Runs as a coroutine on GameManager.Instance, so it does not depend on the vehicle's
        /// GameObject staying alive. If the entity or its model is gone after the one-frame wait,
        /// nothing is applied.
        /// </summary>
        private static IEnumerator ApplyIKDelayed(EntityAlive ea, List<IKController.Target> targets)
        {
            yield return null; // Wait one frame
            if (ea == null || ea.emodel == null) yield break;
            try
            {
                ea.SetIKTargets(targets);
                var ikc = ea.emodel.GetComponentInChildren<IKController>(true);
                if (ikc != null) CallModifyRig(ikc);
            }
            catch { }
        }


        // ============================================================
        //  SECTION 6 :: HELPERS
        // ============================================================
        private static VW_SeatConfig GetSeatConfig(EntityVehicle veh, int slot)
        {
            try
            {
                var ec = veh.EntityClass;
                if (ec == null) return null;
                var d = ec.Properties?.Values;
                if (d == null) return null;

                // The slot maps straight to the property name: slot 0 reads VW_Seat0. Any missing
                // piece or parse error returns null.
                string key = "VW_Seat" + slot;
                if (!d.TryGetValue(key, out var val))
                {
                    return null;
                }
                if (string.IsNullOrEmpty(val)) return null;
                return VW_SeatConfig.Parse(val);
            }
            catch { return null; }
        }

        /// <summary>
        /// Tries GM_Hardpoints.FindNode under the mesh, then under the entity root. It then tries a
        /// plain recursive name match under the same two roots. A FindNode result equal to its own
        /// root counts as not found.
        /// </summary>
        private static Transform FindNodeMultiRoot(string name, Transform mesh, Transform entity)
        {
            if (string.IsNullOrEmpty(name)) return null;

            Transform t = null;
            try { t = GM_Hardpoints.FindNode(mesh, name); } catch { }
            if (t != null && t != mesh) return t;

            if (entity != null && entity != mesh)
            {
                try { t = GM_Hardpoints.FindNode(entity, name); } catch { }
                if (t != null && t != entity) return t;
            }

            t = FindChildRecursive(mesh, name);
            if (t != null) return t;

            if (entity != null && entity != mesh)
            {
                t = FindChildRecursive(entity, name);
                if (t != null) return t;
            }

            return null;
        }

        private static Transform FindChildRecursive(Transform parent, string name)
        {
            if (parent == null) return null;
            for (int i = 0; i < parent.childCount; i++)
            {
                var ch = parent.GetChild(i);
                if (ch == null) continue;
                // Depth-first, first match wins. Only descendants are compared, never the parent
                // itself.
                if (ch.name == name) return ch;
                var found = FindChildRecursive(ch, name);
                if (found != null) return found;
            }
            return null;
        }

        private static bool TryParseVec3(string s, out Vector3 v)
        {
            v = Vector3.zero;
            if (string.IsNullOrEmpty(s)) return false;
            // The game's parser is tried first. If it throws, the code falls through to a manual
            // comma split.
            try { v = StringParsers.ParseVector3(s, 0, -1); return true; }
            catch { }
            try
            {
                var parts = s.Split(',');
                // The fallback needs at least three comma parts and ignores any extra ones. A part
                // that fails TryParse becomes 0, so "1, x, 2" gives (1, 0, 2) and still returns
                // true.
                if (parts.Length < 3) return false;
                float.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float x);
                float.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float y);
                float.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float z);
                v = new Vector3(x, y, z);
                return true;
            }
            catch { return false; }
        }
    }


    // ============================================================
    //  PATCHES :: mount seat IK after an EntityAlive is attached
    // ============================================================
    [HarmonyPatch(typeof(EntityVehicle), "AttachEntityToSelf")]
    public static class Patch_AttachEntityToSelf_SeatIK
    {
        static void Postfix(EntityVehicle __instance, Entity _entity, int __result)
        {
            // A negative result means the attach failed. Otherwise the result is the seat slot
            // passed on below.
            if (__result < 0) return;
            try
            {
                // Only EntityAlive occupants get IK, since SetIKTargets is called on that type.
                if (_entity is EntityAlive ea)
                    VehicleSeatIK.OnAttachedToSeat(__instance, ea, __result);
            }
            catch { }
        }
    }

    // ============================================================
    //  PATCHES :: clean up seat IK before the entity is detached
    // ============================================================
    [HarmonyPatch(typeof(EntityVehicle), "DetachEntity")]
    public static class Patch_DetachEntity_SeatIK
    {
        static void Prefix(EntityVehicle __instance, Entity _entity)
        {
            try
            {
                if (_entity == null || __instance == null) return;
                int slot = __instance.FindAttachSlot(_entity);
                // An entity not attached to this vehicle gives a negative slot and is skipped.
                if (slot < 0) return;
                VehicleSeatIK.OnBeforeDetach(__instance, _entity, slot);
            }
            catch { }
        }
    }
}
