// Plain stand-in for the game, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's world, block, entity-lookup and game-manager types well enough for a mod to
/// be loaded and run without the game. A World keeps its blocks, water, tile entities and entities
/// in dictionaries. Voxel.Raycast combines a Unity physics ray with a cell-by-cell walk over those
/// blocks. GameManager.StartSinglePlayer or StartClient builds fresh managers, loads the mod
/// folder's XML through ConfigLoader and adds a local player, and Stop tears them down. None of
/// this code shows how the real types work.
/// </summary>
public struct Vector3i
{
    public int x;
    public int y;
    public int z;

    public static readonly Vector3i zero = new Vector3i(0, 0, 0);

    public Vector3i(int _x, int _y, int _z)
    {
        x = _x;
        y = _y;
        z = _z;
    }

    public Vector3 ToVector3() => new Vector3(x, y, z);

    public override bool Equals(object obj) => obj is Vector3i o && o.x == x && o.y == y && o.z == z;

    public override int GetHashCode() => (x * 73856093) ^ (y * 19349663) ^ (z * 83492791);

    public override string ToString() => $"{x}, {y}, {z}";
}

public class Block
{
    public const string PropTintColor = "TintColor";

    // All blocks by id; id 0 is air.
    public static readonly List<Block> list = new List<Block> { new Block { blockName = "air" } };

    public int blockID;
    public string blockName;
    public int MaxDamage = 1;
    public FastTags<TagGroup.Global> Tags;

    public static Block Add(string _name, int _maxDamage, string _tags = "")
    {
        var b = new Block { blockID = list.Count, blockName = _name, MaxDamage = _maxDamage, Tags = FastTags<TagGroup.Global>.Parse(_tags) };
        list.Add(b);
        return b;
    }

    public static Vector3 StringToVector3(string _s) => StringParsers.ParseVector3(_s);

    // Adds the damage; the block turns to air once it reaches MaxDamage. Returns the block's damage.
    public int DamageBlock(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, int _damagePoints, int _attackerId)
    {
        _blockValue.damage += _damagePoints;
        _world.SetBlock(_blockPos, _blockValue.damage >= MaxDamage ? BlockValue.Air : _blockValue);
        return _blockValue.damage;
    }
}

public struct BlockValue
{
    public static readonly BlockValue Air = new BlockValue(0);

    public int type;
    public int damage;

    public BlockValue(int _type)
    {
        type = _type;
        damage = 0;
    }

    public bool isair => type == 0;

    public Block Block => type >= 0 && type < Block.list.Count ? Block.list[type] : null;
}

public class BiomeDefinition
{
    public enum BiomeType
    {
        forest,
        snow,
        desert,
        water,
        wasteland,
        radiated,
        burnt_forest
    }

    public BiomeType m_BiomeType;

    public BiomeDefinition(BiomeType _type)
    {
        m_BiomeType = _type;
    }
}

public struct HitInfoDetails
{
    public Vector3 pos;
    public Vector3i blockPos;
    public float distanceSq;
}

public class WorldRayHitInfo
{
    public HitInfoDetails hit;
    public string tag;
    public Transform transform;
    public bool bHitValid;

    public WorldRayHitInfo Clone() => (WorldRayHitInfo)MemberwiseClone();
}

// Rays in world coordinates, over the physics colliders (entities and whatever the host placed) and the host's blocks.
public static class Voxel
{
    public static WorldRayHitInfo voxelRayHitInfo = new WorldRayHitInfo();

    public static bool Raycast(World _world, Ray _ray, float _distance, int _layerMask, int _hitMask, float _radius)
    {
        var info = new WorldRayHitInfo();
        Vector3 dir = _ray.direction.normalized;
        float dist = _distance;
        if (Physics.Raycast(new Ray(_ray.origin - Origin.position, dir), out RaycastHit rh, _distance, _layerMask, QueryTriggerInteraction.Ignore))
        {
            dist = rh.distance;
            info.bHitValid = true;
            info.transform = rh.collider.transform;
            info.hit.pos = rh.point + Origin.position;
            info.tag = rh.collider.GetComponentInParent<Entity>() != null ? "E_BodyCollider" : "T_Mesh";
        }
        if (_world != null && _world.HasBlocks && BlockRaycast(_world, _ray.origin, dir, dist, out float bd))
        {
            dist = bd;
            info = new WorldRayHitInfo { bHitValid = true, tag = "T_Block" };
            info.hit.pos = _ray.origin + dir * bd;
        }
        info.hit.distanceSq = dist * dist;
        info.hit.blockPos = World.worldToBlockPos(info.hit.pos + dir * 0.01f);
        voxelRayHitInfo = info;
        return info.bHitValid;
    }

