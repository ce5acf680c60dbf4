/*
 * Lets one vehicle carry others: each cargo vehicle is recorded in its carrier's ordered list with
 * an offset and rotation in the carrier's frame, plus a reverse cargo-to-carrier index. While
 * carried, a cargo has its physics frozen and is moved every frame to the carrier's pose plus that
 * offset. The server decides every attach and release, bumps a per-carrier sequence number and
 * sends single-action notifies and full-state snapshots. Clients apply these and queue actions
 * whose entities are not loaded yet; the local player's LateUpdate retries the queue. Harmony
 * patches skip the cargo's own driving logic, attach a vehicle when a player leaves it on a
 * loading zone, release it when the player mounts it, and release all cargo when a carrier is
 * killed or unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;

// Vollständiges Eiswürfel-Cargo + stabile Netz-Spiegelung + per-Carrier Reihenfolge
// (Host ↔ Client 1:1 identisch)
public class VehicleCarrier
{
    // ───────────────── Config ─────────────────
    private const string CARRIER_ZONE = "Carrier";
    /// <summary>
    /// Used by FindCarrierThatContains: a vehicle whose entity position is more than 16 units from
    /// the search point is never tested as a carrier.
    /// </summary>
    private const float SEARCH_RADIUS = 16f;
    /// <summary>
    /// Largest allowed vertical gap between the cargo's lowest collider point and the top of the
    /// carrier box; for example, a cargo bottom at y 10.0 over a box top at 8.0 gives 2.0, which is
    /// close enough.
    /// </summary>
    private const float HEIGHT_TOLERANCE = 2.5f;

    /// <summary>
    /// A pending action is retried at most every 0.25 seconds of real time, from the local player's
    /// LateUpdate.
    /// </summary>
    private const float PENDING_RETRY_INTERVAL = 0.25f;
    /// <summary>
    /// Queued Attach and Release actions older than this are dropped, and a client then asks for a
    /// full snapshot instead; queued StateRequest entries are never dropped by age.
    /// </summary>
    private const float PENDING_MAX_AGE = 6f;

    // Client requests a full-state snapshot at most this often per carrier.
    private const float CLIENT_STATE_REQUEST_INTERVAL = 1.5f;

    // ───────────────── Per-Carrier Daten ──────────────
    // жесткая привязка: carrierId -> (список cargo в строгом порядке)
    private static readonly Dictionary<int, List<CargoData>> carrierCargoById = new Dictionary<int, List<CargoData>>();

    // Back-compat lookup: cargoId -> carrierId
    private static readonly Dictionary<int, int> cargoToCarrier = new Dictionary<int, int>();

    // Sequence numbers to drop out-of-order notifies.
    private static readonly Dictionary<int, int> carrierSeqServer = new Dictionary<int, int>(); // server -> last sent
    /// <summary>
    /// Client_ShouldApply only accepts a higher number than the one stored here, while
    /// Client_ApplyNotify overwrites the stored number without comparing.
    /// </summary>
    private static readonly Dictionary<int, int> carrierSeqClient = new Dictionary<int, int>(); // client -> last applied

    // Pending actions (client applies when targets arrive; server waits for targets too).
    private static readonly List<PendingAction> pending = new List<PendingAction>();
    // Last time we asked the host for a full state per carrier (client only).
    private static readonly Dictionary<int, float> clientLastStateRequestAt = new Dictionary<int, float>();

    /// <summary>
    /// An action that could not run yet because its carrier or cargo entity was missing; it keeps
    /// everything needed to replay it later.
    /// </summary>
    private class PendingAction
    {
        public VehicleCarrierAction action;
        public int carrierId;
        public int cargoId;
        public bool keepInPlace;
        public int seq;
        public Vector3 localOffset;
        public Quaternion localRot;
        /// <summary>
        /// createdAt drives the age limit; nextTryAt is pushed forward by the retry interval after
        /// each failed attempt.
        /// </summary>
        public float createdAt;
        public float nextTryAt;
    }

    // ───────────────── Cargo snapshot ──────────────
    private class CargoData
    {
        public int cargoId;
        public Vector3 localOffset;
        /// <summary>
        /// Offset and rotation are stored in the carrier's rotation frame relative to
        /// carrier.position, so they stay valid however the carrier turns or moves.
        /// </summary>
        public Quaternion localRot;

        /// <summary>
        /// Wheel and collider enabled flags are only recorded at attach time; Release_Internal
        /// writes them back index by index.
        /// </summary>
        public WheelCollider[] wheels;
        public bool[] wheelsEnabled;

        public Collider[] colliders; // non-wheel colliders
        public bool[] collidersEnabled;

        /// <summary>
        /// Rigidbody and RBActive values from before the freeze; Release_Internal restores them.
        /// </summary>
        public bool prevRBActive;
        public float prevMass;
        public bool prevUseGravity;
    }

    // ───────────────── World / Roles ──────────────
    private static World World => GameManager.Instance?.World;
    /// <summary>
    /// IsServer holds on any non-remote world, so a listen host counts as server; with no world
    /// both IsServer and IsClient are false.
    /// </summary>
    private static bool IsServer => World != null && !World.IsRemote();
    private static bool IsClient => World != null && World.IsRemote();

    // True iff at least one remote client is connected.
    // Checked before network packages are sent.
    private static bool HasRemotePlayers
    {
        // Network sends are skipped when ConnectionManager is missing or its client list is empty.
        get
        {
            World w = World;
            if (w == null) return false;
            var cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (cm == null) return false;
            var clients = cm.Clients;
            return clients != null && clients.Count > 0;
        }
    }

    // Reflection-Cache für das Fahrzeug, auf dem der lokale Spieler sitzt
    private static System.Reflection.PropertyInfo _piAttached;
    /// <summary>
    /// _attachedCached is set once the lookup has been tried, even if it found nothing, so
    /// reflection runs only once until ClearAll resets it.
    /// </summary>
    private static System.Reflection.FieldInfo _fiAttached;
    private static bool _attachedCached = false;

    // ───────────────── Helpers: Lookups ──────────────
    private static EntityVehicle GetVehicleById(int id)
    {
        // Null when there is no world, no such entity, or the entity is not a vehicle.
        return World?.GetEntity(id) as EntityVehicle;
    }

    /// <summary>
    /// Also replaces a stored null list, so callers can always add to the result.
    /// </summary>
    private static List<CargoData> GetOrCreateList(int carrierId)
    {
        List<CargoData> list;
        if (!carrierCargoById.TryGetValue(carrierId, out list) || list == null)
        {
            list = new List<CargoData>();
            carrierCargoById[carrierId] = list;
        }
        return list;
    }

    /// <summary>
    /// Patches use this to decide whether a vehicle must move cargo after its own update; an empty
    /// list counts as no cargo.
    /// </summary>
    public static bool IsCarrierWithCargo(EntityVehicle v)
    {
        if (v == null) return false;
        List<CargoData> list;
        return carrierCargoById.TryGetValue(v.entityId, out list) && list != null && list.Count > 0;
    }

    /// <summary>
    /// The reverse index is the single test every patch uses to treat a vehicle as cargo.
    /// </summary>
    public static bool IsCargoVehicle(EntityVehicle v)
    {
        if (v == null) return false;
        return cargoToCarrier.ContainsKey(v.entityId);
    }

    // Helper: find BoxCollider named "Carrier" on the vehicle or its physics transform (active-only).
    private static bool TryGetCarrierBox(EntityVehicle veh, out BoxCollider box)
    {
        // Inactive children are searched too, but only an enabled BoxCollider named exactly
        // "Carrier" counts; any exception leaves the result false.
        box = null;
        if (veh == null) return false;
        try
        {
            box = veh.GetComponentsInChildren<BoxCollider>(true)
                     .FirstOrDefault(b => b != null && b.enabled && b.name == CARRIER_ZONE);

            // Falls back to the physics transform's children when the vehicle's own hierarchy has
            // no such box.
            if (box != null) return true;

            if (veh.PhysicsTransform != null)
                box = veh.PhysicsTransform.GetComponentsInChildren<BoxCollider>(true)
                          .FirstOrDefault(b => b != null && b.enabled && b.name == CARRIER_ZONE);
        }
        catch { }
        return box != null;
    }

    /// <summary>
    /// A vehicle becomes a carrier simply by having an enabled "Carrier" box; nothing else
    /// registers it.
    /// </summary>
    private static bool IsCarrier(EntityVehicle veh)
    {
        BoxCollider box;
        return veh != null && TryGetCarrierBox(veh, out box);
    }

    // ───────────────── Sequence numbers ──────────────
    private static int Server_NextSeq(int carrierId)
    {
        // Numbers start at 1 per carrier and every server send takes a new one; an attach, for
        // example, sends its notify with 1 and its snapshot with 2.
        int cur;
        if (!carrierSeqServer.TryGetValue(carrierId, out cur)) cur = 0;
        cur++;
        carrierSeqServer[carrierId] = cur;
        return cur;
    }

    /// <summary>
    /// Accepts only numbers strictly above the last one stored: with 5 stored, 5 is refused and 6
    /// is accepted and becomes the new value.
    /// </summary>
    private static bool Client_ShouldApply(int carrierId, int seq)
    {
        int last;
        if (!carrierSeqClient.TryGetValue(carrierId, out last)) last = 0;
        if (seq <= last) return false;
        carrierSeqClient[carrierId] = seq;
        return true;
    }

    /// <summary>
    /// Linear search of the carrier's list; false when the carrier has no list or the cargo is not
    /// in it.
    /// </summary>
    private static bool TryGetCargoData(int carrierId, int cargoId, out CargoData data)
    {
        data = null;
        List<CargoData> list;
        if (!carrierCargoById.TryGetValue(carrierId, out list) || list == null) return false;
        data = list.FirstOrDefault(c => c != null && c.cargoId == cargoId);
        return data != null;
    }

    // ──────────────────────────────────────────────
    public static void ClearAll()
    {
        // The dictionaries and the reflection cache are static, so they keep their contents across
        // world loads in the same process until this runs.
        Log.Out("[VehicleCarrier] ClearAll — v23 loaded");
        try
        {
            carrierCargoById.Clear();
            cargoToCarrier.Clear();
            carrierSeqServer.Clear();
            carrierSeqClient.Clear();
            pending.Clear();
            clientLastStateRequestAt.Clear();
            _piAttached = null; _fiAttached = null; _attachedCached = false;
        }
        catch { }
    }

    // ───────────────── Physics: STATIC FREEZE ──────────────
    private static void FreezeRB(Rigidbody rb)
    {
        // Motion is zeroed only while the body is still dynamic; then it becomes kinematic, stops
        // colliding, loses gravity, gets a tiny mass and is put to sleep.
        if (rb == null) return;
        if (!rb.isKinematic)
        {
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }
        rb.isKinematic = true;
        rb.detectCollisions = false;
        rb.useGravity = false;
        rb.mass = 0.001f;
        rb.Sleep();
    }

    // ───────────────── Static per-frame state ──────────────
    private static void EnforceCargoFrozen(EntityVehicle cargo, CargoData data)
    {
        // Runs every frame from the update patches and from ApplyCarryTransform, so any
        // re-enabling of RBActive, the engine or the physics transform between frames is undone.
        if (cargo == null || data == null) return;

        cargo.RBActive = false;
        try { cargo.IsEngineRunning = false; } catch { }

        // Physics-transform base must stay FULLY off.
        if (cargo.PhysicsTransform != null && cargo.PhysicsTransform.gameObject.activeSelf)
            cargo.PhysicsTransform.gameObject.SetActive(false);
    }

    /// <summary>
    /// Does nothing unless the cargo is in the reverse index and also in that carrier's list.
    /// </summary>
    private static void EnforceCargoFrozenById(int cargoId, EntityVehicle cargo)
    {
        if (cargo == null) return;
        int carrierId;
        if (!cargoToCarrier.TryGetValue(cargoId, out carrierId)) return;

        CargoData data;
        if (!TryGetCargoData(carrierId, cargoId, out data)) return;
            
        EnforceCargoFrozen(cargo, data);
    }

    // ───────────────── Carry transform ──────────────
    private static void ApplyCarryTransform(EntityVehicle carrier)
    {
        // Places every cargo of one carrier; it is called after the carrier's FixedUpdate, its
        // Update and the local player's LateUpdate, and right after each attach.
        if (carrier == null) return;
        List<CargoData> list;
        if (!carrierCargoById.TryGetValue(carrier.entityId, out list)) return;
        if (list == null || list.Count == 0) return;

        // Pre-shift by carrier.position - carrier.transform.position, so each
        // cargo's transform keeps the same offset to its entity position as
        // the carrier's transform does.
        Vector3 posPreshift = carrier.position - carrier.transform.position;

        for (int i = 0; i < list.Count; i++)
        {
            CargoData cargoData = list[i];
            if (cargoData == null) continue;
            EntityVehicle cargo = GetVehicleById(cargoData.cargoId);
            if (cargo == null) continue;

            // The stored offset is rotated by the carrier's current rotation, so cargo turns with
            // the carrier.
            Vector3 targetPos = carrier.position + carrier.transform.rotation * cargoData.localOffset;
            Quaternion targetRot = carrier.transform.rotation * cargoData.localRot;

            Vector3 render = targetPos - posPreshift;

            // Model and root transforms are both set to the render position so the visible model
            // does not lag behind.
            if (cargo.ModelTransform != null)
            {
                cargo.ModelTransform.position = render;
                cargo.ModelTransform.rotation = targetRot;
            }
            cargo.transform.position = render;
            cargo.transform.rotation = targetRot;

            // Cargo's own position keeps the full target so server/netcode see it.
            cargo.position = targetPos;
            cargo.qrotation = targetRot;
            cargo.rotation = targetRot.eulerAngles;

            // Only the host pushes the position through SetPosition.
            if (IsServer)
            {
                try { cargo.SetPosition(targetPos, true); } catch { }
            }

            // Freezing after placement keeps the cargo from drifting away from the position just
            // written.
            EnforceCargoFrozen(cargo, cargoData);
        }
    }

    // ───────────────── Attach/Release ──────────────
    private static CargoData BuildCargoData(EntityVehicle carrier, EntityVehicle cargo)
    {
        // Captures the cargo where it currently stands relative to the carrier, then freezes it.
        var data = new CargoData();
        data.cargoId = cargo.entityId;

        Vector3 worldOffset = cargo.position - carrier.position;
        // Example: with the carrier yawed 90 degrees, a world offset of (2,0,0) becomes local
        // (0,0,2), that is, two units in front of the carrier.
        data.localOffset = Quaternion.Inverse(carrier.transform.rotation) * worldOffset;
        data.localRot = Quaternion.Inverse(carrier.transform.rotation) * cargo.transform.rotation;

        // The old value is stored before being switched off so release can restore it.
        data.prevRBActive = cargo.RBActive;
        cargo.RBActive = false;
        try { cargo.IsEngineRunning = false; } catch { }

        // Only the first Rigidbody found in the hierarchy is frozen and recorded.
        Rigidbody rb = cargo.GetComponentInChildren<Rigidbody>(true);
        if (rb != null) {
            data.prevMass = rb.mass;
            data.prevUseGravity = rb.useGravity;
            FreezeRB(rb);
        }

        data.wheels = cargo.GetComponentsInChildren<WheelCollider>(true);
        data.wheelsEnabled = data.wheels.Select(w => w != null && w.enabled).ToArray();

        data.colliders = cargo.GetComponentsInChildren<Collider>(true)
            .Where(c => c != null && !(c is WheelCollider))
            .ToArray();
        data.collidersEnabled = data.colliders.Select(c => c != null && c.enabled).ToArray();

        // Switching the physics object off removes the cargo from the physics simulation while it
        // rides.
        if (cargo.PhysicsTransform != null)
            cargo.PhysicsTransform.gameObject.SetActive(false);

        return data;
    }

    /// <summary>
    /// Client-side attach that takes the server's offset and rotation instead of measuring the
    /// current pose; the same cargo twice in one list is ignored.
    /// </summary>
    private static void Attach_Internal_WithData(EntityVehicle carrier, EntityVehicle cargo, Vector3 localOffset, Quaternion localRot)
    {
        if (carrier == null || cargo == null) return;

        List<CargoData> list = GetOrCreateList(carrier.entityId);
        if (list.Any(c => c != null && c.cargoId == cargo.entityId)) return;

        var data = new CargoData();
        data.cargoId = cargo.entityId;
        data.localOffset = localOffset;
        data.localRot = localRot;

        data.prevRBActive = cargo.RBActive;
        cargo.RBActive = false;
        try { cargo.IsEngineRunning = false; } catch { }

        Rigidbody rb = cargo.GetComponentInChildren<Rigidbody>(true);
        if (rb != null) {
            data.prevMass = rb.mass;
            data.prevUseGravity = rb.useGravity;
            FreezeRB(rb);
        }

        data.wheels = cargo.GetComponentsInChildren<WheelCollider>(true);
        data.wheelsEnabled = data.wheels.Select(w => w != null && w.enabled).ToArray();

        data.colliders = cargo.GetComponentsInChildren<Collider>(true)
            .Where(c => c != null && !(c is WheelCollider))
            .ToArray();
        data.collidersEnabled = data.colliders.Select(c => c != null && c.enabled).ToArray();

        if (cargo.PhysicsTransform != null)
            cargo.PhysicsTransform.gameObject.SetActive(false);

        list.Add(data);
        // The reverse index is overwritten to point at this carrier.
        cargoToCarrier[cargo.entityId] = carrier.entityId;
        EnforceCargoFrozen(cargo, data);
        // Moves the new cargo to its offset at once instead of waiting for the next frame.
        ApplyCarryTransform(carrier);
    }

    /// <summary>
    /// Frees a cargo and restores its physics. The carrier is taken from the argument or the
    /// reverse index, the cargo's data from that carrier's list or, failing that, from any list.
    /// The vehicle is then lifted in place or set down behind the carrier.
    /// </summary>
    private static void Release_Internal(EntityVehicle carrier, EntityVehicle target, bool keepInPlace)
    {
        if (target == null) return;

        int carrierIdFromIndex;
        bool hadCarrierFromIndex = cargoToCarrier.TryGetValue(target.entityId, out carrierIdFromIndex);
        // The reverse-index entry goes first, so every patch treats the vehicle as a normal
        // vehicle from here on.
        cargoToCarrier.Remove(target.entityId);

        if (carrier == null && hadCarrierFromIndex)
            carrier = GetVehicleById(carrierIdFromIndex);

        CargoData data = null;

        if (carrier != null)
        {
            List<CargoData> list;
            if (carrierCargoById.TryGetValue(carrier.entityId, out list) && list != null)
            {
                int idx = list.FindIndex(c => c != null && c.cargoId == target.entityId);
                if (idx >= 0)
                {
                    data = list[idx];
                    list.RemoveAt(idx);
                    // A carrier whose list becomes empty loses the list, which also makes
                    // IsCarrierWithCargo false.
                    if (list.Count == 0)
                        carrierCargoById.Remove(carrier.entityId);
                }
            }
        }

        if (data == null)
        {
            // Iterates over a copy because a list may be removed from the dictionary inside the
            // loop.
            foreach (var kv in carrierCargoById.ToList())
            {
                var list = kv.Value;
                if (list == null) continue;

                int idx = list.FindIndex(c => c != null && c.cargoId == target.entityId);
                if (idx >= 0)
                {
                    data = list[idx];
                    list.RemoveAt(idx);
                    if (list.Count == 0)
                        carrierCargoById.Remove(kv.Key);

                    if (carrier == null)
                        carrier = GetVehicleById(kv.Key);

                    break;
                }
            }
        }

        // Without a snapshot RBActive is set to true; the engine is switched on in either case.
        target.RBActive = (data != null) ? data.prevRBActive : true;
        try { target.IsEngineRunning = true; } catch { }

        if (target.PhysicsTransform != null && !target.PhysicsTransform.gameObject.activeSelf)
            target.PhysicsTransform.gameObject.SetActive(true);

        if (target.PhysicsTransform != null)
        {
            // The physics object is placed at the entity position minus Origin.position, the same
            // space its transform uses.
            Vector3 renderPos = target.position - Origin.position;
            target.PhysicsTransform.position = renderPos;
            target.PhysicsTransform.rotation = target.transform.rotation;
        }

        if (data != null)
        {
            if (data.wheels != null && data.wheelsEnabled != null)
            {
                // The index check covers wheel and flag arrays of different length.
                for (int i = 0; i < data.wheels.Length; i++)
                    if (data.wheels[i] != null && i < data.wheelsEnabled.Length)
                        data.wheels[i].enabled = data.wheelsEnabled[i];
            }
            if (data.colliders != null && data.collidersEnabled != null)
            {
                for (int i = 0; i < data.colliders.Length; i++)
                    if (data.colliders[i] != null && i < data.collidersEnabled.Length)
                        data.colliders[i].enabled = data.collidersEnabled[i];
            }
        }
        else
        {
            // With no snapshot every wheel and other collider is switched on.
            foreach (var wc in target.GetComponentsInChildren<WheelCollider>(true))
                if (wc != null) wc.enabled = true;
            foreach (var col in target.GetComponentsInChildren<Collider>(true))
                if (col != null && !(col is WheelCollider)) col.enabled = true;
        }

        // The body comes back dynamic with no leftover velocity, so it drops onto the ground
        // instead of flying off.
        Rigidbody rb = target.GetComponentInChildren<Rigidbody>(true);
        if (rb != null)
        {
            if (data != null) {
                rb.mass = data.prevMass;
                rb.useGravity = data.prevUseGravity;
            } else {
                rb.useGravity = true;
            }
            rb.isKinematic = false;
            rb.detectCollisions = true;
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.WakeUp();
        }

        if (keepInPlace)
        {
            // Keep-in-place: the transform is raised a little and the entity position is pushed
            // through SetPosition.
            target.transform.position += Vector3.up * 0.05f;
            Vector3 preshift = target.position - target.transform.position;
            Vector3 bumped = target.transform.position + preshift;
            target.SetPosition(bumped, true);
            target.position = bumped;
        }
        else if (carrier != null)
        {
            // Example: a carrier transform at (0,50,0) facing +z gives behind (0,50.5,-4.5); with
            // a pre-shift of (1000,0,1000) the entity position becomes (1000,50.5,995.5).
            Vector3 behind = carrier.transform.position
                           - carrier.transform.forward * 4.5f
                           + Vector3.up * 0.5f;
            // Place the cargo behind the carrier; the entity position gets the
            // carrier's pre-shift (carrier.position - carrier.transform.position).
            Vector3 preshift = carrier.position - carrier.transform.position;
            Vector3 a = behind + preshift;
            target.SetPosition(a, true);
            target.position = a;
            target.transform.position = behind;
        }
        else
        {
            // Without a carrier to measure from, the vehicle is only raised a little where it is.
            target.transform.position += Vector3.up * 0.1f;
            Vector3 preshift = target.position - target.transform.position;
            Vector3 bumped = target.transform.position + preshift;
            target.SetPosition(bumped, true);
            target.position = bumped;
        }
    }

    /// <summary>
    /// Releases the most recently attached cargo, so unloading runs in reverse loading order; a
    /// missing cargo entity stops it.
    /// </summary>
    private static void ReleaseLast_Internal(EntityVehicle carrier, bool keepInPlace)
    {
        if (carrier == null) return;
        List<CargoData> list;
        if (!carrierCargoById.TryGetValue(carrier.entityId, out list)) return;
        if (list == null || list.Count == 0) return;

        var last = list[list.Count - 1];
        if (last == null) return;

        EntityVehicle target = GetVehicleById(last.cargoId);
        if (target == null) return;

        Release_Internal(carrier, target, keepInPlace);
    }

    // ───────────────── Network ──────────────
    private static void Server_BroadcastNotify(VehicleCarrierAction a, int carrierId, int cargoId, bool keepInPlace, int seq, Vector3 localOffset, Quaternion localRot)
    {
        // A dedicated server only sends; any other server first runs the client path locally, then
        // sends if ConnectionManager reports itself as server.
        if (GameManager.IsDedicatedServer)
        {
            if (!HasRemotePlayers) return; // no one to send to
            var pkg = NetPackageManager.GetPackage<NetPackageVehicleCarrierNotify>()
                .Setup(a, carrierId, cargoId, keepInPlace, seq, localOffset, localRot);
            SingletonMonoBehaviour<ConnectionManager>.Instance.SendPackage(pkg);
        }
        else
        {
            // The local run of an Attach stops at the duplicate check, and a Release is skipped
            // because the reverse index is already cleared, so on the host it mainly records the
            // sequence number.
            try { Client_ApplyNotify(a, carrierId, cargoId, keepInPlace, seq, localOffset, localRot); }
            catch { }

            if (SingletonMonoBehaviour<ConnectionManager>.Instance != null &&
                SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
            {
                var pkg = NetPackageManager.GetPackage<NetPackageVehicleCarrierNotify>()
                    .Setup(a, carrierId, cargoId, keepInPlace, seq, localOffset, localRot);
                SingletonMonoBehaviour<ConnectionManager>.Instance.SendPackage(pkg);
            }
        }
    }

    // Broadcast the full carrier state so clients can converge, even if
    // individual attach/release notifies were missed.
    private static void Server_BroadcastFullState(int carrierId)
    {
        // Snapshot entries keep list order, so clients rebuild the same order; a carrier with no
        // list, such as after its last cargo was released, gets no snapshot.
        if (!HasRemotePlayers) return; // no one to send to

        List<CargoData> list;
        if (!carrierCargoById.TryGetValue(carrierId, out list) || list == null)
            return;

        int seq = Server_NextSeq(carrierId);

        var entries = new List<VehicleCarrierStateEntry>();
        for (int i = 0; i < list.Count; i++)
        {
            CargoData c = list[i];
            if (c == null) continue;
            entries.Add(new VehicleCarrierStateEntry {
                cargoId = c.cargoId,
                localOffset = c.localOffset,
                localRot = c.localRot
            });
        }

        var pkg = NetPackageManager.GetPackage<NetPackageVehicleCarrierStateSync>()
                       .Setup(carrierId, seq, entries);
        SingletonMonoBehaviour<ConnectionManager>.Instance.SendPackage(pkg);
    }

    // Full-state response to a state request.
    // sender may be null — if it is, fall back to broadcast.
    private static void Server_SendFullStateTo(int carrierId, ClientInfo sender)
    {
        // Unlike the broadcast, a missing list is created empty so an empty snapshot still goes
        // out and the client can clear its copy.
        if (!HasRemotePlayers) return; // no one to send to
        List<CargoData> list;
        if (!carrierCargoById.TryGetValue(carrierId, out list) || list == null)
            list = GetOrCreateList(carrierId);

        int seq = Server_NextSeq(carrierId);

        var entries = new List<VehicleCarrierStateEntry>();
        for (int i = 0; i < list.Count; i++)
        {
            CargoData c = list[i];
            if (c == null) continue;
            entries.Add(new VehicleCarrierStateEntry {
                cargoId = c.cargoId,
                localOffset = c.localOffset,
                localRot = c.localRot
            });
        }

        var pkg = NetPackageManager.GetPackage<NetPackageVehicleCarrierStateSync>()
                       .Setup(carrierId, seq, entries);
        if (sender == null)
        {
            SingletonMonoBehaviour<ConnectionManager>.Instance.SendPackage(pkg);
        }
        else
        {
            // Sent toward the requesting player's entity; if that call throws, it falls back to a
            // plain broadcast.
            try { SingletonMonoBehaviour<ConnectionManager>.Instance.SendPackage(pkg, false, -1, sender.entityId, carrierId, null, 75); }
            catch { SingletonMonoBehaviour<ConnectionManager>.Instance.SendPackage(pkg); }
        }
    }

    // ───────────────── Server request handler ──────────────
    public static void Server_HandleRequest(VehicleCarrierAction a, int carrierId, int cargoId, bool keepInPlace)
    {
        // Backwards-compatible: callers that don't have the requesting ClientInfo.
        Server_HandleRequest(a, carrierId, cargoId, keepInPlace, null);
    }

    /// <summary>
    /// Server entry point: StateRequest answers with a snapshot, ReleaseLast and Release free
    /// cargo, Attach adds it, and each change is sent to clients.
    /// </summary>
    public static void Server_HandleRequest(VehicleCarrierAction a, int carrierId, int cargoId, bool keepInPlace, ClientInfo sender)
    {
        if (a == VehicleCarrierAction.StateRequest)
        {
            EntityVehicle c0 = GetVehicleById(carrierId);
            if (c0 == null) return;

            Server_SendFullStateTo(carrierId, sender);
            return;
        }

        var carrier = GetVehicleById(carrierId);
        // authoritative handling for ReleaseLast
        if (a == VehicleCarrierAction.ReleaseLast)
        {
            if (carrier == null) return;

            // The last cargo's id and offset are read before the release removes its data; an id
            // of 0 means there was nothing to release and nothing is sent.
            int cid = 0;
            Vector3 off0 = Vector3.zero;
            Quaternion rot0 = Quaternion.identity;
            List<CargoData> list;
            if (carrierCargoById.TryGetValue(carrierId, out list) && list != null && list.Count > 0)
            {
                cid = list[list.Count - 1].cargoId;
                CargoData d;
                TryGetCargoData(carrierId, cid, out d);
                if (d != null) { off0 = d.localOffset; rot0 = d.localRot; }
            }

            int seq = Server_NextSeq(carrierId);
            ReleaseLast_Internal(carrier, false);

            if (cid != 0)
                Server_BroadcastNotify(VehicleCarrierAction.Release, carrierId, cid, false, seq, off0, rot0);
            return;
        }

        var cargo = GetVehicleById(cargoId);
        if (cargo == null) return;

        if (a == VehicleCarrierAction.Attach)
        {
            // A client that found no carrier sends id 0, so the server searches around the cargo
            // itself.
            if (carrier == null || !IsCarrier(carrier))
            {
                carrier = FindCarrierThatContains(cargo, cargo.position);
                if (carrier == null) return;
                carrierId = carrier.entityId;
            }

            int existingCarrierId;
            if (cargoToCarrier.TryGetValue(cargo.entityId, out existingCarrierId))
            {
                // Already on this carrier: only its position is refreshed and nothing is sent.
                if (existingCarrierId == carrierId)
                {
                    ApplyCarryTransform(carrier);
                    return;
                }
                else
                {
                    var existingCarrier = GetVehicleById(existingCarrierId);
                    // Cargo on another carrier is freed from it in place before being attached
                    // here.
                    Release_Internal(existingCarrier, cargo, keepInPlace: true);
                }
            }

            CargoData data = BuildCargoData(carrier, cargo);
            int seq = Server_NextSeq(carrierId);

            List<CargoData> list = GetOrCreateList(carrierId);
            if (!list.Any(x => x != null && x.cargoId == cargo.entityId))
                list.Add(data);

            cargoToCarrier[cargo.entityId] = carrierId;

            ApplyCarryTransform(carrier);
            // The notify and the snapshot take two sequence numbers, so clients that miss the
            // notify still converge through the snapshot.
            Server_BroadcastNotify(a, carrierId, cargoId, false, seq, data.localOffset, data.localRot);
            Server_BroadcastFullState(carrierId);
            return;
        }

        if (a == VehicleCarrierAction.Release)
        {
            // Without a carrier id the reverse index supplies it; cargo that is not carried is
            // ignored.
            if (carrier == null)
            {
                if (!cargoToCarrier.TryGetValue(cargo.entityId, out carrierId)) return;
                carrier = GetVehicleById(carrierId);
            }

            // Offsets are read before Release_Internal removes the data; unknown cargo sends zero
            // offset and identity rotation.
            Vector3 off = Vector3.zero;
            Quaternion rot = Quaternion.identity;
            CargoData d;
            TryGetCargoData(carrierId, cargoId, out d);
            if (d != null) { off = d.localOffset; rot = d.localRot; }

            int seq = Server_NextSeq(carrierId);

            Release_Internal(carrier, cargo, keepInPlace);
            Server_BroadcastNotify(a, carrierId, cargoId, keepInPlace, seq, off, rot);
            Server_BroadcastFullState(carrierId);
            return;
        }
    }

    // ───────────────── Client apply per-notify ──────────────
    public static void Client_ApplyNotify(VehicleCarrierAction a, int carrierId, int cargoId, bool keepInPlace, int seq, Vector3 localOffset, Quaternion localRot)
    {
        // Stores the number without comparing, so a later snapshot with the same or a lower number
        // is refused by Client_ShouldApply.
        carrierSeqClient[carrierId] = seq;

        var carrier = GetVehicleById(carrierId);
        var cargo = (cargoId != 0) ? GetVehicleById(cargoId) : null;

        bool needCargo = (a == VehicleCarrierAction.Attach || a == VehicleCarrierAction.Release);
        // The carrier is always required; the cargo is required for Attach and Release unless its
        // id is 0. Anything missing is queued for retry.
        bool hasAllTargets = (carrier != null) && (!needCargo || cargo != null || cargoId == 0);

        if (!hasAllTargets)
        {
            pending.Add(new PendingAction{
                action = a,
                carrierId = carrierId,
                cargoId = cargoId,
                keepInPlace = keepInPlace,
                seq = seq,
                localOffset = localOffset,
                localRot = localRot,
                createdAt = Time.realtimeSinceStartup,
                nextTryAt = Time.realtimeSinceStartup + PENDING_RETRY_INTERVAL
            });
            return;
        }

        if (a == VehicleCarrierAction.Attach)
            Attach_Internal_WithData(carrier, cargo, localOffset, localRot);
        // Cargo that is no longer carried here (the host released it already) is left as it is.
        else if (a == VehicleCarrierAction.Release && cargoToCarrier.ContainsKey(cargoId))
            Release_Internal(carrier, cargo, keepInPlace);
    }

    // ───────────────── Client apply FULL STATE ──────────────
    public static void Client_ApplyFullState(int carrierId, int seq, List<VehicleCarrierStateEntry> entries)
    {
        // Client-side dedup: drop same-or-older seq.
        if (!Client_ShouldApply(carrierId, seq))
        {
            return;
        }

        var carrier = GetVehicleById(carrierId);
        // The snapshot itself is not kept; once the carrier appears, the queued entry asks the
        // server for a fresh one.
        if (carrier == null)
        {
            // Carrier entity not in world yet — queue a pending entry that asks the server for
            // its state once it arrives.
            pending.Add(new PendingAction{
                action = VehicleCarrierAction.StateRequest,
                carrierId = carrierId,
                cargoId = 0,
                keepInPlace = false,
                seq = seq,
                localOffset = Vector3.zero,
                localRot = Quaternion.identity,
                createdAt = Time.realtimeSinceStartup,
                nextTryAt = Time.realtimeSinceStartup + PENDING_RETRY_INTERVAL
            });
            return;
        }

        // Replace local list entirely with server snapshot (ordered)
        List<CargoData> old;
        // Old reverse-index entries are cleared and the list removed, but the old list stays in a
        // local so its physics snapshots can be reused.
        if (carrierCargoById.TryGetValue(carrierId, out old) && old != null)
        {
            foreach (var d in old)
                if (d != null) cargoToCarrier.Remove(d.cargoId);
        }
        carrierCargoById.Remove(carrierId);

        // A null entry list leaves the carrier with no cargo.
        if (entries == null) return;

        foreach (var e in entries)
        {
            var cargo = GetVehicleById(e.cargoId);
            // Cargo not loaded yet is queued as an Attach with the snapshot's offset.
            if (cargo == null)
            {
                pending.Add(new PendingAction{
                    action = VehicleCarrierAction.Attach,
                    carrierId = carrierId,
                    cargoId = e.cargoId,
                    keepInPlace = false,
                    seq = seq,
                    localOffset = e.localOffset,
                    localRot = e.localRot,
                    createdAt = Time.realtimeSinceStartup,
                    nextTryAt = Time.realtimeSinceStartup + PENDING_RETRY_INTERVAL
                });
                continue;
            }

            // Cargo already carried keeps the physics it had before loading; only its offset is new.
            CargoData kept = old != null ? old.FirstOrDefault(d => d != null && d.cargoId == e.cargoId) : null;
            if (kept != null) { kept.localOffset = e.localOffset; kept.localRot = e.localRot; GetOrCreateList(carrierId).Add(kept); cargoToCarrier[e.cargoId] = carrierId; continue; }
            Attach_Internal_WithData(carrier, cargo, e.localOffset, e.localRot);
        }

        // All cargo is placed once after rebuilding, in snapshot order.
        ApplyCarryTransform(carrier);
    }

    // ───────────────── Client → request state from server ──────────────
    // Client requests a full-state snapshot at most every CLIENT_STATE_REQUEST_INTERVAL
    // per carrier.
    private static void Client_RequestState(EntityVehicle carrier)
    {
        // Example: with the last request at 10.0 s, a call at 11.0 s is skipped (1.0 < 1.5) and
        // one at 11.6 s sends; the time is stored even if no connection manager exists.
        if (carrier == null || !IsClient) return;

        float now = Time.realtimeSinceStartup;
        float last;
        if (clientLastStateRequestAt.TryGetValue(carrier.entityId, out last))
        {
            if (now - last < CLIENT_STATE_REQUEST_INTERVAL) return;
        }
        clientLastStateRequestAt[carrier.entityId] = now;

        var cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
        if (cm == null) return;
        var pkg = NetPackageManager.GetPackage<NetPackageVehicleCarrierStateRequest>()
            .Setup(carrier.entityId);
        cm.SendToServer(pkg);
    }

    // ───────────────── Geometry helpers ──────────────
    private static EntityVehicle FindCarrierThatContains(EntityVehicle cargo, Vector3 nearPos)
    {
        // The first vehicle in entity-list order that is in range, has a "Carrier" box, overlaps
        // the cargo in x and z and lies within the height tolerance is returned.
        if (cargo == null) return null;

        Bounds cb;
        if (!TryGetEntityBounds(cargo, out cb)) return null;

        var entities = World?.Entities?.list;
        if (entities == null) return null;

        foreach (var e in entities)
        {
            var veh = e as EntityVehicle;
            if (veh == null || veh == cargo) continue;

            if (Vector3.Distance(veh.position, nearPos) > SEARCH_RADIUS)
                continue;

            BoxCollider box;
            if (!TryGetCarrierBox(veh, out box))
                continue;

            Bounds carrierBounds = box.bounds;

            // Compares the cargo's bounds with the carrier box bounds in x and z only; height is
            // checked separately against the box top.
            bool xzOverlap =
                cb.min.x <= carrierBounds.max.x && cb.max.x >= carrierBounds.min.x &&
                cb.min.z <= carrierBounds.max.z && cb.max.z >= carrierBounds.min.z;

            float dy = Mathf.Abs(GetLowestPointY(cargo) - carrierBounds.max.y);

            if (xzOverlap && dy <= HEIGHT_TOLERANCE) return veh;
        }
        return null;
    }

    /// <summary>
    /// Builds one box that covers every collider, inactive ones included; false when there are
    /// none.
    /// </summary>
    private static bool TryGetEntityBounds(EntityVehicle veh, out Bounds b)
    {
        var cols = veh.GetComponentsInChildren<Collider>(true);
        if (cols == null || cols.Length == 0) { b = default(Bounds); return false; }

        b = cols[0].bounds;
        for (int i = 1; i < cols.Length; i++) b.Encapsulate(cols[i].bounds);
        return true;
    }

    /// <summary>
    /// Returns float.MaxValue when the vehicle has no colliders, which then fails the height check.
    /// </summary>
    private static float GetLowestPointY(EntityVehicle veh)
    {
        float min = float.MaxValue;
        var cols = veh.GetComponentsInChildren<Collider>(true);
        foreach (var col in cols) min = Mathf.Min(min, col.bounds.min.y);
        return min;
    }

    /// <summary>
    /// Reads the local player's mounted entity through reflection, trying four member names as a
    /// property first and then as a field; any failure gives null.
    /// </summary>
    private static EntityVehicle GetPlayerMountedVehicle(EntityPlayerLocal player)
    {
        if (player == null) return null;

        if (!_attachedCached)
        {
            _attachedCached = true;
            var t = player.GetType();
            const System.Reflection.BindingFlags F =
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance;

            string[] names = { "attachedEntity", "AttachedEntity", "attachedToEntity", "AttachedToEntity" };
            for (int i = 0; i < names.Length && _piAttached == null; i++) _piAttached = t.GetProperty(names[i], F);
            for (int i = 0; i < names.Length && _fiAttached == null; i++) _fiAttached = t.GetField(names[i], F);
        }

        try
        {
            if (_piAttached != null) return _piAttached.GetValue(player, null) as EntityVehicle;
            if (_fiAttached != null) return _fiAttached.GetValue(player) as EntityVehicle;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Frees cargo from last to first with keep-in-place; cargo whose entity is gone only loses its
    /// reverse-index entry.
    /// </summary>
    private static void ReleaseAllCargo(EntityVehicle carrier)
    {
        if (carrier == null) return;
        List<CargoData> list;
        if (!carrierCargoById.TryGetValue(carrier.entityId, out list)) return;
        if (list == null || list.Count == 0) return;

        for (int i = list.Count - 1; i >= 0; i--)
        {
            CargoData d = list[i];
            if (d == null) continue;

            EntityVehicle target = GetVehicleById(d.cargoId);
            if (target == null)
            {
                cargoToCarrier.Remove(d.cargoId);
                continue;
            }

            Release_Internal(carrier, target, keepInPlace: true);
        }

        // The list is removed even if some entries could not be released.
        carrierCargoById.Remove(carrier.entityId);

        if (HasRemotePlayers)
        {
            int seq = Server_NextSeq(carrier.entityId);
            Server_BroadcastFullState(carrier.entityId);
        }
    }

    // ─────────────────────────────────────────── Frame-Reihenfolge ────────────
    // Cargo skips the vehicle's own FixedUpdate/Update and is kept frozen;
    // a carrier moves its cargo after its own update.
    [HarmonyPatch(typeof(EntityVehicle), "FixedUpdate")]
    private class Patch_FixedFollow
    {
        /// <summary>
        /// Returning false skips the vehicle's own FixedUpdate for cargo and only re-freezes it.
        /// </summary>
        private static bool Prefix(EntityVehicle __instance)
        {
            if (__instance == null) return true;
            if (!cargoToCarrier.ContainsKey(__instance.entityId)) return true; // carrier path → original
            EnforceCargoFrozenById(__instance.entityId, __instance);
            return false;
        }
        /// <summary>
        /// Runs after the carrier's own FixedUpdate, so cargo follows the carrier's pose from this
        /// step.
        /// </summary>
        private static void Postfix(EntityVehicle __instance)
        {
            if (__instance == null || World == null) return;
            if (IsCarrierWithCargo(__instance)) ApplyCarryTransform(__instance);
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "Update")]
    private class Patch_UpdateFollow
    {
        /// <summary>
        /// Cargo still runs its inner vehicle Update but skips the entity's own Update.
        /// </summary>
        private static bool Prefix(EntityVehicle __instance)
        {
            if (__instance == null) return true;
            if (!cargoToCarrier.ContainsKey(__instance.entityId)) return true;
            try { __instance.vehicle?.Update(Time.deltaTime); } catch { }
            EnforceCargoFrozenById(__instance.entityId, __instance);
            return false;
        }
        /// <summary>
        /// Same follow step after the frame Update, so rendered cargo matches the carrier's latest
        /// pose.
        /// </summary>
        private static void Postfix(EntityVehicle __instance)
        {
            if (__instance == null || World == null) return;
            if (IsCarrierWithCargo(__instance)) ApplyCarryTransform(__instance);
        }
    }

    // ─────────────────────────────────────────── Cargo-Antrieb blockiert ────────────
    // Cargo führt keine Antriebs-, Lenk-, Bewegungs- oder Kollisionslogik aus.
    [HarmonyPatch(typeof(EntityVehicle), "updateTransform")]
    private class Patch_BlockCargoTransformUpdate
    {
        /// <summary>
        /// Each blocking prefix returns false for cargo, so the original method is skipped; other
        /// vehicles run it normally.
        /// </summary>
        private static bool Prefix(EntityVehicle __instance)
        {
            if (__instance == null) return true;
            return !cargoToCarrier.ContainsKey(__instance.entityId);
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "MoveEntityHeaded")]
    private class Patch_BlockCargoMovement
    {
        private static bool Prefix(EntityVehicle __instance)
        {
            if (__instance == null) return true;
            return !cargoToCarrier.ContainsKey(__instance.entityId);
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "UpdateMotors")]
    private class Patch_BlockCargoUpdateMotors
    {
        private static bool Prefix(EntityVehicle __instance)
        {
            if (__instance == null) return true;
            return !cargoToCarrier.ContainsKey(__instance.entityId);
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "UpdateWheelsSteering")]
    private class Patch_BlockCargoWheelsSteering
    {
        private static bool Prefix(EntityVehicle __instance)
        {
            if (__instance == null) return true;
            return !cargoToCarrier.ContainsKey(__instance.entityId);
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "FixedUpdateMotors")]
    private class Patch_BlockCargoFixedUpdateMotors
    {
        private static bool Prefix(EntityVehicle __instance)
        {
            if (__instance == null) return true;
            return !cargoToCarrier.ContainsKey(__instance.entityId);
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "SetWheelsForces")]
    private class Patch_BlockCargoSetWheelsForces
    {
        private static bool Prefix(EntityVehicle __instance)
        {
            if (__instance == null) return true;
            return !cargoToCarrier.ContainsKey(__instance.entityId);
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "FixedUpdateForces")]
    private class Patch_BlockCargoFixedUpdateForces
    {
        private static bool Prefix(EntityVehicle __instance)
        {
            if (__instance == null) return true;
            return !cargoToCarrier.ContainsKey(__instance.entityId);
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "OnCollisionForward")]
    private class Patch_BlockCargoCollision
    {
        private static bool Prefix(EntityVehicle __instance)
        {
            if (__instance == null) return true;
            return !cargoToCarrier.ContainsKey(__instance.entityId);
        }
    }

    /// <summary>
    /// Wheel collision updates are skipped for cargo, since its wheels ride on the carrier.
    /// </summary>
    [HarmonyPatch(typeof(EntityVehicle), "UpdateWheelsCollision")]
    private class Patch_NoWheelCollision
    {
        private static bool Prefix(EntityVehicle __instance)
        {
            if (__instance == null) return true;
            return !cargoToCarrier.ContainsKey(__instance.entityId);
        }
    }

    // ─────────────────────────────────────────── Set via Entity.SetVehicleDriven (direkt) ────────────────────────────────────────
    [HarmonyPatch(typeof(EntityVehicle), "SetVehicleDriven")]
    private class Patch_ReleaseCarried_OnSetVehicleDriven
    {
        /// <summary>
        /// Priority 600 runs this prefix ahead of default-priority prefixes; the original method
        /// still runs afterwards.
        /// </summary>
        [HarmonyPriority(600)]
        private static void Prefix(EntityVehicle __instance)
        {
            if (__instance == null) return;

            int carrierId;
            if (!cargoToCarrier.TryGetValue(__instance.entityId, out carrierId)) return;

            // A client only asks the server to release in place and keeps the cargo until the
            // server's notify arrives.
            if (IsClient)
            {
                var pkg = NetPackageManager.GetPackage<NetPackageVehicleCarrierRequest>()
                    .Setup(VehicleCarrierAction.Release, carrierId, __instance.entityId, keepInPlace: true);
                SingletonMonoBehaviour<ConnectionManager>.Instance.SendToServer(pkg);
                return;
            }

            var carrier = GetVehicleById(carrierId);
            Release_Internal(carrier, __instance, keepInPlace: true);

            // The host releases at once and sends zero offset and identity rotation, which clients
            // do not use for a release.
            if (HasRemotePlayers)
            {
                Vector3 off0 = Vector3.zero;
                Quaternion rot0 = Quaternion.identity;
                int seq = Server_NextSeq(carrierId);
                Server_BroadcastNotify(VehicleCarrierAction.Release, carrierId, __instance.entityId, true, seq, off0, rot0);
            }
        }
    }

    // ─────────────────────────────────────────── Entity.AttachEntityToSelf löst Release aus ────────────────────────────────────────
    // Steigt der lokale Spieler in ein Cargo-Fahrzeug, wird es vom Carrier freigegeben:
    // der Client fragt beim Server an, der Server gibt selbst frei und meldet es weiter.
    [HarmonyPatch]
    public class Patch_EntityVehicle_AttachEntityToSelf_ReleaseRequest
    {
        // Apply Postfix on every AttachEntityToSelf overload, regardless of arity.
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Patches every AttachEntityToSelf overload declared on EntityVehicle, whatever its
            // parameters.
            return AccessTools.GetDeclaredMethods(typeof(EntityVehicle))
                              .Where(m => m.Name == "AttachEntityToSelf");
        }

        private static void Postfix(EntityVehicle __instance, object[] __args)
        {
            if (__instance == null || __args == null || __args.Length < 1) return;
            // Acts only when the first argument is the local player, so other entities mounting
            // cargo do not release it.
            if (!(__args[0] is EntityPlayerLocal)) return;

            int carrierId;
            if (!cargoToCarrier.TryGetValue(__instance.entityId, out carrierId)) return;

            if (IsClient)
            {
                var pkg = NetPackageManager.GetPackage<NetPackageVehicleCarrierRequest>()
                    .Setup(VehicleCarrierAction.Release, carrierId, __instance.entityId, keepInPlace: true);
                SingletonMonoBehaviour<ConnectionManager>.Instance.SendToServer(pkg);
                return;
            }

            var carrier = GetVehicleById(carrierId);
            Release_Internal(carrier, __instance, keepInPlace: true);

            if (HasRemotePlayers)
            {
                Vector3 off0 = Vector3.zero;
                Quaternion rot0 = Quaternion.identity;
                int seq = Server_NextSeq(carrierId);
                Server_BroadcastNotify(VehicleCarrierAction.Release, carrierId, __instance.entityId, true, seq, off0, rot0);
            }
        }
    }

    // ─────────────────────────────────────────── Mount re-sync ────────────────────────────────────────
    [HarmonyPatch(typeof(EntityPlayerLocal), "LateUpdate")]
    private class Patch_PlayerLateUpdate
    {
        /// <summary>
        /// Each frame: moves all carried cargo, works through the pending queue, then on a client
        /// asks for state about a carrier the player rides.
        /// </summary>
        private static void Postfix(EntityPlayerLocal __instance)
        {
            if (__instance == null || World == null) return;
            EntityVehicle carrierVeh;

            foreach (var kv in carrierCargoById)
            {
                carrierVeh = GetVehicleById(kv.Key);
                if (carrierVeh != null && kv.Value != null && kv.Value.Count > 0)
                    ApplyCarryTransform(carrierVeh);
            }

            float now = Time.realtimeSinceStartup;

            // Walks the queue backwards so RemoveAt does not skip entries.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                var pa = pending[i];
                if (pa == null) { pending.RemoveAt(i); continue; }

                if (now < pa.nextTryAt) continue;

                // An expired client action is replaced by a throttled snapshot request if the
                // carrier exists.
                if (now - pa.createdAt > PENDING_MAX_AGE && pa.action != VehicleCarrierAction.StateRequest)
                {
                    if (IsClient)
                    {
                        var staleCarrier = GetVehicleById(pa.carrierId);
                        if (staleCarrier != null) Client_RequestState(staleCarrier);
                    }
                    pending.RemoveAt(i);
                    continue;
                }

                var carrier = GetVehicleById(pa.carrierId);
                var cargo = (pa.cargoId != 0) ? GetVehicleById(pa.cargoId) : null;
                // Same target test as Client_ApplyNotify, repeated because entities may have
                // loaded since the last try.
                bool hasAllTargets = (carrier != null) &&
                    ((pa.action != VehicleCarrierAction.Attach && pa.action != VehicleCarrierAction.Release) || cargo != null || pa.cargoId == 0);

                if (hasAllTargets)
                {
                    if (pa.action == VehicleCarrierAction.Attach && cargo != null)
                        Attach_Internal_WithData(carrier, cargo, pa.localOffset, pa.localRot);
                    else if (pa.action == VehicleCarrierAction.Release && cargo != null)
                        Release_Internal(carrier, cargo, pa.keepInPlace);
                    else if (pa.action == VehicleCarrierAction.StateRequest)
                        Client_RequestState(carrier);

                    pending.RemoveAt(i);
                }
                else
                {
                    // Still missing: try again after the retry interval.
                    pa.nextTryAt = now + PENDING_RETRY_INTERVAL;
                }
            }

            if (IsClient)
            {
                var mounted = GetPlayerMountedVehicle(__instance);
                if (mounted != null && IsCarrier(mounted))
                {
                    // A carrier with no applied number has never been synced on this client, so
                    // its state is requested, throttled.
                    if (!carrierSeqClient.ContainsKey(mounted.entityId))
                        Client_RequestState(mounted);
                }
            }
        }
    }

    // ─────────────────────────────────────────── Attach on player detach ────────────────────────────────────────
    // When a player leaves a vehicle that stands on a carrier's loading zone,
    // it is attached to that carrier. The server is authoritative.
    [HarmonyPatch(typeof(EntityVehicle), "DetachEntity")]
    private class Patch_EntityVehicle_DetachEntity
    {
        /// <summary>
        /// Runs after a player leaves a vehicle; carriers themselves never become cargo.
        /// </summary>
        private static void Postfix(EntityVehicle __instance, Entity _entity)
        {
            try
            {
                if (!(_entity is EntityPlayer)) return;
                EntityVehicle cargo = __instance;
                if (cargo == null || IsCarrier(cargo)) return;

                EntityVehicle carrier = FindCarrierThatContains(cargo, cargo.position);
                if (carrier == null)
                {
                    // No carrier found locally — let the host search for one itself.
                    if (IsClient)
                    {
                        try {
                            var cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                            if (cm != null)
                            {
                                var pkg = NetPackageManager.GetPackage<NetPackageVehicleCarrierRequest>()
                                    .Setup(VehicleCarrierAction.Attach, 0, cargo.entityId, false);
                                cm.SendToServer(pkg);
                            }
                        } catch { }
                    }
                    return;
                }

                // Client: fire-and-forget attach request — server is authoritative.
                if (IsClient)
                {
                    try {
                        var cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                        if (cm != null)
                        {
                            var pkg = NetPackageManager.GetPackage<NetPackageVehicleCarrierRequest>()
                                .Setup(VehicleCarrierAction.Attach, carrier.entityId, cargo.entityId, false);
                            cm.SendToServer(pkg);
                        }
                    } catch { }
                    return;
                }

                // Server: attach, then broadcast notify and full state.
                CargoData data = BuildCargoData(carrier, cargo);
                int seq = Server_NextSeq(carrier.entityId);

                List<CargoData> list = GetOrCreateList(carrier.entityId);
                list.Add(data);
                cargoToCarrier[cargo.entityId] = carrier.entityId;
                ApplyCarryTransform(carrier);

                Server_BroadcastNotify(VehicleCarrierAction.Attach, carrier.entityId, cargo.entityId,
                    false, seq, data.localOffset, data.localRot);
                Server_BroadcastFullState(carrier.entityId);
            }
            catch (Exception ex)
            {
                Log.Out("[VehicleCarrier] DetachEntity: exception: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "Kill")]
    private class Patch_CarrierKill
    {
        /// <summary>
        /// Runs before the kill so cargo is freed while the carrier entity still exists.
        /// </summary>
        private static void Prefix(EntityVehicle __instance)
        {
            if (__instance == null) return;
            if (!IsCarrierWithCargo(__instance)) return;
            ReleaseAllCargo(__instance);
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "OnEntityUnload")]
    private class Patch_CarrierUnload
    {
        /// <summary>
        /// Unloading frees cargo too, so it does not stay frozen without a carrier to move it.
        /// </summary>
        private static void Prefix(EntityVehicle __instance)
        {
            if (__instance == null) return;
            if (!IsCarrierWithCargo(__instance)) return;
            ReleaseAllCargo(__instance);
        }
    }
}
