// Plain stand-in for the game, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EntityVehicle : EntityAlive
{
    public class Wheel
    {
        public WheelCollider wheelC;
        public Transform tireT;
        public Transform steerT;
        public Quaternion steerBaseRot = Quaternion.identity;
        public bool isSteerParentOfTire;
        public float tireSpin;
        public float tireSpinSpeed;
        public float tireSuspensionPercent = 1f;
        public float motorTorqueScale = 1f;
        public float brakeTorqueScale = 1f;
        public WheelFrictionCurve forwardFriction;
        public WheelFrictionCurve sideFriction;
        public float forwardStiffnessBase;
        public float sideStiffnessBase;
    }

    public Vehicle vehicle;
    public Rigidbody vehicleRB;
    public Wheel[] wheels = new Wheel[0];
    public Bag bag = new Bag();
    public NavObject NavObject;
    public bool hasDriver;
    public bool RBActive;
    public float RBNoDriverGndTime;
    public float RBNoDriverSleepTime;
    public int collisionGrazeCount;
    public bool isInteractionLocked;
    public float wheelDir;
    public float wheelMotor;
    public int wheelsOnGround;
    public float wheelBase = 2.5f;
    public bool isTurbo;

    public bool IsEngineRunning { get; set; }

    public Vehicle GetVehicle() => vehicle;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Init(int _entityClass, EntityInstanceAssets _assets, EModelInstanceAssets _eModelAssets)
    {
        base.Init(_entityClass, _assets, _eModelAssets);
        // A vehicle's body sits on its own physics layer, apart from the ground's Default layer.
        gameObject.layer = 23;
        vehicleRB = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        vehicleRB.isKinematic = true;
        vehicle = new Vehicle(EntityClass != null ? EntityClass.entityClassName : name, this);
        if (vehicle.Properties.Values.ContainsKey("mass"))
            vehicleRB.mass = Vehicle.PropFloat(vehicle.Properties, "mass", vehicleRB.mass);
        Health = vehicle.GetMaxHealth();
        int seats = 0;
        while (vehicle.Properties.Classes.ContainsKey("seat" + seats)) seats++;
        attachedEntities = new Entity[Math.Max(1, seats)];

        // Wheel colliders for the "wheelN" classes (at their "position"), each with a tire child.
        DynamicProperties wp;
        for (int i = 0; vehicle.Properties.Classes.TryGetValue("wheel" + i, out wp); i++)
        {
            if (transform.Find("Wheel" + i) != null) continue;
            Transform wt = new GameObject("Wheel" + i).transform;
            wt.SetParent(transform, false);
            string s;
            Vector3 p;
            if (wp.TryGetValue("position", out s) && StringParsers.TryParseVector3(s, out p)) wt.localPosition = p;
            wt.gameObject.AddComponent<WheelCollider>();
            new GameObject("Tire").transform.SetParent(wt, false);
        }

        // One wheel per WheelCollider under the entity; its first child is the tire.
        WheelCollider[] cols = GetComponentsInChildren<WheelCollider>(true);
        wheels = new Wheel[cols.Length];
        for (int i = 0; i < cols.Length; i++)
        {
            Wheel w = new Wheel { wheelC = cols[i] };
            w.tireT = cols[i].transform.childCount > 0 ? cols[i].transform.GetChild(0) : null;
            w.steerT = cols[i].transform;
            w.steerBaseRot = w.steerT.localRotation;
            w.isSteerParentOfTire = w.tireT != null;
            w.forwardFriction = cols[i].forwardFriction;
            w.sideFriction = cols[i].sidewaysFriction;
            w.forwardStiffnessBase = w.forwardFriction.stiffness;
            w.sideStiffnessBase = w.sideFriction.stiffness;
            wheels[i] = w;
        }
        if (cols.Length > 1)
            wheelBase = Mathf.Max(0.5f, Mathf.Abs(cols[0].transform.localPosition.z - cols[cols.Length - 1].transform.localPosition.z));
        foreach (VehiclePart p in vehicle.vehicleParts)
            p.InitPrefabConnections();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void PostInit()
    {
        base.PostInit();
        NavObject = new NavObject { IsActive = !hasDriver };
        vehicle.SetColors();
    }

    // Vehicle properties were reloaded: read them again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnXMLChanged()
    {
        vehicle.LoadProperties();
        foreach (VehiclePart p in vehicle.vehicleParts)
            p.InitPrefabConnections();
    }

    public EntityPlayerLocal GetAttachedPlayerLocal()
    {
        foreach (Entity e in attachedEntities)
            if (e is EntityPlayerLocal lp) return lp;
        return null;
    }

    // World position of a seat: the "position" of its seatN class, local to the vehicle.
    public Vector3 GetSeatPosition(int _slot)
    {
        Vector3 local = Vector3.zero;
        DynamicProperties seat;
        string s;
        if (vehicle.Properties.Classes.TryGetValue("seat" + _slot, out seat) && seat.TryGetValue("position", out s))
            StringParsers.TryParseVector3(s, out local);
        return PhysicsTransform.TransformPoint(local) + Origin.position;
    }

    public int GetWheelsOnGround() => wheelsOnGround;

    // Sends the vehicle's state to the other side.
    public void SendSyncData(int _syncFlags)
    {
        ConnectionManager cm = ConnectionManager.Instance;
        if (cm == null) return;
        var pkg = NetPackageManager.GetPackage<NetPackageVehicleDataSync>().Setup(this, _syncFlags);
        if (cm.IsServer) cm.SendPackage(pkg);
        else cm.SendToServer(pkg);
    }

    // Seats.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override int AttachEntityToSelf(Entity _entity, int _slot)
    {
        int slot = base.AttachEntityToSelf(_entity, _slot);
        if (slot >= 0)
            _entity.SetPosition(GetSeatPosition(slot), true);
        if (slot == 0)
            SetVehicleDriven();
        return slot;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DetachEntity(Entity _entity)
    {
        int slot = FindAttachSlot(_entity);
        base.DetachEntity(_entity);
        if (slot == 0 && hasDriver)
            DriverRemoved();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVehicleDriven()
    {
        hasDriver = true;
        isInteractionLocked = true;
        RBActive = true;
        RBNoDriverGndTime = 0f;
        RBNoDriverSleepTime = 0f;
        vehicleRB.isKinematic = false;
        vehicleRB.WakeUp();
        if (NavObject != null) NavObject.IsActive = false;
        vehicle.SetColors();
        vehicle.FireEvent(Vehicle.Event.Start);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DriverRemoved()
    {
        hasDriver = false;
        vehicle.SetColors();
        isInteractionLocked = false;
        RBNoDriverGndTime = 0f;
        RBNoDriverSleepTime = 0f;
        collisionGrazeCount = 0;
        vehicle.FireEvent(Vehicle.Event.Stop);
        if (NavObject != null) NavObject.IsActive = true;
    }

    // Frame flow.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        updateTransform();
        MoveEntityHeaded(motion, true);
        UpdateMotors();
        vehicle.Update(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void updateTransform()
    {
        position = PhysicsTransform.position + Origin.position;
        qrotation = PhysicsTransform.rotation;
        rotation = qrotation.eulerAngles;
        UpdateBoundingBox();
    }

    // Moves a vehicle that physics does not carry.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveEntityHeaded(Vector3 _direction, bool _isDirAbsolute)
    {
        if (_direction == Vector3.zero || (RBActive && !vehicleRB.isKinematic)) return;
        SetPosition(position + (_isDirAbsolute ? _direction : qrotation * _direction), true);
    }

    // Wheel visuals: tires posed on their suspension (at the ground hit, else at full droop),
    // spin from the ground speed, steer pivots turned by the steer angle only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMotors()
    {
        float speed = Vector3.Dot(vehicle.CurrentVelocity, PhysicsTransform.forward);
        foreach (Wheel w in wheels)
        {
            if (w.wheelC == null) continue;
            Transform wt = w.wheelC.transform;
            float drop = w.wheelC.suspensionDistance;
            WheelHit hit;
            if (w.wheelC.GetGroundHit(out hit))
                drop = Mathf.Clamp(Vector3.Dot(wt.position - hit.point, wt.up) - w.wheelC.radius, 0f, drop);
            if (w.tireT != null)
                w.tireT.position = wt.position - wt.up * drop;
            w.tireSpinSpeed = speed / Mathf.Max(0.1f, w.wheelC.radius) * Mathf.Rad2Deg;
            w.tireSpin = (w.tireSpin + w.tireSpinSpeed * Time.deltaTime) % 360f;
            if (w.steerT != null)
                w.steerT.localRotation = w.steerBaseRot * Quaternion.Euler(0f, w.wheelC.steerAngle, 0f);
            if (w.tireT != null)
                w.tireT.localRotation = Quaternion.Euler(w.tireSpin, 0f, 0f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        PhysicsFixedUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysicsFixedUpdate()
    {
        if (vehicleRB == null || isEntityRemote) return;
        // A body something set moving makes the vehicle active.
        if (!RBActive && !vehicleRB.isKinematic) RBActive = true;
        if (!RBActive) return;
        UpdateWheelsCollision();
        EntityAlive driver = GetAttached(0) as EntityAlive;
        movementInput = hasDriver && driver != null ? driver.movementInput : new MovementInput();
        PhysicsInputMove();
        if (!hasDriver)
        {
            // An empty vehicle goes to sleep after a while.
            if (wheelsOnGround > 0) RBNoDriverGndTime += Time.fixedDeltaTime;
            RBNoDriverSleepTime += Time.fixedDeltaTime;
            if (RBNoDriverGndTime > 2f || RBNoDriverSleepTime > 10f)
            {
                RBActive = false;
                vehicleRB.velocity = Vector3.zero;
                vehicleRB.angularVelocity = Vector3.zero;
                vehicleRB.isKinematic = true;
                vehicleRB.Sleep();
                return;
            }
        }
        FixedUpdateMotors();
        FixedUpdateForces();
    }

    // Plain driving: the driver's input steers and drives the wheels.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void PhysicsInputMove()
    {
        bool input = hasDriver && movementInput != null;
        wheelDir = input ? movementInput.moveStrafe * vehicle.SteerAngleMax : 0f;
        wheelMotor = input && IsEngineRunning ? movementInput.moveForward : 0f;
        UpdateWheelsSteering();
        float brake = !input || movementInput.jump ? vehicle.BrakeTorque : 0f;
        SetWheelsForces(wheelMotor * vehicle.MotorTorque, vehicle.MotorTorque, brake, 1f);
        // Turbo: running with throttle; its sound plays as it kicks in.
        bool turbo = wheelMotor > 0f && movementInput.running;
        if (turbo && !isTurbo) PlayOneShot("vehicle_turbo");
        isTurbo = turbo;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWheelsCollision()
    {
        wheelsOnGround = 0;
        foreach (Wheel w in wheels)
            if (w.wheelC != null && w.wheelC.enabled && w.wheelC.isGrounded) wheelsOnGround++;
    }

    // Wheels 0 and 1 steer, the others stay straight.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateWheelsSteering()
    {
        for (int i = 0; i < wheels.Length; i++)
            if (wheels[i].wheelC != null) wheels[i].wheelC.steerAngle = i < 2 ? wheelDir : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetWheelsForces(float motorTorque, float motorTorqueBase, float brakeTorque, float _frictionPercent)
    {
        vehicle.CurrentMotorTorquePercent = motorTorqueBase != 0f ? motorTorque / motorTorqueBase : 0f;
        foreach (Wheel w in wheels)
        {
            if (w.wheelC == null) continue;
            w.wheelC.motorTorque = motorTorque * w.motorTorqueScale;
            w.wheelC.brakeTorque = brakeTorque * w.brakeTorqueScale;
            w.forwardFriction.stiffness = w.forwardStiffnessBase * _frictionPercent;
            w.wheelC.forwardFriction = w.forwardFriction;
            w.sideFriction.stiffness = w.sideStiffnessBase * _frictionPercent;
            w.wheelC.sidewaysFriction = w.sideFriction;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdateMotors()
    {
        vehicle.CurrentVelocity = vehicleRB.velocity;
        vehicle.CurrentSteeringPercent = vehicle.SteerAngleMax > 0f ? wheelDir / vehicle.SteerAngleMax : 0f;
        if (!hasDriver) vehicle.CurrentMotorTorquePercent = 0f;
    }

    // Grounded wheels carry the body (against gravity when it uses gravity), push it by their torque, brake it and turn it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdateForces()
    {
        if (vehicleRB.isKinematic) return;
        float dt = Time.fixedDeltaTime;
        Vector3 v = vehicleRB.velocity;
        float speed = v.magnitude;
        if (speed > 1f)
        {
            foreach (RaycastHit hit in Physics.RaycastAll(PhysicsTransform.position, v / speed, speed * dt + boundingBox.extents.z, ~0, QueryTriggerInteraction.Ignore))
            {
                // Skip the vehicle itself, rays starting inside a box and the ground.
                if (hit.transform.IsChildOf(transform) || hit.distance <= 0f || hit.normal.y > 0.7f) continue;
                OnCollisionForward(hit.transform, speed);
                break;
            }
        }
        if (wheelsOnGround == 0) return;
        float drive = 0f, brake = 0f;
        foreach (Wheel w in wheels)
        {
            if (w.wheelC == null || !w.wheelC.enabled || !w.wheelC.isGrounded) continue;
            float r = Mathf.Max(0.1f, w.wheelC.radius);
            drive += w.wheelC.motorTorque / r;
            brake += w.wheelC.brakeTorque / r;
        }
        float m = Mathf.Max(1f, vehicleRB.mass);
        Vector3 fwd = PhysicsTransform.forward;
        float vf = Mathf.MoveTowards(Vector3.Dot(vehicleRB.velocity, fwd) + drive / m * dt, 0f, brake / m * dt);
        vehicleRB.velocity = fwd * vf + Vector3.up * Mathf.Max(0f, vehicleRB.velocity.y);
        Vector3 av = vehicleRB.angularVelocity;
        float steer = wheels.Length > 0 && wheels[0].wheelC != null ? wheels[0].wheelC.steerAngle : 0f;
        vehicleRB.angularVelocity = new Vector3(av.x, vf * Mathf.Tan(steer * Mathf.Deg2Rad) / wheelBase, av.z);
        if (vehicleRB.useGravity) vehicleRB.AddForce(-Physics.gravity, ForceMode.Acceleration);
    }

    // The vehicle ran into _t at _speed: a graze below 2 m/s, else both take damage and it stops.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionForward(Transform _t, float _speed)
    {
        if (_speed < 2f)
        {
            collisionGrazeCount++;
            return;
        }
        int dmg = Mathf.RoundToInt(_speed * _speed * 0.5f);
        EntityAlive other = _t.GetComponentInParent<EntityAlive>();
        if (other != null)
            other.DamageEntity(new DamageSourceEntity(EnumDamageSource.External, EnumDamageTypes.Crushing, entityId), dmg, false, 1f);
        DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Crushing), dmg, false, 1f);
        vehicleRB.velocity = Vector3.zero;
    }

    // Damage: the vehicle takes it, its occupants a share of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override int damageEntityLocal(DamageSource _damageSource, int _strength, bool _criticalHit, float impulseScale)
    {
        int share = Mathf.RoundToInt(_strength * vehicle.GetPlayerDamagePercent());
        if (share > 0)
            foreach (Entity e in attachedEntities)
                if (e is EntityAlive ea) ea.DamageEntity(_damageSource, share, false, 1f);
        ApplyDamage(_strength);
        return _strength;
    }

    public void ApplyDamage(int _damage)
    {
        Health = Math.Max(0, Health - _damage);
        if (Health <= 0 && !isDead) Kill();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Kill()
    {
        for (int i = 0; i < attachedEntities.Length; i++)
            if (attachedEntities[i] != null) DetachEntity(attachedEntities[i]);
        vehicle.FireEvent(Vehicle.Event.Stop);
        base.Kill();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnEntityUnload()
    {
        base.OnEntityUnload();
        vehicle.FireEvent(Vehicle.Event.Stop);
    }
}

public class EntityDriveable : EntityVehicle { }

// A vehicle's pose, velocity, health and fuel, applied to the same vehicle on the receiving side.
public class NetPackageVehicleDataSync : NetPackage
{
    public int entityId, syncFlags, health;
    public Vector3 position, velocity;
    public Quaternion rotation;
    public float fuel;

    public NetPackageVehicleDataSync Setup(EntityVehicle _ev, int _syncFlags)
    {
        entityId = _ev.entityId;
        syncFlags = _syncFlags;
        health = _ev.Health;
        position = _ev.position;
        rotation = _ev.qrotation;
        velocity = _ev.vehicleRB.velocity;
        fuel = _ev.vehicle.fuelLevel;
        return this;
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(entityId);
        _writer.Write(syncFlags);
        _writer.Write(health);
        foreach (float f in new[] { position.x, position.y, position.z, velocity.x, velocity.y, velocity.z, rotation.x, rotation.y, rotation.z, rotation.w, fuel })
            _writer.Write(f);
    }

    public override void read(PooledBinaryReader _reader)
    {
        entityId = _reader.ReadInt32();
        syncFlags = _reader.ReadInt32();
        health = _reader.ReadInt32();
        position = new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
        velocity = new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
        rotation = new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
        fuel = _reader.ReadSingle();
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        EntityVehicle ev = _world != null ? _world.GetEntity(entityId) as EntityVehicle : null;
        if (ev == null) return;
        ev.SetPosition(position, true);
        ev.SetRotation(rotation);
        ev.vehicleRB.velocity = velocity;
        ev.Health = health;
        ev.vehicle.fuelLevel = fuel;
    }

    public override int GetLength() => 56;
}

public class Vehicle
{
    public enum Event { Start, Stop, Stopped }

    // Vehicle properties by lower-case vehicle name, filled by the Config loader.
    public static Dictionary<string, DynamicProperties> PropertyMap = new Dictionary<string, DynamicProperties>();

    public string name;
    public EntityVehicle entity;
    public DynamicProperties Properties { get; set; }
    public ItemValue itemValue = new ItemValue();
    public List<VehiclePart> vehicleParts = new List<VehiclePart>();
    public float SteerAngleMax;
    public float MotorTorque;
    public float BrakeTorque;
    public float CurrentMotorTorquePercent;
    public float CurrentSteeringPercent;
    public Vector3 CurrentVelocity;
    public float fuelLevel;

    public Vehicle(string _name, EntityVehicle _entity)
    {
        name = _name;
        entity = _entity;
        LoadProperties();
        fuelLevel = GetMaxFuelLevel();
    }

    internal static float PropFloat(DynamicProperties _p, string _key, float _default)
    {
        string s;
        float f;
        return _p != null && _p.TryGetValue(_key, out s) && StringParsers.TryParseFloat(s, out f) ? f : _default;
    }

    // Reads the properties and creates a part for each property class with a "class".
    public void LoadProperties()
    {
        Properties = PropertyMap.GetValueOrDefault(name.ToLowerInvariant()) ?? new DynamicProperties();
        SteerAngleMax = PropFloat(Properties, "steerAngleMax", 25f);
        MotorTorque = PropFloat(Properties, "motorTorque", 800f);
        BrakeTorque = PropFloat(Properties, "brakeTorque", 1500f);
        vehicleParts.Clear();
        foreach (var kv in Properties.Classes)
        {
            string cls;
            if (!kv.Value.TryGetValue("class", out cls)) continue;
            Type t = FindPartType(cls);
            if (t == null)
            {
                Log.Warning("Vehicle " + name + ": no part class " + cls);
                continue;
            }
            VehiclePart part = (VehiclePart)Activator.CreateInstance(t);
            part.vehicle = this;
            part.tag = kv.Key;
            part.properties = kv.Value;
            vehicleParts.Add(part);
        }
    }

    // "Engine" is VPEngine; a mod part is named with its assembly, e.g. "VPScreenMFD, ElreTix".
    static Type FindPartType(string _name)
    {
        Type t = Type.GetType(_name) ?? Type.GetType("VP" + _name);
        if (t == null)
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                if ((t = asm.GetType(_name) ?? asm.GetType("VP" + _name)) != null) break;
        return t != null && typeof(VehiclePart).IsAssignableFrom(t) ? t : null;
    }

    public string GetName() => name;

    public VehiclePart FindPart(string _tag) => vehicleParts.Find(p => p.tag == _tag);

    public bool HasEnginePart() => vehicleParts.Exists(p => p is VPEngine);

    public Transform GetMeshTransform() => entity.ModelTransform;

    public int GetHealth() => entity.Health;

    public int GetMaxHealth() => (int)PropFloat(Properties, "maxHealth", 1000f);

    public float GetHealthPercent() => (float)GetHealth() / Mathf.Max(1, GetMaxHealth());

    public float GetFuelLevel() => fuelLevel;

    public float GetMaxFuelLevel() => PropFloat(Properties, "fuelMax", 100f);

    public float GetFuelPercent() => fuelLevel / Mathf.Max(0.0001f, GetMaxFuelLevel());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetFuelItem() => "gasCan";

    // Fills the tank from a bag, one fuel item per fuel unit; returns the items used.
    public int Refuel(Bag _bag)
    {
        ItemValue fuel = ItemClass.GetItem(GetFuelItem());
        int n = Math.Min(Mathf.CeilToInt(GetMaxFuelLevel() - fuelLevel), _bag.GetItemCount(fuel));
        if (n <= 0) return 0;
        _bag.DecItem(fuel, n);
        fuelLevel = Mathf.Min(GetMaxFuelLevel(), fuelLevel + n);
        return n;
    }

    // Share of a hit on the vehicle that its occupants take.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetPlayerDamagePercent() => 0.1f;

    // Tints the mesh with the item's tint color ("r,g,b" in 0..255).
    public void SetColors()
    {
        string[] c = itemValue.GetPropertyOverride(Block.PropTintColor, "255,255,255").Split(',');
        if (c.Length < 3 || GetMeshTransform() == null) return;
        float r, g, b;
        float.TryParse(c[0], NumberStyles.Float, CultureInfo.InvariantCulture, out r);
        float.TryParse(c[1], NumberStyles.Float, CultureInfo.InvariantCulture, out g);
        float.TryParse(c[2], NumberStyles.Float, CultureInfo.InvariantCulture, out b);
        foreach (Renderer rd in GetMeshTransform().GetComponentsInChildren<Renderer>(true))
            rd.material.color = new Color(r / 255f, g / 255f, b / 255f, 1f);
    }

    public void FireEvent(Event _event)
    {
        VPEngine engine = vehicleParts.Find(p => p is VPEngine) as VPEngine;
        if (engine == null) return;
        if (_event == Event.Start) engine.startEngine();
        else if (_event == Event.Stop) engine.stopEngine(false);
        else engine.stopEngineSounds();
    }

    public void FireEvent(VehiclePart.Event _event, VehiclePart _fromPart, float _arg)
    {
        foreach (VehiclePart p in vehicleParts.ToArray())
            p.HandleEvent(_event, _fromPart, _arg);
    }

    public void Update(float _dt)
    {
        foreach (VehiclePart p in vehicleParts.ToArray())
            p.Update(_dt);
    }
}

public class VehiclePart
{
    public enum Event { FuelEmpty }

    public Vehicle vehicle;
    public DynamicProperties properties;
    public string tag;

    public virtual void InitPrefabConnections()
    {
    }

    public virtual void Update(float _dt)
    {
    }

    public virtual void HandleEvent(Event _event, VehiclePart _fromPart, float _arg)
    {
    }
}

// The engine: burns fuel while running, climbs and shifts through its gears and loops the gear's sound.
public class VPEngine : VehiclePart
{
    public class SoundRange
    {
        public float pitchMin, pitchMax, volumeMin, volumeMax, pitchFadeMin, pitchFadeMax, pitchFadeRange;
        public string name;
    }

    public class Gear
    {
        public float rpmMin, rpmMax, rpmDecel, rpmDownShiftPoint, rpmDownShiftTo, rpmAccel, rpmUpShiftPoint, rpmUpShiftTo;
        public string accelSoundName, decelSoundName;
        public SoundRange[] soundRanges;
    }

    public List<Gear> gears = new List<Gear>();
    public int gearIndex;
    public bool isRunning;
    public float rpm;
    public float fuelPerSecond;
    public Audio.Handle soundHandle;
    public string soundName;

    // Gears from "gear1".."gearN": rpmMin, rpmMax, rpmDecel, downShiftPoint, downShiftTo,
    // rpmAccel, upShiftPoint, upShiftTo, accelSoundName, decelSoundName.
    public override void InitPrefabConnections()
    {
        fuelPerSecond = Vehicle.PropFloat(properties, "fuelPerSecond", 0.05f);
        gears.Clear();
        string s;
        for (int i = 1; properties.TryGetValue("gear" + i, out s); i++)
        {
            string[] f = s.Split(',');
            if (f.Length < 10) break;
            float[] n = new float[8];
            for (int k = 0; k < 8; k++)
                float.TryParse(f[k].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out n[k]);
            gears.Add(new Gear
            {
                rpmMin = n[0], rpmMax = n[1], rpmDecel = n[2], rpmDownShiftPoint = n[3], rpmDownShiftTo = n[4],
                rpmAccel = n[5], rpmUpShiftPoint = n[6], rpmUpShiftTo = n[7],
                accelSoundName = f[8].Trim(), decelSoundName = f[9].Trim()
            });
        }
    }

    Gear CurrentGear => gears.Count > 0 ? gears[Mathf.Clamp(gearIndex, 0, gears.Count - 1)] : null;

    public void startEngine()
    {
        if (isRunning || vehicle.GetFuelLevel() <= 0f) return;
        isRunning = true;
        gearIndex = 0;
        rpm = CurrentGear != null ? CurrentGear.rpmMin : 0f;
        vehicle.entity.IsEngineRunning = true;
        string snd;
        if (properties.TryGetValue("sound_start", out snd))
            vehicle.entity.PlayOneShot(snd);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void stopEngine(bool _outOfFuel)
    {
        isRunning = false;
        vehicle.entity.IsEngineRunning = false;
        stopEngineSounds();
    }

    public override void Update(float _dt)
    {
        if (!isRunning) return;
        float throttle = Mathf.Abs(vehicle.CurrentMotorTorquePercent);
        vehicle.fuelLevel -= fuelPerSecond * (0.1f + throttle) * _dt;
        if (vehicle.fuelLevel <= 0f)
        {
            vehicle.fuelLevel = 0f;
            vehicle.FireEvent(Event.FuelEmpty, this, 0f);
            stopEngine(true);
            return;
        }
        Gear g = CurrentGear;
        if (g != null)
        {
            rpm += throttle > 0.01f ? g.rpmAccel * throttle * _dt : -g.rpmDecel * _dt;
            if (rpm >= g.rpmUpShiftPoint && gearIndex < gears.Count - 1)
            {
                rpm = g.rpmUpShiftTo;
                gearIndex++;
            }
            else if (rpm <= g.rpmDownShiftPoint && gearIndex > 0)
            {
                rpm = g.rpmDownShiftTo;
                gearIndex--;
            }
            rpm = Mathf.Clamp(rpm, CurrentGear.rpmMin, CurrentGear.rpmMax);
        }
        updateEngineSounds();
    }

    // Loops the current gear's accel or decel sound.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void updateEngineSounds()
    {
        Gear g = CurrentGear;
        if (g == null) return;
        string want = vehicle.CurrentMotorTorquePercent > 0.01f ? g.accelSoundName : g.decelSoundName;
        if (want == soundName) return;
        stopEngineSounds();
        if (string.IsNullOrEmpty(want)) return;
        soundName = want;
        soundHandle = Audio.Manager.Play(vehicle.entity, want, 1f, true);
    }

    public void stopEngineSounds()
    {
        if (soundHandle != null)
            soundHandle.Stop(vehicle.entity.entityId);
        soundHandle = null;
        soundName = null;
    }
}