    // Steps cell by cell along the ray (in world coordinates); the distance where it enters the first solid block.
    private static bool BlockRaycast(World _world, Vector3 _origin, Vector3 _dir, float _maxDist, out float _dist)
    {
        float[] o = { _origin.x, _origin.y, _origin.z };
        float[] d = { _dir.x, _dir.y, _dir.z };
        int[] cell = { Mathf.FloorToInt(o[0]), Mathf.FloorToInt(o[1]), Mathf.FloorToInt(o[2]) };
        float[] next = new float[3];
        for (int i = 0; i < 3; i++)
            next[i] = d[i] > 0f ? (cell[i] + 1 - o[i]) / d[i] : d[i] < 0f ? (cell[i] - o[i]) / d[i] : float.PositiveInfinity;
        _dist = 0f;
        while (_dist <= _maxDist)
        {
            if (!_world.GetBlock(new Vector3i(cell[0], cell[1], cell[2])).isair) return true;
            int a = next[0] < next[1] ? (next[0] < next[2] ? 0 : 2) : (next[1] < next[2] ? 1 : 2);
            _dist = next[a];
            cell[a] += d[a] > 0f ? 1 : -1;
            next[a] += Math.Abs(1f / d[a]);
        }
        return false;
    }
}

public class TileEntity
{
}

public interface ITileEntityLootable
{
    string lootListName { get; set; }

    bool IsUserAccessing();

    void SetUserAccessing(bool _accessing);
}

// A tile entity made of features; lootable.
public class TileEntityComposite : TileEntity, ITileEntityLootable
{
    public readonly List<object> Features = new List<object>();
    private bool userAccessing;

    public string lootListName { get; set; }

    public bool IsUserAccessing() => userAccessing;

    public void SetUserAccessing(bool _accessing)
    {
        userAccessing = _accessing;
    }

    public T GetFeature<T>() where T : class
    {
        foreach (object f in Features)
            if (f is T t) return t;
        return null;
    }
}

public class TEFeatureLockable
{
    public bool Locked;
    public readonly List<string> AllowedUsers = new List<string>();

    public bool IsLocked() => Locked;

    public bool IsUserAllowed(string _user) => AllowedUsers.Contains(_user);
}

namespace Platform
{
    public static class PlatformManager
    {
        public static string InternalLocalUserIdentifier = "local";
    }
}

// A list and a dictionary kept together.
public class DictionaryList<TKey, TValue>
{
    public readonly List<TValue> list = new List<TValue>();
    public readonly Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();

    public void Add(TKey _key, TValue _value)
    {
        Remove(_key);
        dict[_key] = _value;
        list.Add(_value);
    }

    public bool Remove(TKey _key)
    {
        if (!dict.TryGetValue(_key, out TValue v)) return false;
        dict.Remove(_key);
        list.Remove(v);
        return true;
    }
}

public class WorldBase
{
    private readonly Dictionary<Vector3i, BlockValue> blocks = new Dictionary<Vector3i, BlockValue>();

    public bool HasBlocks => blocks.Count > 0;

    public BlockValue GetBlock(Vector3i _pos) => blocks.TryGetValue(_pos, out BlockValue bv) ? bv : BlockValue.Air;

    // Set by the host (and by block damage).
    public void SetBlock(Vector3i _pos, BlockValue _value)
    {
        if (_value.isair) blocks.Remove(_pos);
        else blocks[_pos] = _value;
    }
}

