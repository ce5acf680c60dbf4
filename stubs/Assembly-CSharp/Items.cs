// Plain stand-in for the game, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class TagGroup
{
    public class Global
    {
    }
}

// A set of tag names.
public struct FastTags<T>
{
    private string[] names;

    public static FastTags<T> Parse(string _names)
    {
        var set = new List<string>();
        foreach (string n in (_names ?? "").Split(','))
        {
            string t = n.Trim();
            if (t.Length > 0 && !set.Contains(t)) set.Add(t);
        }
        return new FastTags<T> { names = set.ToArray() };
    }

    public static FastTags<T> operator |(FastTags<T> a, FastTags<T> b)
    {
        var set = new List<string>(a.names ?? Array.Empty<string>());
        foreach (string n in b.names ?? Array.Empty<string>())
            if (!set.Contains(n)) set.Add(n);
        return new FastTags<T> { names = set.ToArray() };
    }

    public override string ToString() => string.Join(",", names ?? Array.Empty<string>());
}

public enum PassiveEffects
{
    None,
    EntityDamage,
    BlockDamage
}

public enum MinEventTypes
{
    onSelfPrimaryActionRayMiss,
    onSelfPrimaryActionRaySound,
    onSelfDamagedBlock,
    onSelfDestroyedBlock,
    onSelfDamagedOther,
    onSelfKilledOther
}

public class DataItem<T>
{
    public T Value;

    public DataItem(T _value)
    {
        Value = _value;
    }
}

public class ItemClass
{
    // The registry: the index is the item's Id; 0 is no item.
    public static readonly List<ItemClass> list = new List<ItemClass> { null };

    public int Id;
    public string Name;
    public DynamicProperties Properties = new DynamicProperties();
    public ItemAction[] Actions = new ItemAction[0];
    public FastTags<TagGroup.Global> ItemTags;
    public DataItem<float> Weight;
    public DataItem<float> CritChance;
    public MinEffectController Effects = new MinEffectController();

    public static ItemClass Register(string _name, DynamicProperties _props)
    {
        var ic = new ItemClass { Id = list.Count, Name = _name, Properties = _props ?? new DynamicProperties() };
        ic.ItemTags = FastTags<TagGroup.Global>.Parse(ic.Properties.GetString("Tags"));
        ic.Weight = new DataItem<float>(StringParsers.ParseFloat(ic.Properties.GetString("Weight", "0")));
        ic.CritChance = new DataItem<float>(StringParsers.ParseFloat(ic.Properties.GetString("CritChance", "0")));
        list.Add(ic);
        return ic;
    }

    public static void Clear()
    {
        list.RemoveRange(1, list.Count - 1);
    }

    public static ItemClass GetItemClass(string _itemName, bool _caseInsensitive = false)
    {
        var cmp = _caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        for (int i = 1; i < list.Count; i++)
            if (string.Equals(list[i].Name, _itemName, cmp)) return list[i];
        return null;
    }

    public static ItemValue GetItem(string _itemName, bool _caseInsensitive = false)
    {
        ItemClass ic = GetItemClass(_itemName, _caseInsensitive);
        return ic == null ? ItemValue.None : new ItemValue(ic.Id);
    }

    public string GetItemName() => Name;

    public string GetLocalizedItemName() => Properties.GetString("DisplayName", Name);

    // No item effects are defined, so an event changes nothing.
    public void FireEvent(MinEventTypes _eventType, MinEventParams _params)
    {
    }
}

public class ItemValue
{
    public static readonly ItemValue None = new ItemValue(0);

    public int type;
    public int Quality;
    public int Seed;
    // The mods installed in this item (a vehicle's item holds the vehicle's mods).
    public ItemValue[] Modifications = new ItemValue[0];

    public ItemValue()
    {
    }

    public ItemValue(int _type)
    {
        type = _type;
    }

    /// <summary>
    /// Only _type and _minQuality are used here, so quality is always the minimum and no mods are
    /// installed. The game's constructor picks a random quality in the range and can install mods.
    /// </summary>
    public ItemValue(int _type, int _minQuality, int _maxQuality, bool _withMods, string[] _mods, float _modChance)
    {
        type = _type;
        Quality = _minQuality;
    }

    public ItemClass ItemClass => type > 0 && type < ItemClass.list.Count ? ItemClass.list[type] : null;

    public bool IsEmpty() => type == 0;

    public ItemValue Clone() => (ItemValue)MemberwiseClone();

