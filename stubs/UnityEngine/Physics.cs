// Plain stand-in for the Unity engine, written from the mod's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity physics with plain vector maths. Physics.Simulate, given a fixed step, moves
    /// each awake non-kinematic Rigidbody on an active object by gravity, drag and its velocity. It
    /// then sets each WheelCollider's rpm from its body's speed. Rays are tested against each
    /// collider's world bounds box, and wheels find ground with the same cast. Unlike Unity,
    /// nothing collides or is pushed apart, and joints, wheel torques and friction curves have no
    /// effect.
    /// </summary>
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum JointProjectionMode { None, PositionAndRotation }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public bool useGravity = true;
        public bool isKinematic;
        public bool detectCollisions = true;
        public bool automaticCenterOfMass = true;
        public bool automaticInertiaTensor = true;
        public Quaternion inertiaTensorRotation = Quaternion.identity;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public int solverIterations = 6;
        public int solverVelocityIterations = 1;
        private Vector3 vel, angVel, com, tensor;
        private bool sleeping;

        public Vector3 velocity { get => vel; set { vel = value; sleeping = false; } }
        public Vector3 angularVelocity { get => angVel; set { angVel = value; sleeping = false; } }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        // Local centre of mass: the pivot while automatic.
        public Vector3 centerOfMass
        {
            // Unity derives the automatic value from the attached colliders; here it is always
            // zero.
            get => automaticCenterOfMass ? Vector3.zero : com;
            set { com = value; automaticCenterOfMass = false; }
        }

        // Plain inertia: the mass on each axis while automatic.
        public Vector3 inertiaTensor
        {
            get => automaticInertiaTensor ? Vector3.one * mass : tensor;
            set { tensor = value; automaticInertiaTensor = false; }
        }

        /// <summary>
        /// Moves the transform at once, whereas Unity moves the body during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) { transform.position = position; }
        public void MoveRotation(Quaternion rotation) { transform.rotation = rotation; }
        /// <summary>
        /// Only Sleep sets the flag here. Unlike Unity, a body never falls asleep by itself when it
        /// slows down.
        /// </summary>
        public bool IsSleeping() { return sleeping; }
        public void WakeUp() { sleeping = false; }

        public void Sleep()
        {
            vel = angVel = Vector3.zero;
            sleeping = true;
        }

        // Force and Acceleration act over one fixed step; Force and Impulse are divided by mass (or inertia).
        private static Vector3 OverStep(Vector3 v, ForceMode mode)
        {
            return mode == ForceMode.Force || mode == ForceMode.Acceleration ? v * Time.fixedDeltaTime : v;
        }

        private static bool ByMass(ForceMode mode) { return mode == ForceMode.Force || mode == ForceMode.Impulse; }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            // Changes velocity at once, even on a kinematic body. Unity gathers forces for the
            // next step and has them act on no kinematic body.
            velocity += OverStep(ByMass(mode) ? force / mass : force, mode);
        }

        public void AddRelativeForce(Vector3 force, ForceMode mode) { AddForce(rotation * force, mode); }
        public void AddRelativeForce(float x, float y, float z, ForceMode mode) { AddRelativeForce(new Vector3(x, y, z), mode); }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (ByMass(mode))
            {
                Quaternion q = rotation * inertiaTensorRotation;
                Vector3 l = Quaternion.Inverse(q) * torque, i = inertiaTensor;
                torque = q * new Vector3(l.x / i.x, l.y / i.y, l.z / i.z);
            }
            angularVelocity += OverStep(torque, mode);
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode) { AddTorque(rotation * torque, mode); }
        public void AddRelativeTorque(float x, float y, float z, ForceMode mode) { AddRelativeTorque(new Vector3(x, y, z), mode); }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - transform.TransformPoint(centerOfMass), force), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            return vel + Vector3.Cross(angVel, worldPoint - transform.TransformPoint(centerOfMass));
        }

        // One fixed step of plain motion (called by Physics.Simulate).
        internal void Integrate(float dt)
        {
            if (useGravity) vel += Physics.gravity * dt;
            vel *= Mathf.Clamp01(1f - drag * dt);
            angVel *= Mathf.Clamp01(1f - angularDrag * dt);
            transform.position += vel * dt;
            float deg = angVel.magnitude * Mathf.Rad2Deg * dt;
            if (deg > 0f) transform.rotation = Quaternion.AngleAxis(deg, angVel.normalized) * transform.rotation;
        }
    }

    /// <summary>
    /// Unlike Unity, whose bounds wrap the collider's shape, the base class gives a box of zero
    /// size at the transform's position. A ray hits it only by passing through that point.
    /// </summary>
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        // World axis-aligned box of the collider.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Bounds b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                    b.Encapsulate(new Bounds(transform.TransformPoint(center + Vector3.Scale(size, corner)), Vector3.zero));
                }
                return b;
            }
        }
    }

    public struct WheelFrictionCurve
    {
        public float extremumSlip;
        public float extremumValue;
        public float asymptoteSlip;
        public float asymptoteValue;
        public float stiffness;
    }

    public struct WheelHit
    {
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
    }

    public class WheelCollider : Collider
    {
        public float radius = 0.5f;
        public float suspensionDistance = 0.3f;
        public float motorTorque;
        public float brakeTorque;
        public float steerAngle;
        public float rpm;
        public WheelFrictionCurve forwardFriction = new WheelFrictionCurve { extremumSlip = 0.4f, extremumValue = 1f, asymptoteSlip = 0.8f, asymptoteValue = 0.5f, stiffness = 1f };
        public WheelFrictionCurve sidewaysFriction = new WheelFrictionCurve { extremumSlip = 0.2f, extremumValue = 1f, asymptoteSlip = 0.5f, asymptoteValue = 0.75f, stiffness = 1f };

        public override Bounds bounds => new Bounds(transform.position, Vector3.one * (2f * radius));
        public bool isGrounded => GetGroundHit(out _);

        // Ground: the nearest solid collider within radius + suspensionDistance below the wheel,
        // skipping its own body and ignored pairs or layers.
        public bool GetGroundHit(out WheelHit hit)
        {
            hit = default(WheelHit);
            if (!enabled || !gameObject.activeInHierarchy) return false;
            Rigidbody own = attachedRigidbody;
            int layer = gameObject.layer;
            var hits = Physics.Cast(transform.position, -transform.up, radius + suspensionDistance, c =>
                c != this && !c.isTrigger && (own == null || c.attachedRigidbody != own)
                && !Physics.Ignored(this, c) && !Physics.ignoredLayers[layer, c.gameObject.layer]);
            if (hits.Count == 0) return false;
            hit.collider = hits[0].collider;
            hit.point = hits[0].point;
            hit.normal = hits[0].normal;
            return true;
        }

        // A grounded wheel turns with the body's forward speed at the wheel; off the ground it keeps its rpm.
        internal void Roll()
        {
            Rigidbody rb = attachedRigidbody;
            if (rb == null || !isGrounded) return;
            float speed = Vector3.Dot(rb.GetPointVelocity(transform.position), transform.forward);
            rpm = speed / (2f * Mathf.PI * radius) * 60f;
        }
    }

    public struct SoftJointLimit
    {
        public float limit;
    }

    public struct JointDrive
    {
        public float positionSpring;
        public float positionDamper;
        public float maximumForce;
    }

    // Joints keep their settings; there is no solver to act on them.
    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor;
        public bool autoConfigureConnectedAnchor = true;
        public bool enablePreprocessing = true;
        private Vector3 connected;

        // While auto-configured, the connected anchor follows the anchor's place in the connected body.
        public Vector3 connectedAnchor
        {
            get => autoConfigureConnectedAnchor && connectedBody != null
                ? connectedBody.transform.InverseTransformPoint(transform.TransformPoint(anchor)) : connected;
            set => connected = value;
        }
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion = ConfigurableJointMotion.Free;
        public SoftJointLimit lowAngularXLimit;
        public SoftJointLimit highAngularXLimit;
        public SoftJointLimit angularYLimit;
        public SoftJointLimit angularZLimit;
        public JointDrive angularXDrive;
        public JointDrive angularYZDrive;
        public JointProjectionMode projectionMode;
        public float projectionDistance;
        public float projectionAngle;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        private const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        private static readonly HashSet<(Collider, Collider)> ignoredPairs = new HashSet<(Collider, Collider)>();
        internal static readonly bool[,] ignoredLayers = new bool[32, 32];

        // Components of the live, active objects of the scene (core's registry).
        private static List<T> Live<T>() where T : Component
        {
            var list = new List<T>();
            foreach (GameObject g in Engine.objects)
            {
                if (!g.activeInHierarchy) continue;
                foreach (Component c in g.components)
                    if (c is T t) list.Add(t);
            }
            return list;
        }

        // One fixed step: every live, awake, non-kinematic body moves by its velocity.
        public static void Simulate(float step)
        {
            foreach (Rigidbody rb in Live<Rigidbody>())
                if (!rb.isKinematic && !rb.IsSleeping()) rb.Integrate(step);
            foreach (WheelCollider w in Live<WheelCollider>())
                w.Roll();
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore)
            {
                ignoredPairs.Add((collider1, collider2));
                ignoredPairs.Add((collider2, collider1));
            }
            else
            {
                ignoredPairs.Remove((collider1, collider2));
                ignoredPairs.Remove((collider2, collider1));
            }
        }

        internal static bool Ignored(Collider a, Collider b) { return ignoredPairs.Contains((a, b)); }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore)
        {
            ignoredLayers[layer1, layer2] = ignoredLayers[layer2, layer1] = ignore;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            return Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default(RaycastHit);
            return hits.Length > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            return RaycastAll(origin, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        }

        // All hits sorted by distance.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Unity does not promise any order for these hits; here they come nearest first.
            // QueryTriggerInteraction.UseGlobal acts as Collide.
            return Cast(origin, direction, maxDistance, c => (layerMask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)).ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, n);
            return n;
        }

        // Ray against the world boxes of the enabled colliders that pass the filter.
        // A ray that starts inside a box does not hit it.
        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, Func<Collider, bool> accept)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len == 0f) return hits;
            Vector3 d = direction / len;
            foreach (Collider c in Live<Collider>())
            {
                if (!c.enabled || !accept(c)) continue;
                if (HitBox(c.bounds, origin, d, out float t, out Vector3 normal) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * t, normal = normal, distance = t, collider = c });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // Slab test: entry distance and the face normal it enters by.
        private static bool HitBox(Bounds b, Vector3 o, Vector3 d, out float enter, out Vector3 normal)
        {
            float[] lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            float[] org = { o.x, o.y, o.z }, dir = { d.x, d.y, d.z };
            float exit = float.MaxValue;
            enter = float.MinValue;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dir[i]) < 1e-8f)
                {
                    if (org[i] < lo[i] || org[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - org[i]) / dir[i], t2 = (hi[i] - org[i]) / dir[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter)
                {
                    enter = t1;
                    float s = dir[i] > 0f ? -1f : 1f;
                    normal = new Vector3(i == 0 ? s : 0f, i == 1 ? s : 0f, i == 2 ? s : 0f);
                }
                exit = Mathf.Min(exit, t2);
            }
            return enter >= 0f && enter <= exit;
        }
    }
}
