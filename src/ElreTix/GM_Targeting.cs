/*
 * Picks the entity a vehicle-mounted shooter is aiming at. The camera position is offset by
 * Origin.position so it can be compared with entity positions from GetPosition(). Entities in a
 * cube around it come from GM_WorldQueries. The shooter, its owner and players attached to the
 * shooter's vehicle are filtered out, leaving only zombies, vehicles and other living players
 * inside lockRange and the view cone. Survivors are scored by angle and distance, and the lowest
 * score wins. IsZombie, IsVehicle and IsOtherPlayer are the classification tests, and IsZombie is
 * also public.
 */
using UnityEngine;

namespace ElreTix
{
    public static class GM_Targeting
    {
        public static int FindBestTarget(World world, int shooterId, int ownerPlayerId, Vector3 camPosUnity, Vector3 camFwd, float lockRange, float coneAngle)
        {
            Vector3 camPosWorld = camPosUnity + Origin.position;
            // Resolve the firing vehicle up-front so we can exclude its own occupants /
            // attachments from the search.
            EntityVehicle shooterVeh = null;
            // An exception or a shooter that is not an EntityVehicle leaves shooterVeh null, which
            // turns off the attachment exclusion set entirely.
            try { shooterVeh = (world?.GetEntity(shooterId)) as EntityVehicle; } catch { }
            System.Collections.Generic.HashSet<int> excludeIds = null;
            if (shooterVeh != null)
            {
                excludeIds = new System.Collections.Generic.HashSet<int>();
                try
                {
                    // Seats 0-11 are probed. An exception at any seat stops the scan but keeps the
                    // ids gathered so far.
                    for (int s = 0; s < 12; s++)
                    {
                        var at = shooterVeh.GetAttached(s);
                        if (at != null) excludeIds.Add(at.entityId);
                    }
                }
                catch { }
                if (ownerPlayerId != -1) excludeIds.Add(ownerPlayerId);
            }

            float radius = lockRange;
            // Axis-aligned cube with side 2 × lockRange, so its corners reach past the range and
            // the distance check below trims them. For example, lockRange 350 gives a 700-unit
            // cube.
            var bounds = new Bounds(camPosWorld, new Vector3(radius * 2f, radius * 2f, radius * 2f));
            // GM_WorldQueries hands back the same list on every call, so it is only read inside
            // this loop.
            var ents = GM_WorldQueries.GetEntitiesInBounds(world, bounds);
            if (ents == null || ents.Count == 0) return -1;

            int best = -1; float bestScore = float.MaxValue;
            Vector3 dir = camFwd.normalized;
            for (int i = 0; i < ents.Count; i++)
            {
                var e = ents[i];
                if (e == null) continue;
                if (e.entityId == shooterId) continue;
                if (ownerPlayerId != -1 && e.entityId == ownerPlayerId) continue;
                // The attachment set excludes only players. Attached non-player entities still go
                // through the type tests.
                if (excludeIds != null && e is EntityPlayer && excludeIds.Contains(e.entityId)) continue;

                bool isZombie = IsZombie(e, shooterId);
                bool isVehicle = IsVehicle(e);
                bool isOtherPlayer = IsOtherPlayer(e, shooterId, ownerPlayerId);
                if (!isZombie && !isVehicle && !isOtherPlayer) continue;

                Vector3 tPos = e.GetPosition();
                Vector3 to = tPos - camPosWorld;
                float dist = to.magnitude;
                // Targets closer than 0.5 units are skipped, which also keeps the division below
                // from dividing by zero.
                if (dist > lockRange || dist < 0.5f) continue;
                Vector3 toN = to / dist;
                float ang = Vector3.Angle(dir, toN);
                if (ang > coneAngle) continue;

                // Each degree off-centre weighs as much as 12 units of distance. A target 5° off
                // at 100 units scores 160 and beats one 1° off at 200 units, which scores 212.
                float score = ang * 12f + dist; // bias toward centered + near
                if (score < bestScore)
                {
                    bestScore = score;
                    best = e.entityId;
                }
            }

            // Stays -1 when no entity survives the filters.
            return best;
        }

        static bool IsVehicle(Entity target)
        {
            if (target == null) return false;
            if (target is EntityVehicle) return true;
            string typeName = target.GetType().Name;
            // Fallback: any runtime type whose name contains "vehicle", in any case, also counts.
            if (!string.IsNullOrEmpty(typeName) && typeName.ToLowerInvariant().Contains("vehicle"))
                return true;
            return false;
        }

        static bool IsOtherPlayer(Entity target, int shooterId, int ownerPlayerId)
        {
            if (target == null) return false;
            if (!(target is EntityPlayer)) return false;
            if (target.entityId == shooterId) return false;
            if (ownerPlayerId != -1 && target.entityId == ownerPlayerId) return false;
            // Dead players are rejected. A player that is not an EntityAlive passes.
            if (target is EntityAlive alive && alive.IsDead()) return false;
            return true;
        }

        public static bool IsZombie(Entity target, int shooterId)
        {
            if (target == null) return false;
            if (target.entityId == shooterId) return false;

            EntityAlive alive = target as EntityAlive;
            if (alive == null) return false;
            // Players are never zombies, even if their names would match below. EntityEnemy
            // returns true before any name checks.
            if (target is EntityPlayer) return false;
            if (alive.IsDead()) return false;

            if (target is EntityEnemy) return true;

            string typeName = target.GetType().Name;
            if (!string.IsNullOrEmpty(typeName))
            {
                string tnl = typeName.ToLowerInvariant();
                // Type-name substrings are matched after lowercasing, so "ZombieFeral" matches
                // "zombie".
                if (tnl.Contains("zombie") || tnl.Contains("enemy") || tnl.Contains("infect"))
                    return true;
            }

            // The entity class name is checked last. An exception while reading it just falls
            // through to false.
            try
            {
                string cls = target.EntityClass != null ? target.EntityClass.entityClassName : null;
                if (!string.IsNullOrEmpty(cls))
                {
                    string cl = cls.ToLowerInvariant();
                    if (cl.Contains("zombie") || cl.Contains("enemy") || cl.Contains("infect"))
                        return true;
                }
            }
            catch { }

            return false;
        }
    }
}