public class World : WorldBase
{
    public readonly DictionaryList<int, Entity> Entities = new DictionaryList<int, Entity>();
    public BiomeDefinition Biome = new BiomeDefinition(BiomeDefinition.BiomeType.forest);
    public readonly List<Bounds> TraderAreas = new List<Bounds>();

    private readonly Dictionary<Vector3i, float> water = new Dictionary<Vector3i, float>();
    private readonly Dictionary<Vector3i, TileEntity> tileEntities = new Dictionary<Vector3i, TileEntity>();
    private EntityPlayerLocal primaryPlayer;
    private int nextEntityId = 1;

    // Remote when this side is a client.
    public bool IsRemote() => ConnectionManager.Instance != null && !ConnectionManager.Instance.IsServer;

    public static Vector3i worldToBlockPos(Vector3 _pos)
    {
        return new Vector3i(Mathf.FloorToInt(_pos.x), Mathf.FloorToInt(_pos.y), Mathf.FloorToInt(_pos.z));
    }

    public Entity GetEntity(int _id)
    {
        return Entities.dict.TryGetValue(_id, out Entity e) && e != null ? e : null;
    }

    public EntityPlayerLocal GetPrimaryPlayer() => primaryPlayer;

    public void SetPrimaryPlayer(EntityPlayerLocal _player)
    {
        primaryPlayer = _player;
    }

    // Adds the entity to the world, giving it an id if it has none.
    public void AddEntity(Entity _entity)
    {
        if (_entity.entityId <= 0) _entity.entityId = nextEntityId;
        nextEntityId = Math.Max(nextEntityId, _entity.entityId + 1);
        _entity.world = this;
        Entities.Add(_entity.entityId, _entity);
    }

    public void RemoveEntity(int _id)
    {
        Entities.Remove(_id);
    }

    // The live entities whose bounding box meets the box.
    public List<Entity> GetEntitiesInBounds(Bounds _bb)
    {
        var list = new List<Entity>();
        foreach (Entity e in Entities.list)
        {
            if (e == null || e.IsMarkedForUnload) continue;
            Vector3 lo = e.boundingBox.min, hi = e.boundingBox.max, blo = _bb.min, bhi = _bb.max;
            if (lo.x <= bhi.x && hi.x >= blo.x && lo.y <= bhi.y && hi.y >= blo.y && lo.z <= bhi.z && hi.z >= blo.z) list.Add(e);
        }
        return list;
    }

    public void SpawnEntityInWorld(Entity _entity)
    {
        AddEntity(_entity);
        _entity.PostInit();
    }

    // Host: creates the entity class by name through EntityFactory at a world position and spawns it (null for an unknown class).
    public Entity SpawnEntity(string _entityClassName, Vector3 _pos)
    {
        Entity e = EntityFactory.CreateEntity(EntityClass.FromString(_entityClassName), _pos, Vector3.zero);
        if (e != null) SpawnEntityInWorld(e);
        return e;
    }

    public float GetWaterPercent(Vector3i _pos) => water.TryGetValue(_pos, out float p) ? p : 0f;

    public bool IsWater(Vector3i _pos) => GetWaterPercent(_pos) > 0f;

    // Host: fills the block box from _min to _max (inclusive) with water (0 removes it).
    public void SetWater(Vector3i _min, Vector3i _max, float _percent = 1f)
    {
        for (int x = _min.x; x <= _max.x; x++)
            for (int y = _min.y; y <= _max.y; y++)
                for (int z = _min.z; z <= _max.z; z++)
                {
                    if (_percent > 0f) water[new Vector3i(x, y, z)] = _percent;
                    else water.Remove(new Vector3i(x, y, z));
                }
    }

    public TileEntity GetTileEntity(Vector3i _pos) => tileEntities.TryGetValue(_pos, out TileEntity te) ? te : null;

    public void SetTileEntity(Vector3i _pos, TileEntity _te)
    {
        tileEntities[_pos] = _te;
    }

    /// <summary>
    /// Ignores both coordinates and returns the single Biome field for every column, whereas the
    /// game's world has a biome for each position.
    /// </summary>
    public BiomeDefinition GetBiome(int _x, int _z) => Biome;

