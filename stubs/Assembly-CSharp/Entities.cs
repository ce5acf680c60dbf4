// Plain stand-in for the game, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Floating origin: Unity positions are world positions minus Origin.position.
public static class Origin
{
    public static Vector3 position { get; set; }
}

public enum EntityType { None, Player, Zombie, Animal, Vehicle }

public enum EnumDamageSource { Internal, External }

public enum EnumDamageTypes { None, Piercing, Slashing, Bashing, Crushing, Falling, BarbedWire, Heat, Cold, HighPower }

public enum EModelInstanceAssets { None }

public class EntityInstanceAssets { }

// The model root of a living entity (holds its IK controller).
public class EModel : MonoBehaviour { }

// Map marker of an entity.
public class NavObject
{
    public bool IsActive = true;
}

public class GameRandom
{
    System.Random random;

    public GameRandom(int _seed)
    {
        random = new System.Random(_seed);
    }

    public float RandomFloat => (float)random.NextDouble();

    // Upper bound excluded.
    public int RandomRange(int _min, int _max) => random.Next(_min, _max);
}

public class MovementInput
{
    public float moveForward;
    public float moveStrafe;
    public bool jump;
    public bool down;
    public bool running;
}

public class DamageSource
{
    public EnumDamageSource damageSource;
    public EnumDamageTypes damageType;
    public string hitTransformName;
    public bool ignoreConsecutiveDamages = true;

    public DamageSource(EnumDamageSource _damageSource, EnumDamageTypes _damageType)
    {
        damageSource = _damageSource;
        damageType = _damageType;
    }

    public string getHitTransformName() => hitTransformName;

    public virtual int getEntityId() => -1;

    public void SetIgnoreConsecutiveDamages(bool _b)
    {
        ignoreConsecutiveDamages = _b;
    }
}

public class DamageSourceEntity : DamageSource
{
    public int ownerEntityId;
    public int CreatorEntityId = -1;
    public ItemValue AttackingItem;

    public DamageSourceEntity(EnumDamageSource _damageSource, EnumDamageTypes _damageType, int _damageSourceEntityId)
        : base(_damageSource, _damageType)
    {
        ownerEntityId = _damageSourceEntityId;
    }

    public override int getEntityId() => ownerEntityId;
}

public class DamageMultiplier
{
    public DynamicProperties properties;

    public DamageMultiplier(DynamicProperties _properties)
    {
        properties = _properties;
    }
}

// Passive effect modifiers: value = (base + add) * perc.
public class MinEffectController
{
    public Dictionary<PassiveEffects, float> add = new Dictionary<PassiveEffects, float>();
    public Dictionary<PassiveEffects, float> perc = new Dictionary<PassiveEffects, float>();

    /// <summary>
    /// This stub ignores _self, _level and _tags, so every stored add and perc entry for the effect
    /// applies to any call. The game's controller applies an effect only when its tag and level
    /// requirements match.
    /// </summary>
    public void ModifyValue(EntityAlive _self, PassiveEffects _effect, ref float _base, ref float _perc, float _level, FastTags<TagGroup.Global> _tags)
    {
        float v;
        if (add.TryGetValue(_effect, out v)) _base += v;
        if (perc.TryGetValue(_effect, out v)) _perc *= v;
    }
}

public class EntityBuffs
{
    public MinEffectController Effects = new MinEffectController();

    public void ModifyValue(PassiveEffects _effect, ref float _base, ref float _perc, FastTags<TagGroup.Global> _tags)
    {
        Effects.ModifyValue(null, _effect, ref _base, ref _perc, 0f, _tags);
    }
}

public class Progression
{
    public MinEffectController Effects = new MinEffectController();

    public void ModifyValue(PassiveEffects _effect, ref float _base, ref float _perc, FastTags<TagGroup.Global> _tags)
    {
        Effects.ModifyValue(null, _effect, ref _base, ref _perc, 0f, _tags);
    }
}

public class MinEventParams
{
    public EntityAlive Other;
    public ItemValue ItemValue;
    public BlockValue BlockValue;
    public byte Seed;
    public Vector3 Position;
    public Vector3 StartPosition;
    public FastTags<TagGroup.Global> Tags;
}

public class EntityClass
{
    public static Dictionary<int, EntityClass> list = new Dictionary<int, EntityClass>();

