/*
 * Applies explosion damage to zombies, animals, vehicles and blocks around a world point, and
 * builds the damage source that carries the attacker. Engine methods whose signatures vary are
 * found by reflection and cached in static fields: DamageEntity on EntityAlive and DamageBlock on
 * Block. Each damage helper calls its resolver before invoking. Every target takes damage scaled
 * linearly from full at the center down to 35% at the radius edge, and never less than 1.
 * CreateMissileDamageSource writes the attacker id, the held item and the attacker entity into a
 * DamageSourceEntity, first through typed members and then through reflection.
 * ExplosionServerSmart runs entity damage and then block damage against the current world, and a
 * failing step is swallowed rather than aborting the rest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using ElreTix;

namespace ElreTix
{
    public static class GM_Damage
    {
        // =====================================================================
        //  DamageEntity method resolution (cached)
        // =====================================================================
        private static bool dmgResolved;
        /// <summary>
        /// Holds null both before resolution and when no overload matched. Once dmgResolved is set,
        /// a null here stays cached and DamageEntitySmart does nothing from then on.
        /// </summary>
        private static MethodInfo miDamageEntity;

        /// <summary>
        /// Scans the EntityAlive instance methods named DamageEntity in two passes. The first pass
        /// looks for a (DamageSource-compatible, int, bool, float) overload and the second for a
        /// (DamageSource-compatible, int, bool) one, so the four-parameter form wins whatever order
        /// GetMethods returns. The flag is set before the scan, so the search runs at most once
        /// even if it finds nothing or throws.
        /// </summary>
        private static void ResolveDamageEntityMethod()
        {
            if (dmgResolved) return;
            dmgResolved = true;
            miDamageEntity = null;

            try
            {
                var methods = typeof(EntityAlive).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < methods.Length; i++)
                {
                    var m = methods[i];
                    if (m.Name != "DamageEntity") continue;
                    var ps = m.GetParameters();
                    if (ps == null) continue;

                    if (ps.Length == 4)
                    {
                        // The first parameter only has to accept a DamageSource or subtype; the
                        // others must match exactly.
                        if (typeof(DamageSource).IsAssignableFrom(ps[0].ParameterType) &&
                            ps[1].ParameterType == typeof(int) &&
                            ps[2].ParameterType == typeof(bool) &&
                            ps[3].ParameterType == typeof(float))
                        {
                            miDamageEntity = m;
                            return;
                        }
                    }
                }

                for (int i = 0; i < methods.Length; i++)
                {
                    var m = methods[i];
                    if (m.Name != "DamageEntity") continue;
                    var ps = m.GetParameters();
                    if (ps == null) continue;

                    if (ps.Length == 3 &&
                        typeof(DamageSource).IsAssignableFrom(ps[0].ParameterType) &&
                        ps[1].ParameterType == typeof(int) &&
                        ps[2].ParameterType == typeof(bool))
                    {
                        miDamageEntity = m;
                        return;
                    }
                }
            }
            catch
            {
                miDamageEntity = null;
            }
        }

        /// <summary>
        /// Invokes the cached overload with false for the bool and, in the four-parameter form,
        /// 1.0f for the float. The argument array is chosen by parameter count, which is why the
        /// resolver accepts only those two shapes. A null target or source, zero or negative
        /// damage, or an unresolved method makes this a no-op, and exceptions thrown by the invoked
        /// method are swallowed.
        /// </summary>
        private static void DamageEntitySmart(EntityAlive ea, DamageSource ds, int dmg)
        {
            if (ea == null || ds == null || dmg <= 0) return;

            ResolveDamageEntityMethod();
            if (miDamageEntity == null) return;

            try
            {
                var ps = miDamageEntity.GetParameters();

                if (ps.Length == 4)
                {
                    miDamageEntity.Invoke(ea, new object[] { ds, dmg, false, 1.0f });
                    return;
                }
                if (ps.Length == 3)
                {
                    miDamageEntity.Invoke(ea, new object[] { ds, dmg, false });
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Best-effort: make sure the DamageSource has an attacker id.
        /// </summary>
        private static void TrySetAttackerOnDamageSource(DamageSource ds, int attackerId)
        {
            if (ds == null) return;
            // Runs four stages in order and never stops early, so the same id can be written
            // several times. The stages are: named setters taking one int, then writable int
            // properties whose name exactly (case-sensitively) matches an entry in idNames, then
            // int fields with those names, then a broader name match on int fields.
            try
            {
                // Many versions have differing member names; be tolerant.
                string[] idNames = new[]
                {
                    "AttackerEntityId", "attackerEntityId",
                    "AttackingEntityId", "attackingEntityId",
                    "EntityId", "entityId",
                    "CreatorEntityId", "creatorEntityId",
                    "OwnerId", "ownerId"
                };

                string[] setterNames = new[]
                {
                    "SetAttacker", "setAttacker",
                    "SetEntityId", "setEntityId",
                    "SetOwner", "setOwner",
                    "SetCreator", "setCreator"
                };

                var t = ds.GetType();

                // 1) Prefer explicit setters if present
                for (int i = 0; i < setterNames.Length; i++)
                    TryInvokeIntSetter(ds, t, setterNames[i], attackerId);

                // 2) Writable int properties
                for (Type tt = t; tt != null; tt = tt.BaseType)
                {
                    // Each type in the chain is scanned with DeclaredOnly because reflection on
                    // the runtime type alone does not return private members declared in base
                    // classes.
                    var props = tt.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < props.Length; i++)
                    {
                        var p = props[i];
                        if (!p.CanWrite) continue;
                        if (p.PropertyType != typeof(int)) continue;

                        string nm = p.Name ?? "";
                        for (int k = 0; k < idNames.Length; k++)
                        {
                            if (nm == idNames[k])
                            {
                                // A failing write is skipped so the remaining members are still
                                // tried.
                                try { p.SetValue(ds, attackerId, null); } catch { }
                                break;
                            }
                        }
                    }
                }

                // 3) Writable int fields
                for (Type tt = t; tt != null; tt = tt.BaseType)
                {
                    var fields = tt.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        var f = fields[i];
                        if (f.FieldType != typeof(int)) continue;

                        string nm = f.Name ?? "";
                        for (int k = 0; k < idNames.Length; k++)
                        {
                            if (nm == idNames[k])
                            {
                                try { f.SetValue(ds, attackerId); } catch { }
                                break;
                            }
                        }
                    }
                }

                // 4) Fallback: any int field that smells like an id related to attacker/entity/owner/creator/etc
                for (Type tt = t; tt != null; tt = tt.BaseType)
                {
                    var fields = tt.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        var f = fields[i];
                        if (f.FieldType != typeof(int)) continue;

                        string nm = (f.Name ?? "").ToLowerInvariant();
                        // The lowercased name must contain entity, attacker, owner or creator, or
                        // end in id. For example, a field named sourceId passes through its id
                        // suffix and one named ownerEntity passes by containing owner. Both
                        // receive attackerId, and names already written in stage 3 are written
                        // again with the same value.
                        if (!nm.Contains("entity") && !nm.Contains("attacker") && !nm.Contains("owner") && !nm.Contains("creator") && !nm.EndsWith("id"))
                            continue;

                        try { f.SetValue(ds, attackerId); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Walks from type up through its base types and invokes the first declared method of that
        /// name that takes exactly one int. A same-named method with another signature is passed
        /// over and the search continues in the base type. Any reflection or invocation error ends
        /// the search silently.
        /// </summary>
        private static void TryInvokeIntSetter(object obj, Type type, string methodName, int value)
        {
            try
            {
                for (Type t = type; t != null; t = t.BaseType)
                {
                    var m = t.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (m == null) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(int))
                    {
                        m.Invoke(obj, new object[] { value });
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns attackingItem unless it is null or equals ItemValue.None. In that case, if
        /// attackerId resolves in the current world to an EntityPlayer with an inventory whose held
        /// item is not None, that held item is returned instead. Otherwise, including when no world
        /// is loaded, the original value comes back, possibly null.
        /// </summary>
        private static ItemValue EnsureAttackingItemFromPlayer(int attackerId, ItemValue attackingItem)
        {
            try
            {
                if (attackingItem != null && !attackingItem.Equals(ItemValue.None))
                    return attackingItem;

                World world = GameManager.Instance?.World;
                if (world == null) return attackingItem;

                EntityPlayer player = world.GetEntity(attackerId) as EntityPlayer;
                if (player == null || player.inventory == null) return attackingItem;

                ItemValue hold = player.inventory.holdingItemItemValue;
                if (hold != null && !hold.Equals(ItemValue.None))
                    return hold;
            }
            catch { }

            return attackingItem;
        }

        /// <summary>
        /// Missile / explosive damage source that carries the attacker and the attacking item.
        /// </summary>
        public static DamageSource CreateMissileDamageSource(int attackerId, ItemValue attackingItem)
        {
            // Try to use a real "explosion/rocket" style damage source if it exists in this version.
            EnumDamageSource dsSource = EnumDamageSource.External;

            try
            {
                EnumDamageSource parsed;
                // Parsing by name, case-insensitively, lets this run whether or not each of these
                // enum members exists. The first name that parses wins, and External stays when
                // none does.
                if (Enum.TryParse<EnumDamageSource>("Rocket", true, out parsed)) dsSource = parsed;
                else if (Enum.TryParse<EnumDamageSource>("EntityExplosion", true, out parsed)) dsSource = parsed;
                else if (Enum.TryParse<EnumDamageSource>("Explosion", true, out parsed)) dsSource = parsed;
                else if (Enum.TryParse<EnumDamageSource>("PipeBomb", true, out parsed)) dsSource = parsed; // last resort
            }
            catch
            {
                dsSource = EnumDamageSource.External;
            }

            // The attacker id goes into the constructor here and is then written again below
            // through CreatorEntityId, the reflection-found members and an entity reference. Each
            // of these steps is independent of the others succeeding.
            var ds = new DamageSourceEntity(dsSource, EnumDamageTypes.Slashing, attackerId);

            // Also store in the known field (if present)
            try { ds.CreatorEntityId = attackerId; } catch { }

            // A null or None item is replaced by what the attacker is holding, when the attacker
            // is a player.
            attackingItem = EnsureAttackingItemFromPlayer(attackerId, attackingItem);
            ds.AttackingItem = attackingItem;

            // Passed false here and again in ApplyEntityDamage and ApplyVehicleDamage, so a source
            // reused across blasts carries the same setting each time.
            try { ds.SetIgnoreConsecutiveDamages(false); } catch { }

            // Extra: try to set a generic attacker id on any matching int field/property we can find
            TrySetAttackerOnDamageSource(ds, attackerId);

            // Even stronger: if the DamageSource carries an Entity (EntityAlive) ref, link it to the killer.
            TrySetAttackerEntityRef(ds, GameManager.Instance?.World, attackerId);

            return ds;
        }


        /// <summary>
        /// Best-effort: if the DamageSource has a property/field that is an Entity (EntityAlive),
        /// set it to the actual attacker entity (killer).
        /// </summary>
        private static void TrySetAttackerEntityRef(DamageSource ds, World world, int attackerEntityId)
        {
            // Looks up the attacker in the given world and returns when the world is null or no
            // entity has that id. The entity is then written into every writable property and
            // every field of the source's runtime type that can hold it: its own class, a base
            // class such as Entity, an interface it implements, or object. Failed writes are
            // skipped. Unlike the id stages, this does not walk base types with DeclaredOnly.
            if (ds == null || world == null) return;
            Entity ent = null;
            try { ent = world.GetEntity(attackerEntityId); } catch { }
            if (ent == null) return;

            Type ts = ds.GetType();

            // Properties
            var props = ts.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < props.Length; i++)
            {
                var p = props[i];
                if (!p.CanWrite) continue;
                var pt = p.PropertyType;
                if (pt.IsAssignableFrom(ent.GetType()) || pt == typeof(Entity) || pt == typeof(EntityAlive))
                {
                    try { p.SetValue(ds, ent, null); } catch { }
                }
            }

            // Fields
            var fields = ts.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < fields.Length; i++)
            {
                var f = fields[i];
                var ft = f.FieldType;
                if (ft.IsAssignableFrom(ent.GetType()) || ft == typeof(Entity) || ft == typeof(EntityAlive))
                {
                    try { f.SetValue(ds, ent); } catch { }
                }
            }
        }

        /// <summary>
        /// Calls a parameterless method named getEntityId that returns int, when the source's
        /// runtime type has one. Returns -1 for a null source, when no such method is found, or
        /// when the lookup or call throws.
        /// </summary>
        private static int GetDamageSourceEntityId(DamageSource ds)
        {
            if (ds == null) return -1;

            try
            {
                var m = ds.GetType().GetMethod("getEntityId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (m != null && m.ReturnType == typeof(int) && m.GetParameters().Length == 0)
                    return (int)m.Invoke(ds, null);
            }
            catch { }

            return -1;
        }

        // =====================================================================
        //  Damage / explosion (entities + blocks)
        // =====================================================================
        public static void ApplyEntityDamage(World world, Vector3 centerWorld, float radius, int dmg, DamageSource ds)
        {
            if (world == null) return;
            if (ds == null) return;
            // Also requires radius above 0.1 and positive damage. The radius floor keeps the
            // falloff division below away from zero.
            if (radius <= 0.1f || dmg <= 0) return;

            try { ds.SetIgnoreConsecutiveDamages(false); } catch { }

            // The query box is a cube of side 2 × radius around the center. The distance test
            // below trims it to a sphere, so entities in the box corners are dropped.
            var bounds = new Bounds(centerWorld, new Vector3(radius * 2f, radius * 2f, radius * 2f));
            var ents = GM_WorldQueries.GetEntitiesInBounds(world, bounds);
            if (ents == null || ents.Count == 0) return;

            for (int i = 0; i < ents.Count; i++)
            {
                EntityAlive ea = ents[i] as EntityAlive;
                if (ea == null) continue;
                if (ea.IsDead()) continue;

                // Avoid self / owner issues
                if (ea is EntityGuidedMissile) continue;
                // Besides EntityGuidedMissile, any entity whose runtime class name contains
                // Missile, in any case, is skipped.
                string tn = ea.GetType().Name ?? "";
                if (tn.IndexOf("Missile", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                // Only zombies and animals
                if (ea.entityType != EntityType.Zombie && ea.entityType != EntityType.Animal) continue;

                float d = Vector3.Distance(ea.GetPosition(), centerWorld);
                if (d > radius) continue;

                // Falloff is 1 at the center and 0 at the edge, and damage scales by 0.35 + 0.65 ×
                // falloff. With dmg 100, radius 4 and distance 1, falloff is 0.75, the factor is
                // 0.8375 and the hit is 84; at distance 4 the hit is 35. Max keeps small hits at
                // 1, e.g. dmg 1 at the edge rounds 0.35 to 0, which becomes 1.
                float falloff = Mathf.Clamp01(1f - (d / radius));
                int dealt = Mathf.Max(1, Mathf.RoundToInt(dmg * (0.35f + 0.65f * falloff)));

                // The same source object is passed for every victim in the loop.
                DamageEntitySmart(ea, ds, dealt);
            }
        }


        /// <summary>
        /// Apply explosive damage to vehicles (EntityVehicle) within radius.
        /// This uses EntityAlive.DamageEntity.
        /// </summary>
        public static void ApplyVehicleDamage(World world, Vector3 centerWorld, float radius, int dmg, DamageSource ds)
        {
            if (world == null) return;
            if (ds == null) return;
            if (radius <= 0.1f || dmg <= 0) return;

            try { ds.SetIgnoreConsecutiveDamages(false); } catch { }

            var bounds = new Bounds(centerWorld, new Vector3(radius * 2f, radius * 2f, radius * 2f));
            var ents = GM_WorldQueries.GetEntitiesInBounds(world, bounds);
            if (ents == null || ents.Count == 0) return;

            for (int i = 0; i < ents.Count; i++)
            {
                // Only EntityVehicle instances are hit here, with no entity-type or missile
                // filtering. The bounds query, sphere test and falloff are the same as in
                // ApplyEntityDamage.
                EntityVehicle ev = ents[i] as EntityVehicle;
                if (ev == null) continue;
                if (ev.IsDead()) continue;

                float d = Vector3.Distance(ev.GetPosition(), centerWorld);
                if (d > radius) continue;

                float falloff = Mathf.Clamp01(1f - (d / radius));
                int dealt = Mathf.Max(1, Mathf.RoundToInt(dmg * (0.35f + 0.65f * falloff)));

                // Vehicles go through the same cached EntityAlive DamageEntity overload as other
                // entities.
                DamageEntitySmart(ev, ds, dealt);
            }
        }


        // ---- Block damage (versioned DamageBlock signature resolution) ----
        private static bool blockDamageResolved;
        /// <summary>
        /// Null after resolution disables block damage for the rest of the process, because
        /// resolution is not retried.
        /// </summary>
        private static MethodInfo miBlockDamageBlock;
        /// <summary>
        /// The static Block.list field, looked up lazily. It is cached only once found, so a
        /// missing field is looked up again on each call.
        /// </summary>
        private static FieldInfo fiBlockList;

        /// <summary>
        /// Takes the first Block instance method named DamageBlock that has at least four
        /// parameters and, among them, one WorldBase-compatible type, one Vector3i, one BlockValue
        /// and one int, in any order. Each parameter counts toward at most one of these. Arguments
        /// are later matched by type and name, so differing parameter orders are handled. Like the
        /// entity resolver, it runs only once.
        /// </summary>
        private static void ResolveBlockDamageMethod()
        {
            if (blockDamageResolved) return;
            blockDamageResolved = true;

            try
            {
                var methods = typeof(Block).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < methods.Length; i++)
                {
                    var m = methods[i];
                    if (m.Name != "DamageBlock") continue;
                    var ps = m.GetParameters();
                    if (ps == null || ps.Length < 4) continue;

                    bool hasWorld = false, hasPos = false, hasBV = false, hasInt = false;
                    for (int pi = 0; pi < ps.Length; pi++)
                    {
                        var pt = ps[pi].ParameterType;
                        if (typeof(WorldBase).IsAssignableFrom(pt)) hasWorld = true;
                        else if (pt == typeof(Vector3i)) hasPos = true;
                        else if (pt == typeof(BlockValue)) hasBV = true;
                        else if (pt == typeof(int)) hasInt = true;
                    }

                    if (hasWorld && hasPos && hasBV && hasInt)
                    {
                        miBlockDamageBlock = m;
                        return;
                    }
                }
            }
            catch
            {
                miBlockDamageBlock = null;
            }
        }

        /// <summary>
        /// Maps a BlockValue to its Block by indexing the static list with bv.type, accepting
        /// either a Block[] or any IList. A negative or out-of-range type, a missing field, or an
        /// exception returns null, which makes ApplyBlockDamage skip that position.
        /// </summary>
        private static Block GetBlockFromValue(BlockValue bv)
        {
            try
            {
                if (fiBlockList == null)
                    fiBlockList = typeof(Block).GetField("list", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                if (fiBlockList != null)
                {
                    object listObj = fiBlockList.GetValue(null);
                    if (listObj != null)
                    {
                        Block[] arr = listObj as Block[];
                        if (arr != null)
                        {
                            int idx = bv.type;
                            if (idx >= 0 && idx < arr.Length) return arr[idx];
                        }

                        var il = listObj as System.Collections.IList;
                        if (il != null)
                        {
                            int idx = bv.type;
                            if (idx >= 0 && idx < il.Count) return il[idx] as Block;
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        public static void ApplyBlockDamage(WorldBase world, Vector3 centerWorld, float radius, int dmg, int attackerId)
        {
            if (world == null) return;
            if (radius <= 0.1f || dmg <= 0) return;

            // Nothing is damaged when no DamageBlock overload was found.
            ResolveBlockDamageMethod();
            if (miBlockDamageBlock == null) return;

            var worldImpl = world as World;

            // Scans a cube of integer offsets from -ceil(radius) to +ceil(radius) around the
            // floored center and keeps offsets whose length is at most radius. For radius 2.5,
            // iRadius is 3, giving 7×7×7 = 343 offsets, of which only those within 2.5 cells of
            // the center cell are damaged.
            int iRadius = Mathf.CeilToInt(radius);
            var center = new Vector3i(Mathf.FloorToInt(centerWorld.x), Mathf.FloorToInt(centerWorld.y), Mathf.FloorToInt(centerWorld.z));

            // Passed to any int parameter of DamageBlock whose name contains clr.
            int fakeClrIdx = 0;

            for (int ox = -iRadius; ox <= iRadius; ox++)
            {
                for (int oy = -iRadius; oy <= iRadius; oy++)
                {
                    for (int oz = -iRadius; oz <= iRadius; oz++)
                    {
                        // Distance is measured between cell offsets, not from the exact world
                        // point, so falloff is the same for every point inside the center cell.
                        float dist = new Vector3(ox, oy, oz).magnitude;
                        if (dist > radius) continue;

                        var p = new Vector3i(center.x + ox, center.y + oy, center.z + oz);

                        // Positions in a trader area are skipped. The check needs a World, so with
                        // any other WorldBase no position is excluded this way.
                        if (worldImpl != null)
                        {
                            try { if (worldImpl.IsWithinTraderArea(p)) continue; } catch { }
                        }

                        BlockValue bv;
                        // A position whose block cannot be read is skipped rather than ending the
                        // blast.
                        try { bv = world.GetBlock(p); } catch { continue; }
                        if (bv.isair) continue;

                        Block b = GetBlockFromValue(bv);
                        if (b == null) continue;

                        float falloff = Mathf.Clamp01(1f - (dist / radius));
                        int dealt = Mathf.Max(1, Mathf.RoundToInt(dmg * (0.35f + 0.65f * falloff)));

                        try
                        {
                            // Arguments are rebuilt for every cell by matching each parameter's
                            // type in turn. The world, the cell position and the read BlockValue
                            // go to their matching types, ints are chosen by parameter name, and
                            // bools get false. Enums and other structs get their zero value, and
                            // reference types get null.
                            var ps = miBlockDamageBlock.GetParameters();
                            object[] args = new object[ps.Length];

                            for (int pi = 0; pi < ps.Length; pi++)
                            {
                                Type pt = ps[pi].ParameterType;

                                if (typeof(WorldBase).IsAssignableFrom(pt))
                                {
                                    args[pi] = world;
                                    continue;
                                }

                                if (pt == typeof(Vector3i))
                                {
                                    args[pi] = p;
                                    continue;
                                }

                                if (pt == typeof(BlockValue))
                                {
                                    args[pi] = bv;
                                    continue;
                                }

                                if (pt == typeof(int))
                                {
                                    // Names are lowercased first. An int whose name contains clr
                                    // gets fakeClrIdx, one containing damage (e.g. DamagePoints)
                                    // gets the falloff damage, and every other int gets
                                    // attackerId.
                                    string pname = (ps[pi].Name ?? "").ToLowerInvariant();
                                    if (pname.Contains("clr")) args[pi] = fakeClrIdx;
                                    else if (pname.Contains("damage")) args[pi] = dealt;
                                    else args[pi] = attackerId;
                                    continue;
                                }

                                if (pt == typeof(bool))
                                {
                                    args[pi] = false;
                                    continue;
                                }

                                if (pt.IsEnum)
                                {
                                    args[pi] = Activator.CreateInstance(pt);
                                    continue;
                                }

                                if (!pt.IsValueType)
                                {
                                    args[pi] = null;
                                    continue;
                                }

                                args[pi] = Activator.CreateInstance(pt);
                            }

                            // Invoked on the Block looked up from the value, so virtual dispatch
                            // runs that block type's override. An exception only skips this cell.
                            miBlockDamageBlock.Invoke(b, args);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Runs entity damage first and then block damage on the current world, each with its own
        /// radius and amount. Entity damage needs damageSource while block damage uses attackerId,
        /// so a null source still lets blocks be damaged. Vehicles are not included. Nothing
        /// happens when no world is loaded, and any exception ends the call quietly.
        /// </summary>
        public static void ExplosionServerSmart(
            Vector3 centerWorld,
            float radiusBlocks, int blockDamage,
            float radiusEntities, int entityDamage,
            int attackerId,
            DamageSource damageSource)
        {
            try
            {
                if (GameManager.Instance == null || GameManager.Instance.World == null) return;
                World world = GameManager.Instance.World;

                ApplyEntityDamage(world, centerWorld, radiusEntities, entityDamage, damageSource);
                ApplyBlockDamage(world, centerWorld, radiusBlocks, blockDamage, attackerId);
            }
            catch { }
        }
    }
}