    public bool IsWithinTraderArea(Vector3i _pos)
    {
        foreach (Bounds b in TraderAreas)
            if (b.Contains(_pos.ToVector3())) return true;
        return false;
    }
}

public class GameStateManager
{
    public bool started;

    public bool IsGameStarted() => started;
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;
    public static bool IsDedicatedServer;

    // Tooltips shown to the player, in order.
    public static readonly List<string> Tooltips = new List<string>();

    public World World;
    public GameStateManager gameStateManager = new GameStateManager();
    public bool Paused;
    public readonly List<(Vector3 pos, ExplosionData data, int entityId)> Explosions = new List<(Vector3, ExplosionData, int)>();

    public bool IsPaused() => Paused;

    // The tooltip's sound, when given, is played at the player.
    public static void ShowTooltip(EntityPlayerLocal _player, string _text, string _arg, string _sound)
    {
        Tooltips.Add(_text);
        if (!string.IsNullOrEmpty(_sound)) Audio.Manager.Play(_player, _sound, 1f, false);
    }

    public static void ShowTooltip(EntityPlayerLocal _player, string _text, bool _showImmediately, bool _pinned, float _duration)
    {
        // Only records the text; the showImmediately, pinned and duration arguments are ignored,
        // unlike the game, which displays the tooltip to the player.
        Tooltips.Add(_text);
    }

    // Recorded.
    public void ExplosionServer(Vector3 _worldPos, Vector3i _blockPos, Quaternion _rotation, ExplosionData _explosionData,
        int _entityId, float _delay, bool _removeBlockAtExplosion, ItemValue _itemValueExplosionSource)
    {
        // Only records the call; no block or entity is damaged and nothing is removed, unlike the
        // game, where the server carries out the explosion.
        Explosions.Add((_worldPos, _explosionData, _entityId));
    }

    // Unloads every entity and drops the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveAndCleanupWorld()
    {
        // Nothing is written to disk here, unlike the game's save-and-cleanup, which saves the
        // world before unloading it.
        if (World != null)
        {
            foreach (Entity e in World.Entities.list.ToArray())
                e.MarkToUnload();
        }
        World = null;
        gameStateManager.started = false;
    }

    // Host: starts the game as a single-player host (this side is the server) with a local player.
    public static GameManager StartSinglePlayer(string _modFolder) => StartGame(_modFolder, false);

    // Host: starts the game as a client of a remote server (the world is remote).
    public static GameManager StartClient(string _modFolder) => StartGame(_modFolder, true);

    // Host: ends the session (the game's save-and-cleanup) and removes the managers.
    public static void Stop()
    {
        if (Instance == null) return;
        Instance.SaveAndCleanupWorld();
        if (ConnectionManager.Instance != null) Destroy(ConnectionManager.Instance.gameObject);
        Destroy(Instance.gameObject);
        ConnectionManager.Instance = null;
        Instance = null;
    }

    private static GameManager StartGame(string _modFolder, bool _asClient)
    {
        Stop();
        Tooltips.Clear();
        Log.Lines.Clear();
        Audio.Manager.Played.Clear();
        ParticleEffect.Spawned.Clear();
        ConnectionManager cm = new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
        ConnectionManager.Instance = cm;
        cm.IsServer = !_asClient;
        GameManager gm = new GameObject("GameManager").AddComponent<GameManager>();
        Instance = gm;
        gm.World = new World();
        ConfigLoader.LoadMod(_modFolder);
        gm.gameStateManager.started = true;

        EntityPlayerLocal player = new GameObject("LocalPlayer").AddComponent<EntityPlayerLocal>();
        gm.World.AddEntity(player);
        gm.World.SetPrimaryPlayer(player);
        cm.LocalClient = new ClientInfo { entityId = player.entityId };
        return gm;
    }
}