    public string entityClassName;
    public Type classname;
    public DynamicProperties Properties = new DynamicProperties();
    public MinEffectController Effects = new MinEffectController();

    // Class id of a name: a stable hash, the key of list.
    public static int FromString(string _name)
    {
        int h = 17;
        foreach (char c in _name)
            h = h * 31 + c;
        return h;
    }
}

public static class EntityFactory
{
    public static int nextEntityID = 1;

    // A new id, above the ids the world already holds.
    static int NextId()
    {
        World w = GameManager.Instance != null ? GameManager.Instance.World : null;
        if (w != null)
            foreach (int id in w.Entities.dict.Keys)
                nextEntityID = Math.Max(nextEntityID, id + 1);
        return nextEntityID++;
    }

    public static Entity CreateEntity(int _entityClass, Vector3 _pos, Vector3 _rot)
    {
        EntityClass ec;
        if (!EntityClass.list.TryGetValue(_entityClass, out ec) || ec.classname == null)
            return null;
        // The class's model (its "Prefab", from a loaded bundle) is built first, then the class's component is added.
        GameObject prefab = null;
        string asset;
        if (ec.Properties.TryGetValue("Prefab", out asset))
            foreach (AssetBundle b in AssetBundle.GetAllLoadedAssetBundles())
                if ((prefab = b.LoadAsset<GameObject>(asset)) != null) break;
        GameObject go = prefab != null ? UnityEngine.Object.Instantiate(prefab) : new GameObject(ec.entityClassName);
        go.name = ec.entityClassName;
        Entity e = (Entity)go.AddComponent(ec.classname);
        go.SetActive(true);
        e.entityId = NextId();
        e.entityClass = _entityClass;
        e.SetPosition(_pos, true);
        e.SetRotation(Quaternion.Euler(_rot));
        e.Init(_entityClass, null, EModelInstanceAssets.None);
        return e;
    }
}

public class Entity : MonoBehaviour
{
    public int entityId = -1;
    public int entityClass;
    public World world;
    public Vector3 position;
    public Vector3 rotation;
    public Quaternion qrotation = Quaternion.identity;
    public Vector3 motion;
    public bool isEntityRemote;
    public bool IsMarkedForUnload;
    public GameRandom rand = new GameRandom(0);
    public Bounds boundingBox;
    public Entity[] attachedEntities = new Entity[0];
    // Host surface: every one-shot sound this entity played.
    public List<string> PlayedOneShots = new List<string>();

    public Transform PhysicsTransform { get; set; }
    public Transform ModelTransform { get; set; }
    public Entity AttachedToEntity { get; set; }
    public EntityClass EntityClass => EntityClass.list.GetValueOrDefault(entityClass);

    // The physics transform is the entity's own, the model hangs under it as "Graphics".
    public virtual void Awake()
    {
        PhysicsTransform = transform;
        ModelTransform = transform.Find("Graphics");
        if (ModelTransform == null)
        {
            ModelTransform = new GameObject("Graphics").transform;
            ModelTransform.SetParent(transform, false);
        }
        UpdateBoundingBox();
    }

    public virtual void Init(int _entityClass, EntityInstanceAssets _assets, EModelInstanceAssets _eModelAssets)
    {
        entityClass = _entityClass;
        rand = new GameRandom(entityId);
        if (world == null && GameManager.Instance != null)
            world = GameManager.Instance.World;
    }

    public virtual void PostInit()
    {
    }

    public Vector3 GetPosition() => position;

    public virtual void SetPosition(Vector3 _pos, bool _bUpdatePhysics = true)
    {
        position = _pos;
        if (_bUpdatePhysics)
            PhysicsTransform.position = _pos - Origin.position;
        UpdateBoundingBox();
    }

    public void SetRotation(Quaternion _rot)
    {
        qrotation = _rot;
        rotation = _rot.eulerAngles;
        PhysicsTransform.rotation = _rot;
    }

    public Vector3i GetBlockPosition() => World.worldToBlockPos(position);

    public virtual Vector3 getHeadPosition() => new Vector3(position.x, boundingBox.max.y - 0.1f, position.z);

    public virtual bool IsDead() => false;

    public bool IsAlive() => !IsDead();

