/*
 * Finds named transforms under an entity's hierarchy, chiefly numbered weapon hardpoints, and
 * spawns guided missile entities. Searches run breadth-first over shared static collections and
 * skip the subtrees of entities attached to a vehicle root and of the primary player, so those
 * models never supply a match. skipRoots must be filled by CollectAttachedEntityRoots before a
 * search: FindNode does this itself, and FindWeaponHardpoints does it before calling
 * FindChildRecursiveByName. Found transforms are cached for half a second per root and name, and
 * ClearAll empties every shared collection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ElreTix;

namespace ElreTix
{
    public static class GM_Hardpoints
    {
        // Reused between frames/calls to avoid per-frame allocations and heavy GC pressure.
        private static readonly List<Transform> tmpHardpoints = new List<Transform>(16);

        // Small cache for node lookup results keyed by root instance id and name.
        // Entries expire after half a second.
        private class NodeCacheEntry
        {
            public Transform t;
            /// <summary>
            /// The Time.time when the entry was stored; lookups accept it for 0.5 seconds.
            /// </summary>
            public float time;
        }
        /// <summary>
        /// The key is the root's instance id, a colon and the node name, so one name under two
        /// roots gets two entries. An entry is overwritten on the next store, and is removed only
        /// when it points under a skipped root or by ClearAll.
        /// </summary>
        private static readonly Dictionary<string, NodeCacheEntry> nodeCache = new Dictionary<string, NodeCacheEntry>(256);

        // Reused traversal queue for breadth-first transform search.
        private static readonly Queue<Transform> traversalQueue = new Queue<Transform>(256);

        /// <summary>Clear module-level caches. Call when switching worlds to avoid stale transform references.</summary>
        public static void ClearAll()
        {
            try
            {
                nodeCache.Clear();
                traversalQueue.Clear();
                tmpHardpoints.Clear();
                skipRoots.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Transforms whose subtrees searches must not enter; rebuilt from empty on every
        /// CollectAttachedEntityRoots call.
        /// </summary>
        private static readonly HashSet<Transform> skipRoots = new HashSet<Transform>();

        /// <summary>
        /// Only a root carrying an EntityVehicle component gets its attached slots added. The
        /// primary player is added only for such roots too, since a non-vehicle root returns early
        /// with an empty set.
        /// </summary>
        private static void CollectAttachedEntityRoots(Transform root)
        {
            skipRoots.Clear();
            if (root == null) return;

            var ev = root.GetComponent<EntityVehicle>();
            if (ev == null) return;

            int slots = ev.GetAttachMaxCount();
            for (int slot = 0; slot < slots; slot++)
            {
                var a = ev.GetAttached(slot);
                if (a != null && a.transform != null)
                    skipRoots.Add(a.transform);
            }

            var ep = GameManager.Instance?.World?.GetPrimaryPlayer();
            if (ep != null && ep.transform != null)
                skipRoots.Add(ep.transform);
        }

        /// <summary>
        /// Skipping a transform keeps its children from being enqueued, so the whole branch is left
        /// out.
        /// </summary>
        private static bool ShouldSkipBranch(Transform t)
        {
            return skipRoots.Count > 0 && skipRoots.Contains(t);
        }

        /// <summary>
        /// Looks for prefix0 through prefix(max-1) in order, e.g. weapon0, weapon1 and weapon2 for
        /// max 3, keeping only those found. Only if none exist does it look for the bare prefix. A
        /// null or empty prefix becomes weapon, and a max of zero or less goes straight to the
        /// bare-name lookup.
        /// </summary>
        public static List<Transform> FindWeaponHardpoints(Transform root, string prefix, int max)
        {
            tmpHardpoints.Clear();
            if (root == null) return new List<Transform>();

            if (string.IsNullOrEmpty(prefix)) prefix = "weapon";

            // Make traversal ignore driver/passenger and attached entity roots
            CollectAttachedEntityRoots(root);

            for (int i = 0; i < max; i++)
            {
                string name = prefix + i.ToString();
                Transform t = FindChildRecursiveByName(root, name);
                if (t != null) tmpHardpoints.Add(t);
            }

            if (tmpHardpoints.Count == 0)
            {
                Transform t = FindChildRecursiveByName(root, prefix);
                if (t != null) tmpHardpoints.Add(t);
            }

            // A new list is returned because tmpHardpoints is cleared on the next call.
            return new List<Transform>(tmpHardpoints);
        }

        /// <summary>
        /// Relies on skipRoots already holding this root's attached entities. A cached hit younger
        /// than 0.5 s is returned unless it now lies under a skipped root; in that case it is
        /// evicted and the tree is searched again.
        /// </summary>
        private static Transform FindChildRecursiveByName(Transform root, string name)
        {
            if (root == null) return null;

            // First, try cached path for this root+name to avoid repeating traversal.
            try
            {
                string cachedKey = root.GetInstanceID().ToString() + ":" + name;
                NodeCacheEntry entry;
                if (nodeCache.TryGetValue(cachedKey, out entry) && entry != null)
                {
                    if (entry.t != null && (Time.time - entry.time) <= 0.5f)
                    {
                        if (!IsUnderSkippedRoot(entry.t)) return entry.t;
                        nodeCache.Remove(cachedKey);
                    }
                }
            }
            catch { }

            traversalQueue.Clear();
            traversalQueue.Enqueue(root);

            while (traversalQueue.Count > 0)
            {
                Transform cur = traversalQueue.Dequeue();
                if (cur == null) continue;

                // The root itself is never skipped, even when it is in skipRoots.
                if (cur != root && ShouldSkipBranch(cur))
                    continue;

                // Breadth-first order returns the shallowest match, and among matches at equal
                // depth, the one enqueued first.
                if (cur.name == name)
                {
                    // store cache entry
                    try { CacheNode(root, name, cur); } catch { }
                    return cur;
                }

                for (int i = 0; i < cur.childCount; i++)
                    traversalQueue.Enqueue(cur.GetChild(i));
            }
            return null;
        }

        /// <summary>
        /// Unity's IsChildOf also returns true when t is the skipped root itself.
        /// </summary>
        private static bool IsUnderSkippedRoot(Transform t)
        {
            if (skipRoots.Count == 0 || t == null) return false;
            foreach (var root in skipRoots)
            {
                if (root != null && t.IsChildOf(root)) return true;
            }
            return false;
        }

        private static void CacheNode(Transform root, string name, Transform found)
        {
            try
            {
                string key = root.GetInstanceID().ToString() + ":" + name;
                nodeCache[key] = new NodeCacheEntry { t = found, time = Time.time };
            }
            catch { }
        }
        /// <summary>
        /// Creates the entity from classId at spawnWorld with only a yaw rotation, and spawns it
        /// only when it is an EntityGuidedMissile. Setup is applied before SpawnEntityInWorld.
        /// </summary>
        public static void SpawnOneMissile(World world, int classId, int ownerPlayerId, int shooterId, int targetId, Vector3 fallbackWorld, MissileConfig cfg, Vector3 spawnWorld, float yawDeg, bool lockConfirmedAtFire)
        {
            Vector3 rot = new Vector3(0, yawDeg, 0);
            var entObj = EntityFactory.CreateEntity(classId, spawnWorld, rot);
            var m = entObj as EntityGuidedMissile;
            if (m == null) return;

            m.Setup(ownerPlayerId, shooterId, targetId, fallbackWorld, cfg, lockConfirmedAtFire);
            GameManager.Instance.World.SpawnEntityInWorld(m);
        }

        /// <summary>
        /// Same as the yaw overload but takes a full Euler rotation.
        /// </summary>
        public static void SpawnOneMissile(World world, int classId, int ownerPlayerId, int shooterId, int targetId, Vector3 fallbackWorld, MissileConfig cfg, Vector3 spawnWorld, Vector3 rotEuler, bool lockConfirmedAtFire)
        {
            var entObj = EntityFactory.CreateEntity(classId, spawnWorld, rotEuler);
            var m = entObj as EntityGuidedMissile;
            if (m == null) return;

            m.Setup(ownerPlayerId, shooterId, targetId, fallbackWorld, cfg, lockConfirmedAtFire);
            GameManager.Instance.World.SpawnEntityInWorld(m);
        }

        /// <summary>
        /// Self-contained form of the same search: it rebuilds skipRoots for this root before the
        /// cached lookup and the breadth-first scan, so it needs no earlier call.
        /// </summary>
        public static Transform FindNode(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name)) return null;

            CollectAttachedEntityRoots(root);

            // Try cached path lookup first
            try
            {
                string key = root.GetInstanceID().ToString() + ":" + name;
                NodeCacheEntry entry;
                if (nodeCache.TryGetValue(key, out entry) && entry != null)
                {
                    if (entry.t != null && (Time.time - entry.time) <= 0.5f)
                    {
                        if (!IsUnderSkippedRoot(entry.t)) return entry.t;
                        nodeCache.Remove(key);
                    }
                }
            }
            catch { }

            traversalQueue.Clear();
            traversalQueue.Enqueue(root);

            while (traversalQueue.Count > 0)
            {
                Transform cur = traversalQueue.Dequeue();
                if (cur == null) continue;

                if (cur != root && ShouldSkipBranch(cur))
                    continue;

                if (cur.name == name)
                {
                    try { CacheNode(root, name, cur); } catch { }
                    return cur;
                }

                for (int i = 0; i < cur.childCount; i++)
                    traversalQueue.Enqueue(cur.GetChild(i));
            }
            return null;
        }
    }
}