    public void FireEvent(MinEventTypes _eventType, MinEventParams _params)
    {
        ItemClass?.FireEvent(_eventType, _params);
    }

    public string GetPropertyOverride(string _name, string _default)
    {
        return ItemClass != null && ItemClass.Properties.TryGetValue(_name, out string v) ? v : _default;
    }
}

public class ItemStack
{
    public ItemValue itemValue = ItemValue.None;
    public int count;

    public ItemStack()
    {
    }

    public ItemStack(ItemValue _itemValue, int _count)
    {
        itemValue = _itemValue;
        count = _count;
    }
}

// Stacks of items that really count.
public class Bag
{
    private readonly List<ItemStack> stacks = new List<ItemStack>();

    public ItemStack[] items => stacks.ToArray();

    public bool AddItem(ItemStack _stack)
    {
        if (_stack == null || _stack.count <= 0 || _stack.itemValue == null || _stack.itemValue.IsEmpty()) return false;
        foreach (ItemStack s in stacks)
        {
            if (s.itemValue.type == _stack.itemValue.type)
            {
                s.count += _stack.count;
                return true;
            }
        }
        stacks.Add(new ItemStack(_stack.itemValue.Clone(), _stack.count));
        return true;
    }

    public int GetItemCount(ItemValue _itemValue, int _seed = -1, int _meta = -1, bool _withMods = true)
    {
        int n = 0;
        foreach (ItemStack s in stacks)
            if (s.itemValue.type == _itemValue.type) n += s.count;
        return n;
    }

    // Removes up to _count items of that type; returns how many were removed.
    public int DecItem(ItemValue _itemValue, int _count, bool _withMods = false)
    {
        int removed = 0;
        for (int i = stacks.Count - 1; i >= 0 && removed < _count; i--)
        {
            ItemStack s = stacks[i];
            if (s.itemValue.type != _itemValue.type) continue;
            int take = Math.Min(s.count, _count - removed);
            s.count -= take;
            removed += take;
            if (s.count <= 0) stacks.RemoveAt(i);
        }
        return removed;
    }
}

public class Inventory
{
    public ItemValue holdingItemItemValue = ItemValue.None;
}

public class ItemInventoryData
{
    public World world;
    public EntityAlive holdingEntity;
}

public class ItemActionData
{
    public ItemInventoryData invData;
}

public class ItemAction
{
    public DynamicProperties Properties = new DynamicProperties();

    public virtual void ReadFrom(DynamicProperties _props)
    {
        Properties = _props;
    }
}

public class ItemActionAttack : ItemAction
{
    public class Bonuses
    {
    }

    public class AttackHitInfo
    {
        public bool isCriticalHit;
        public FastTags<TagGroup.Global> WeaponTypeTag;
        public BlockValue blockBeingDamaged;
        public bool bKilled;
    }

    public enum EnumAttackMode
    {
        RealAndHarvesting,
        RealNoHarvesting
    }

    public static readonly FastTags<TagGroup.Global> PrimaryTag = FastTags<TagGroup.Global>.Parse("primary");
    public static readonly FastTags<TagGroup.Global> RangedTag = FastTags<TagGroup.Global>.Parse("ranged");

    // The entity whose object holds the hit collider.
    public static Entity FindHitEntityNoTagCheck(WorldRayHitInfo _hitInfo, out string _hitTagName)
    {
        _hitTagName = _hitInfo?.tag;
        return _hitInfo?.transform != null ? _hitInfo.transform.GetComponentInParent<Entity>() : null;
    }

    public static BlockValue GetBlockHit(World _world, WorldRayHitInfo _hitInfo)
    {
        return _world == null || _hitInfo == null ? BlockValue.Air : _world.GetBlock(_hitInfo.hit.blockPos);
    }