    // World bounds of the enabled colliders, or a person-sized box without any.
    public void UpdateBoundingBox()
    {
        bool any = false;
        Bounds b = new Bounds(position, Vector3.zero);
        foreach (Collider c in GetComponentsInChildren<Collider>())
        {
            if (!c.enabled || c is WheelCollider) continue;
            Bounds cb = c.bounds;
            cb.center += Origin.position;
            if (any) b.Encapsulate(cb);
            else b = cb;
            any = true;
        }
        boundingBox = any ? b : new Bounds(position + new Vector3(0f, 0.9f, 0f), new Vector3(0.8f, 1.8f, 0.8f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayOneShot(string _clipName, bool _sound_in_head = false, bool _serverSignalOnly = false, bool _isUnique = false, object _animEvent = null, float _volumeScale = 1f)
    {
        if (string.IsNullOrEmpty(_clipName)) return;
        PlayedOneShots.Add(_clipName);
        Audio.Manager.Play(this, _clipName, _volumeScale, false);
    }

    // Seats.
    public virtual int GetAttachMaxCount() => attachedEntities.Length;

    public Entity GetAttached(int _slot) => _slot >= 0 && _slot < attachedEntities.Length ? attachedEntities[_slot] : null;

    public int FindAttachSlot(Entity _entity)
    {
        for (int i = 0; i < attachedEntities.Length; i++)
            if (attachedEntities[i] == _entity && _entity != null) return i;
        return -1;
    }

    // Seats _entity in _slot (or the first free seat when _slot < 0); returns the slot or -1.
    public virtual int AttachEntityToSelf(Entity _entity, int _slot)
    {
        if (_entity == null || FindAttachSlot(_entity) >= 0) return -1;
        if (_slot < 0)
            _slot = Array.FindIndex(attachedEntities, a => a == null);
        if (_slot < 0 || _slot >= attachedEntities.Length || attachedEntities[_slot] != null) return -1;
        attachedEntities[_slot] = _entity;
        _entity.AttachedToEntity = this;
        return _slot;
    }

    public virtual void DetachEntity(Entity _entity)
    {
        int slot = FindAttachSlot(_entity);
        if (slot < 0) return;
        attachedEntities[slot] = null;
        if (_entity.AttachedToEntity == this)
            _entity.AttachedToEntity = null;
    }

    public int StartAttachToEntity(Entity _other, int _slot = -1)
    {
        if (_other == null) return -1;
        if (AttachedToEntity != null) SendDetach();
        return _other.AttachEntityToSelf(this, _slot);
    }

    public void SendDetach()
    {
        if (AttachedToEntity != null)
            AttachedToEntity.DetachEntity(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnEntityUnload()
    {
        for (int i = 0; i < attachedEntities.Length; i++)
            if (attachedEntities[i] != null) DetachEntity(attachedEntities[i]);
        if (AttachedToEntity != null) SendDetach();
    }

    public void MarkToUnload()
    {
        if (IsMarkedForUnload) return;
        IsMarkedForUnload = true;
        OnEntityUnload();
        if (world != null) world.RemoveEntity(entityId);
        Destroy(gameObject);
    }
}

public class EntityAlive : Entity
{
    public int Health { get; set; } = 100;
    public string EntityName = "";
    public EntityType entityType;
    public EModel emodel;
    public MovementInput movementInput = new MovementInput();
    public MinEventParams MinEventContext = new MinEventParams();
    public EntityBuffs Buffs = new EntityBuffs();
    public Progression Progression = new Progression();
    public bool isDead;

    public override void Init(int _entityClass, EntityInstanceAssets _assets, EModelInstanceAssets _eModelAssets)
    {
        base.Init(_entityClass, _assets, _eModelAssets);
        EntityClass ec = EntityClass;
        EntityName = ec != null ? ec.entityClassName : name;
        string s;
        if (ec != null && ec.Properties.TryGetValue("EntityType", out s))
            Enum.TryParse(s, true, out entityType);
        int hp;
        if (ec != null && ec.Properties.TryGetValue("MaxHealth", out s) && int.TryParse(s, out hp))
            Health = hp;
    }

    public override void Awake()
    {
        base.Awake();
        emodel = ModelTransform.GetComponent<EModel>() ?? ModelTransform.gameObject.AddComponent<EModel>();
    }

    public override bool IsDead() => isDead || Health <= 0;

    public Ray GetLookRay() => new Ray(getHeadPosition(), qrotation * Vector3.forward);

    public virtual void Update()
    {
        if (!IsDead()) OnUpdateLive();
    }

    public virtual void OnUpdateLive()
    {
        if (motion != Vector3.zero)
            SetPosition(position + motion, true);
    }

    public int DamageEntity(DamageSource _damageSource, int _strength, bool _criticalHit, float _impulseScale = 1f)
    {
        if (IsDead() || _strength <= 0) return 0;
        return damageEntityLocal(_damageSource, _strength, _criticalHit, _impulseScale);
    }

    public virtual int damageEntityLocal(DamageSource _damageSource, int _strength, bool _criticalHit, float impulseScale)
    {
        Health = Math.Max(0, Health - _strength);
        if (Health <= 0) Kill();
        return _strength;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Kill()
    {
        Health = 0;
        isDead = true;
    }

    // No buffs or effects are defined, so an event changes nothing.
    public void FireEvent(MinEventTypes _eventType, bool _useInventory = true)
    {
    }

    // Hands IK targets to the model's IK controller, adding one when missing.
    public void SetIKTargets(List<IKController.Target> _targets)
    {
        if (emodel == null) return;
        IKController ikc = emodel.GetComponentInChildren<IKController>(true) ?? emodel.gameObject.AddComponent<IKController>();
        ikc.targets = new List<IKController.Target>(_targets);
    }
}

public class EntityEnemy : EntityAlive { }

public class EntityPlayer : EntityAlive
{
    public Bag bag = new Bag();
    public Inventory inventory = new Inventory();

    public override void Awake()
    {
        base.Awake();
        entityType = EntityType.Player;
    }
}

public class EntityPlayerLocal : EntityPlayer
{
    public vp_FPCamera m_vp_FPCamera;
    public Transform cameraTransform;
    public bool AimingGun;

    public override void Awake()
    {
        base.Awake();
        GameObject cam = new GameObject("Camera") { tag = "MainCamera" };
        cam.transform.SetParent(transform, false);
        cam.AddComponent<Camera>();
        m_vp_FPCamera = cam.AddComponent<vp_FPCamera>();
        m_vp_FPCamera.FPEntity = this;
        cameraTransform = cam.transform;
    }

    // The local player's keys become its movement input.
    public override void Update()
    {
        movementInput.moveForward = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
        movementInput.moveStrafe = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
        movementInput.jump = Input.GetKey(KeyCode.Space);
        movementInput.down = Input.GetKey(KeyCode.C);
        movementInput.running = Input.GetKey(KeyCode.LeftShift);
        base.Update();
    }

    // A seated player follows its seat; the camera is told whether it drives.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        EntityVehicle ev = AttachedToEntity as EntityVehicle;
        if (ev != null)
            SetPosition(ev.GetSeatPosition(ev.FindAttachSlot(this)), true);
        if (m_vp_FPCamera == null) return;
        m_vp_FPCamera.Player.Driving.Active = ev != null && ev.FindAttachSlot(this) == 0;
        if (ev != null)
            m_vp_FPCamera.DrivingPosition = getHeadPosition() - Origin.position;
    }
}

public class IKController : MonoBehaviour
{
    public struct Target
    {
        public AvatarIKGoal avatarGoal;
        public Transform transform;
        public Vector3 position;
        public Vector3 rotation;
    }

    public List<Target> targets = new List<Target>();
    // The targets the rig was last built from.
    public List<Target> rig = new List<Target>();

    public void ModifyRig()
    {
        rig = new List<Target>(targets);
    }

    public void Cleanup()
    {
        targets.Clear();
        rig.Clear();
    }
}

public class vp_Activity
{
    public bool Active;
}

public class vp_PlayerEvents
{
    public vp_Activity Driving = new vp_Activity();
}

// First-person camera of the local player: at the head, or at DrivingPosition while driving.
public class vp_FPCamera : MonoBehaviour
{
    public vp_PlayerEvents Player = new vp_PlayerEvents();
    public EntityPlayerLocal FPEntity;
    public Vector3 DrivingPosition;
    public bool thirdPerson;
    public Vector3 Position3rdPersonOffset = new Vector3(0f, 1f, -4f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (Player.Driving.Active)
            transform.position = DrivingPosition;
        else if (FPEntity != null)
            transform.position = FPEntity.getHeadPosition() - Origin.position;
        if (thirdPerson)
            Update3rdPerson();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update3rdPerson()
    {
        transform.position += transform.rotation * Position3rdPersonOffset;
    }
}