// Loads a mod folder, in the plainest forms:
//   ModInfo.xml                 <xml><Name value="ElreTix"/>...</xml>  -> a Mod (Name; Path = the folder) in ModManager
//   Config/entityclasses.xml    <entity_classes><entity_class name="X">
//                                 <property name="Class" value="ElreTix.EntityAirplanePro, ElreTix"/><property name="K" value="V"/>...
//                               </entity_class></entity_classes>  -> EntityClass.list (Class resolved with Type.GetType)
//   Config/vehicles.xml         <vehicles><vehicle name="X"><property name="K" value="V"/>
//                                 <property class="engine"><property name="class" value="Engine"/>...</property>
//                               </vehicle></vehicles>  -> Vehicle.PropertyMap[lower-case name]
//   Config/items.xml            <items><item name="X"><property name="K" value="V"/>
//                                 <property class="Action0"><property name="Class" value="SpawnVehicle"/>...</property>
//                               </item></items>  -> the ItemClass registry; "ActionN" classes become ItemClass.Actions
//                               (class ItemAction + Class value); item Tags, Weight and CritChance are read from properties.
// Each <property class="..."> nests a DynamicProperties under Classes; missing files are skipped.
internal static class ConfigLoader
{
    public static Mod LoadMod(string _modFolder)
    {
        string folder = System.IO.Path.GetFullPath(_modFolder);
        var mod = new Mod { Path = folder, Name = System.IO.Path.GetFileName(folder) };
        var info = Load(System.IO.Path.Combine(folder, "ModInfo.xml"));
        if (info != null)
            foreach (System.Xml.XmlElement e in info.GetElementsByTagName("Name"))
                mod.Name = e.GetAttribute("value");
        ModManager.GetLoadedMods().Clear();
        ModManager.GetLoadedMods().Add(mod);

        string config = System.IO.Path.Combine(folder, "Config");
        EntityClass.list.Clear();
        foreach (var (name, props) in Read(System.IO.Path.Combine(config, "entityclasses.xml"), "entity_class"))
        {
            var ec = new EntityClass { entityClassName = name, Properties = props, classname = Type.GetType(props.GetString("Class")) };
            EntityClass.list[EntityClass.FromString(name)] = ec;
        }
        Vehicle.PropertyMap.Clear();
        foreach (var (name, props) in Read(System.IO.Path.Combine(config, "vehicles.xml"), "vehicle"))
            Vehicle.PropertyMap[name.ToLowerInvariant()] = props;
        ItemClass.Clear();
        foreach (var (name, props) in Read(System.IO.Path.Combine(config, "items.xml"), "item"))
        {
            ItemClass ic = ItemClass.Register(name, props);
            var actions = new List<ItemAction>();
            for (int i = 0; props.Classes.TryGetValue("Action" + i, out DynamicProperties ap); i++)
            {
                string cls = ap.GetString("Class");
                Type t = Type.GetType(cls.StartsWith("ItemAction") ? cls : "ItemAction" + cls) ?? typeof(ItemAction);
                var action = (ItemAction)Activator.CreateInstance(t);
                action.ReadFrom(ap);
                actions.Add(action);
            }
            ic.Actions = actions.ToArray();
        }
        return mod;
    }

    private static System.Xml.XmlDocument Load(string _path)
    {
        if (!System.IO.File.Exists(_path)) return null;
        var doc = new System.Xml.XmlDocument();
        doc.Load(_path);
        return doc;
    }

    private static List<(string, DynamicProperties)> Read(string _path, string _element)
    {
        var result = new List<(string, DynamicProperties)>();
        var doc = Load(_path);
        if (doc == null) return result;
        foreach (System.Xml.XmlElement e in doc.GetElementsByTagName(_element))
            result.Add((e.GetAttribute("name"), ReadProperties(e)));
        return result;
    }

    private static DynamicProperties ReadProperties(System.Xml.XmlElement _parent)
    {
        var props = new DynamicProperties();
        foreach (System.Xml.XmlNode n in _parent.ChildNodes)
        {
            if (!(n is System.Xml.XmlElement e) || e.Name != "property") continue;
            if (e.HasAttribute("class")) props.Classes[e.GetAttribute("class")] = ReadProperties(e);
            else props.Values[e.GetAttribute("name")] = e.GetAttribute("value");
        }
        return props;
    }
}