    // Damages the hit entity through its damage method, or else the hit block.
    public static void Hit(WorldRayHitInfo hitInfo, int _attackerEntityId, EnumDamageTypes _damageType, float _blockDamage,
        float _entityDamage, float _staminaDamageMultiplier, float _weaponCondition, float _criticalHitChance,
        float _dismemberChance, string _attackingDeviceMadeOf, DamageMultiplier _damageMultiplier, List<string> _buffActions,
        AttackHitInfo _attackDetails, int _flags, int _actionExp, float _actionExpBonus, ItemActionAttack _rangeCheckedAction,
        Dictionary<string, Bonuses> _toolBonuses, EnumAttackMode _attackMode, Dictionary<string, string> _hitSoundOverrides,
        int _ownedEntityId, ItemValue _damagingItemValue, bool _flag1, bool _flag2, bool _flag3, object _extra)
    {
        // This stub uses only the hit, attacker id, damage type, the two damage values and
        // _attackDetails, and a hit is never critical. The game's Hit also rolls critical hits and
        // applies buff actions and hit effects.
        if (hitInfo == null) return;
        World world = GameManager.Instance?.World;
        Entity entity = FindHitEntityNoTagCheck(hitInfo, out _);
        if (entity != null)
        {
            var alive = entity as EntityAlive;
            if (alive != null && _entityDamage > 0f)
            {
                var source = new DamageSourceEntity(EnumDamageSource.External, _damageType, _attackerEntityId);
                alive.DamageEntity(source, Mathf.RoundToInt(_entityDamage), false, 1f);
            }
            return;
        }
        BlockValue bv = GetBlockHit(world, hitInfo);
        if (_attackDetails != null) _attackDetails.blockBeingDamaged = bv;
        if (bv.isair || _blockDamage <= 0f || bv.Block == null) return;
        bv.Block.DamageBlock(world, 0, hitInfo.hit.blockPos, bv, Mathf.RoundToInt(_blockDamage), _attackerEntityId);
        if (_attackDetails != null) _attackDetails.bKilled = world.GetBlock(hitInfo.hit.blockPos).isair;
    }
}

// Spawns the vehicle entity named by the "Vehicle" property; "VehicleSize" is its box (x width, y height, z length).
public class ItemActionSpawnVehicle : ItemAction
{
    public class ItemActionDataSpawnVehicle : ItemActionData
    {
    }

    public string entityToSpawn;
    public Vector3 vehicleSize = Vector3.one;

    public override void ReadFrom(DynamicProperties _props)
    {
        base.ReadFrom(_props);
        entityToSpawn = _props.GetString("Vehicle");
        vehicleSize = StringParsers.ParseVector3(_props.GetString("VehicleSize", "1,1,1"));
    }

    // On release: finds the spawn position and spawns the vehicle there, carrying the held item.
    public void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
        var data = _actionData as ItemActionDataSpawnVehicle;
        if (!_bReleased || data == null) return;
        Vector3 position = Vector3.zero;
        if (!CalcSpawnPosition(data, ref position)) return;
        Entity e = EntityFactory.CreateEntity(EntityClass.FromString(entityToSpawn), position, Vector3.zero);
        if (e == null) return;
        if (e is EntityVehicle ev && data.invData.holdingEntity is EntityPlayer holder)
            ev.vehicle.itemValue = holder.inventory.holdingItemItemValue;
        data.invData.world.SpawnEntityInWorld(e);
    }

    // Looks along the holder's look ray for ground in reach and checks the box fits there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CalcSpawnPosition(ItemActionDataSpawnVehicle _actionData, ref Vector3 position)
    {
        World world = _actionData.invData.world;
        Ray lookRay = _actionData.invData.holdingEntity.GetLookRay();
        position.y = float.MaxValue;
        if (!Voxel.Raycast(world, lookRay, 4f + vehicleSize.x, -1, 0, 0f)) return false;
        position = Voxel.voxelRayHitInfo.hit.pos;
        position.y += 0.14f;
        Vector3 origin = position - Origin.position;
        origin.y += vehicleSize.y * 0.5f + 0.05f;
        Vector3 right = Vector3.Cross(lookRay.direction, Vector3.up).normalized;
        Vector3 forward = Vector3.Cross(right, Vector3.up);
        return CheckForSpace(origin, Vector3.up, vehicleSize.y, right, vehicleSize.z, forward, vehicleSize.x);
    }

    // Casts rays through the box along the first axis from a 3x3 grid over the other two; true when none hits.
    public bool CheckForSpace(Vector3 _center, Vector3 _dir, float _length, Vector3 _axisA, float _lengthA, Vector3 _axisB, float _lengthB)
    {
        for (int a = -1; a <= 1; a++)
        {
            for (int b = -1; b <= 1; b++)
            {
                Vector3 start = _center - _dir * (_length * 0.5f) + _axisA * (a * _lengthA * 0.5f) + _axisB * (b * _lengthB * 0.5f);
                if (Physics.Raycast(start, _dir, out RaycastHit hit, _length, -1, QueryTriggerInteraction.Ignore))
                    return false;
            }
        }
        return true;
    }
}
