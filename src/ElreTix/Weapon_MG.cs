// File: mods/Weapon_MG.cs
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// Vehicle-seat machine gun logic with no instances. Tick runs the client side each frame for
    /// one muzzle: aim, input, ammo and firing. ServerHandleFire checks and resolves shots sent by
    /// remote clients. All per-muzzle data lives in the static dictionaries below.
    /// </summary>
    public static class Weapon_MG
    {
        /// <summary>
        /// Hold threshold in seconds for the ammo switch key. A press held this long or longer
        /// counts as a long press and cycles ammo. A shorter press counts as a tap and starts a
        /// manual reload. For example, a key released after 1.2 s reloads, and one held to 1.6 s
        /// switches ammo.
        /// </summary>
        private const float AMMO_SWITCH_HOLD_SECONDS = 1.5f;
/// <summary>
/// Per-muzzle state keyed by Key(vehicleId, seat). Get creates entries on first use, and only
/// ClearAll removes them. The client Tick path and the server ServerHandleFire path both read and
/// write entries through the same key scheme.
/// </summary>
private static readonly Dictionary<int, State> st = new Dictionary<int, State>();

/// <summary>
/// Mutable record for one vehicle seat. It holds the fire-rate and magazine timers, the bound item
/// used as the effect and damage context, the ammo selection, and the hold-to-switch press tracker.
/// </summary>
private class State
{
    /// <summary>
    /// Time.time at which the next shot is allowed. Tick sets it to now plus 60 / RoundsPerMinute
    /// as soon as the rate gate passes.
    /// </summary>
    public float nextShot;
    /// <summary>
    /// Shots fired since the last reload. Tick compares it with RackSize, and a manual reload, an
    /// automatic reload or a change of ammo type sets it back to 0.
    /// </summary>
    public int   shotsInRack;
    /// <summary>
    /// Time.time until which firing is blocked. Zero or any past time means the muzzle is not
    /// reloading.
    /// </summary>
    public float reloadUntil;
    /// <summary>
    /// False until the first Tick that finds a camera, and reset to false whenever the camera is
    /// lost. The false-to-true step is what lets the turret snap to the camera instantly once.
    /// </summary>
    public bool snapped;
    /// <summary>
    /// Tag set built in EnsureBoundItem. GetValue ORs it with caller tags for item, progression and
    /// buff effects, and passes it alone to the entity class effects.
    /// </summary>
    public FastTags<TagGroup.Global> tags;
    public DamageMultiplier damageMultiplier;

    /// <summary>
    /// True only after EnsureBoundItem resolved an item. The server hitscan and the
    /// single-player/host fire path both require it; the remote client path fires without it and
    /// only skips its FX raycast.
    /// </summary>
    public bool boundReady;
    /// <summary>
    /// Item name the current binding was built from. A different, non-empty active ammo name forces
    /// EnsureBoundItem to rebind.
    /// </summary>
    public string boundAmmoName;
    /// <summary>
    /// Last RackSize Tick read while the fire key was held. TryGetClientStatus reports it, and it
    /// stays 0 on a fresh state until the key is first held.
    /// </summary>
    public int rackSizeLast;

    // Initialized to real defaults (never null)
    public ItemValue boundItemValue = ItemValue.None.Clone();

    public EnumDamageTypes damageType = EnumDamageTypes.Piercing;
    public string material = "bullet";
    /// <summary>
    /// Sentinel that differs from every seat index and from -1 ("not seated"). Because of it, the
    /// first Tick always sees a seat change and stops any leftover spin sounds for the vehicle.
    /// </summary>
    public int lastLocalSeat = -999;
    /// <summary>
    /// Position in GetAmmoList for this seat. GetCurrentAmmoName clamps it, auto-advances it when
    /// the selected ammo runs out, and TrySwitchAmmo cycles it.
    /// </summary>
    public int ammoIndex;
    /// <summary>
    /// Time.time when the switch key went down, or -1 while no press is being tracked.
    /// </summary>
    public float ammoSwitchHoldStart = -1f;
    /// <summary>
    /// Cooldown end for ammo switching. TrySwitchAmmo ignores calls made less than 0.15 s after the
    /// previous switch.
    /// </summary>
    public float nextAmmoSwitchTime;
    /// <summary>
    /// Selected ammo name cached for the HUD. Tick rewrites it every frame, and ClientAmmoAck or
    /// ServerHandleFire also set it.
    /// </summary>
    public string lastAmmoName;
    /// <summary>
    /// Bag count of the selected ammo, recomputed from the local player's bag by Tick, by
    /// ClientAmmoAck and after each shot.
    /// </summary>
    public int lastAmmoCount;
    /// <summary>
    /// Resolved item value of the selected ammo, or ItemValue.None. ApplyDamage prefers it over the
    /// bound item as the damage and effect source.
    /// </summary>
    public ItemValue lastAmmoIv = ItemValue.None.Clone();
    /// <summary>
    /// Incremented once per shot attempt that passes the spin, reload and rate gates. The remote
    /// client sends it with each fire packet, and the server drops packets that do not increase it
    /// within a short window.
    /// </summary>
    public int fireSeq;

    /// <summary>
    /// Set once the hold crosses the threshold during a press. It makes the ammo switch fire only
    /// once per press and stops the following release from also triggering a reload.
    /// </summary>
    public bool ammoSwitchLongTriggered;
}

        // Shooter(pid) -> last fireSeq (server-side anti-replay)
        private static readonly Dictionary<int, int> lastSeqByShooterSeat = new Dictionary<int, int>();
        // Shooter(pid) -> last accepted packet time (used to recover from seq/client restarts)
        private static readonly Dictionary<int, float> lastSeqTimeByShooterSeat = new Dictionary<int, float>();

        /// <summary>
        /// Drops every muzzle state and all server sequence history, swallowing any exception. The
        /// next Tick rebuilds defaults: full rack, not reloading, ammo index 0, unbound. On the
        /// server, the next fire packet from any shooter then takes the no-history path and is
        /// accepted whatever its sequence number.
        /// </summary>
        public static void ClearAll()
        {
            try
            {
                // Reset client-side per-vehicle muzzle/timing state that can otherwise become
                // permanently frozen (reloading / spinning / shooting) after teleports,
                // unloads, or exit/re-entry transitions.
                st.Clear();
                // Clearing the sequence history together with the states keeps the two from
                // disagreeing after teleports or re-entry. A stale high sequence value would
                // otherwise block a restarted client until the time window expired.
                lastSeqByShooterSeat.Clear();
                lastSeqTimeByShooterSeat.Clear();
	                // Clear reusable raycast bonus dictionary to avoid unbounded growth
	                _emptyBonuses.Clear();
            }
            catch { }
        }
        /// <summary>
        /// Packs a vehicle id and a seat into one int. For example, vehicle 42, seat 1 gives 42001.
        /// Different pairs map to different keys only while the seat stays within 0..999.
        /// </summary>
        private static int Key(int vehicleId, int seat) => (vehicleId * 1000) + seat;
	        // Shooter + vehicle + seat key for anti-replay.
	        private static int SeqKey(int playerId, int vehicleId, int seat) => (playerId * 1000000) + (vehicleId * 1000) + seat;

/// <summary>
/// Returns the stored state, or creates, stores and returns a new one, also replacing a stored
/// null. It never returns null, so callers use the result without checks. Even read-only queries
/// such as the HUD status calls create entries this way.
/// </summary>
private static State Get(int vehicleId, int seat)
{
    int key = Key(vehicleId, seat);
    if (!st.TryGetValue(key, out State s) || s == null)
        st[key] = s = new State();
    return s;
}

        /// <summary>
        /// Returns the seat index the local player occupies in the given vehicle, or -1 if the
        /// player is attached to nothing or to another entity. It tries FindAttachSlot first, then
        /// scans the vehicle's attach slots. Any exception along the way is logged and treated as
        /// "not seated here".
        /// </summary>
        private static int GetLocalSeatForVehicle(EntityPlayerLocal lp, int vehicleId)
        {
            if (lp == null)
                return -1;
            Entity atEnt = lp.AttachedToEntity;
            // The attachment check is by entity id, so being attached to a different entity gives
            // -1 even when the requested vehicle exists.
            if (atEnt == null || atEnt.entityId != vehicleId)
                return -1;

            // Treat FindAttachSlot failures as "not slotted here".
            int slot = -1;
            try
            {
                // FindAttachSlot is expected to return a non-negative seat index when attached.
                slot = atEnt.FindAttachSlot(lp);
            }
            catch (Exception e)
            {
                slot = -1;
                try { Log.Warning($"[Weapon_MG] FindAttachSlot failed: {e}"); } catch { }
            }
            // A negative slot from FindAttachSlot, thrown or returned, falls through to the slot
            // scan below rather than ending the search.
            if (slot >= 0)
                return slot;

            // Fallback: locate our entity in the vehicle's attached list.
            EntityVehicle ev = atEnt as EntityVehicle;
            if (ev != null)
            {
                int maxCount = 0;
                try { maxCount = ev.GetAttachMaxCount(); } catch (Exception e) { maxCount = 0; try { Log.Warning($"[Weapon_MG] GetAttachMaxCount failed: {e}"); } catch {} }
                // Linear scan of every attach slot, where the first slot holding our entity id
                // wins. If GetAttachMaxCount failed, maxCount is 0, the loop is skipped and the
                // method returns -1.
                for (int i = 0; i < maxCount; i++)
                {
                    Entity att = null;
                    try { att = ev.GetAttached(i); } catch (Exception e) { att = null; try { Log.Warning($"[Weapon_MG] GetAttached failed: {e}"); } catch { } }
                    if (att != null && att.entityId == lp.entityId)
                        return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reports the ammo name and count that Tick or ClientAmmoAck last cached; it never reads
        /// the bag itself. With no world or no local player, it returns false with "" and 0. Note
        /// that Get creates a state entry if this seat had none.
        /// </summary>
        public static bool TryGetClientAmmoInfo(int vehicleId, int seat, out string ammoName, out int ammoCount)
        {
            ammoName = "";
            ammoCount = 0;
            World world = GameManager.Instance?.World;
            if (world == null)
                return false;
            EntityPlayerLocal lp = world.GetPrimaryPlayer();
            if (lp == null)
                return false;

            State s = Get(vehicleId, seat);
            ammoName = s.lastAmmoName ?? "";

            // ammoCount should mirror what the server updated via ClientAmmoAck.
            ammoCount = s.lastAmmoCount;
            // True exactly when a name is cached, so a selected but exhausted ammo type still
            // returns true with a count of 0.
            return !string.IsNullOrEmpty(ammoName);
        }

        /// <summary>
        /// Magazine status for the HUD, read entirely from cached state. The reload fields are
        /// filled before the rack check, so they are valid even when the method returns false.
        /// </summary>
        public static bool TryGetClientStatus(int vehicleId, int seat, out int rackRemaining, out int rackSize, out bool reloading, out float reloadLeft)
{
    rackRemaining = 0;
    rackSize = 0;
    reloading = false;
    reloadLeft = 0f;

    State s = Get(vehicleId, seat);

    rackSize = s.rackSizeLast;
    // For example, reloadUntil 10.0 at Time.time 8.5 reports reloading with 1.5 s left; at 10.0 or
    // later it reports not reloading and 0.
    reloading = Time.time < s.reloadUntil;
    reloadLeft = reloading ? Mathf.Max(0f, s.reloadUntil - Time.time) : 0f;

    // If reload is disabled (RackSize <= 0 or effectively infinite), don't report a magazine count.
    if (rackSize <= 0 || rackSize >= 999999)
        return false;

    // For example, rack size 30 with 12 shots fired reports 18. Mathf.Max keeps the value at 0 if
    // shotsInRack ever exceeds the rack size.
    rackRemaining = Mathf.Max(0, rackSize - s.shotsInRack);
    return true;
}

 /// <summary>
 /// Per-frame client driver for one muzzle. The order is: camera check, turret rotation and net
 /// sync, input and ammo switch, ammo cache refresh, spin and recoil, aim point and laser, then the
 /// fire gates (spin, held, reload, rate) and finally one shot. A remote client sends the shot to
 /// the server; single-player or host resolves it locally.
 /// </summary>
 public static void Tick(int vehicleId, Transform vehicleTr, int seat, VW_SeatConfig seatCfg)
 {
     World world = GameManager.Instance?.World;
     if (world == null) return;

     Entity vehicleEnt = world.GetEntity(vehicleId);
     if (vehicleEnt == null) return;

     EntityPlayerLocal lp = world.GetPrimaryPlayer();
     if (lp == null) return;

     State s = Get(vehicleId, seat);

     // If camera is off, hide both mesh + light
     Transform camT = GetCameraTransform(lp);
     // With no camera, clearing snapped makes the next tick with a camera snap the turret
     // instantly. The laser and spin sound are stopped so they do not linger while the muzzle is
     // not driven.
     if (camT == null)
     {
         s.snapped = false;
         WeaponLaser.Hide(vehicleId, seat);
         WeaponSpin.StopSeatSound(vehicleId, seat);
         return;
     }

     string muzzle = seatCfg.GetString("MuzzleNode", "mg_muzzle");
     // If the configured muzzle node is missing, the vehicle root serves as both shot origin and
     // laser start.
     Transform muzzleTr = GM_Hardpoints.FindNode(vehicleTr, muzzle) ?? vehicleTr;

     // Detect entering a gunner view: allow instant snap on first tick.
     bool snapIfStale = !s.snapped;
     s.snapped = true;

     // Rotate turret to follow the seat camera, with optional MG-style auto-centering.
     // Instant snap is only allowed when a gunner cam is first entered.
     {
         float finalYaw;
         float finalPitch;
         // Turret angles are passed to the network sync only when the rotation helper reports
         // success; otherwise nothing is sent this frame.
         if (WeaponTurretRotation.TickFollowSeatCameraAndGetAngles(vehicleId, seat, vehicleTr, seatCfg, camT, out finalYaw, out finalPitch, snapIfStale, false))
         {
             VehicleTurretNetSync.TickSendIfNeeded(vehicleId, seat, finalYaw, finalPitch);
         }
     }

     // Spin control reacts to fire input and local seat ownership.
     string veh = (vehicleEnt as EntityVehicle)?.EntityClass?.entityClassName ?? "veh";

     // Per-vehicle keybind overrides the seat key.
     KeyCode seatAttackKey = seatCfg.GetKey("Key", KeyCode.Mouse0);
     // Lookup order for the fire key: vehicle keybind "Key", then the seat's "Key", then the left
     // mouse button. The pad key is an extra alternative, and either key counts as held.
     KeyCode attackKey = VehicleKeybinds.GetKey(veh, -1, "Key", seatAttackKey);

     // Optional keypad alternate
     KeyCode attackKeyPad = VehicleKeybinds.GetKey(veh, -1, "Key_Pad", KeyCode.None);
     // held is true on every frame the key is down, so sustained fire is limited by the nextShot
     // interval, not by key presses.
     bool held = Input.GetKey(attackKey) || (attackKeyPad != KeyCode.None && Input.GetKey(attackKeyPad));

     // Long press switches ammo, short tap reloads.
     HandleAmmoSwitch(vehicleId, seat, vehicleEnt, lp, seatCfg, s);

     // Pull item value for currently selected ammo (and update current selected ammo name)
     string activeAmmoName = GetCurrentAmmoName(lp, seatCfg, s);
     // Rewritten every frame from local selection, so this overrides whatever ClientAmmoAck stored
     // on the next tick.
     s.lastAmmoName = activeAmmoName;
     s.lastAmmoCount = GetAmmoCount(lp, activeAmmoName);

     // Resolve and cache the selected ammo item value (used for instant hitscan damage).
     try
     {
         ItemValue av = GM_Utils.ResolveItemValue(activeAmmoName);
         // An unresolvable name, or one with type 0 or less, caches ItemValue.None. ApplyDamage
         // then treats the ammo as absent and uses the weapon-multiplier path.
         s.lastAmmoIv = (av != null && av.type > 0) ? av.Clone() : ItemValue.None;
     }
     catch
     {
         s.lastAmmoIv = ItemValue.None;
     }

     // Stop spin loop when detaching/reattaching/seat switching leaves this muzzle stale.
     int localSeat = GetLocalSeatForVehicle(lp, vehicleId);
     bool localSeatOk = (localSeat == seat);
     // Any change of local seat, including to or from -1, stops spin for the whole vehicle
     // (StopAllForVehicle is called with 16). Otherwise a spin loop started from a previous seat
     // would keep running.
     if (localSeat != s.lastLocalSeat)
     {
         WeaponSpin.StopAllForVehicle(vehicleId, 16);
         s.lastLocalSeat = localSeat;
     }

     // Pass localSeatOk so muzzles other than the local seat's never treat the fire key as
     // "driver present".
     float spin = WeaponSpin.Tick(vehicleId, seat, seatCfg, vehicleTr, held, localSeatOk);
     WeaponRecoil.Tick(seatCfg, vehicleTr, vehicleId, seat);

     // Damage range is floored at 5 and defaults to 220. AimRange below is separate, floored at 10
     // and defaulting to 800, and only shapes the aim point and laser.
     float range = Mathf.Max(5f, seatCfg.GetFloat("Range", 220f));
     string sndFire = seatCfg.GetString("SndFire", "");

     // Ray-based aiming from camera forward.
     int physicsMask = -2097153;
     float aimRange = Mathf.Max(10f, seatCfg.GetFloat("AimRange", 800f));
     // The aim point is in scene coordinates, like camT.position. Origin.position is added before
     // the shot to convert it to world coordinates.
     Vector3 aimPoint = ResolveAimPoint(camT, vehicleTr, aimRange, physicsMask);

     // Beam goes from either the configured muzzle (far forward on the barrel) or the turret base.
     WeaponLaser.Tick(vehicleId, seat, seatCfg, muzzleTr, aimPoint, physicsMask, range);

     // Fire input
     float minSpinToFire = Mathf.Clamp01(seatCfg.GetFloat("SpinMinToFire", 0f));
     // Spin gate. For example, with SpinMinToFire 0.5 and a current spin of 0.3, holding the key
     // fires nothing yet. A value of 0 disables the gate.
     if (held && minSpinToFire > 0f && spin < minSpinToFire)
         return;

     if (!held)
         return;

     // The binding is refreshed only while the key is held, so a change of ammo name rebinds on
     // the next held frame.
     EnsureBoundItem(seatCfg, lp, s, activeAmmoName);

     // The rpm floor of 60 caps the interval at 1 s. The default 720 rpm gives 60 / 720 ≈ 0.083 s
     // between shots.
     float rpm = Mathf.Max(60f, seatCfg.GetFloat("RoundsPerMinute", 720f));
     float interval = 60f / rpm;

     // RackSize values below 1 are raised to 1. The default 999999 is treated as unlimited: no
     // automatic reload below, and no magazine count in TryGetClientStatus.
     int rackSize = Math.Max(1, seatCfg.GetInt("RackSize", 999999)); // default basically infinite
     s.rackSizeLast = rackSize;
     float reloadTime = Math.Max(0f, seatCfg.GetFloat("ReloadTime", 0f));
     string sndReload = seatCfg.GetString("SndReload", "");

     if (Time.time < s.reloadUntil)
         return;

     // When the rack is spent, the counter resets. With a ReloadTime, a reload is scheduled and
     // this frame ends. With ReloadTime 0, the rack refills instantly and firing continues in this
     // same frame.
     if (rackSize < 999999 && s.shotsInRack >= rackSize)
     {
         s.shotsInRack = 0;
         if (reloadTime > 0f)
         {
             s.reloadUntil = Time.time + reloadTime;
             if (!string.IsNullOrEmpty(sndReload))
             {
                 try { Patch_FlightGearSound.WeaponSoundPending = true; vehicleEnt.PlayOneShot(sndReload); } catch { }
             }
             return;
         }
     }

     // nextShot is advanced before the ammo and hit checks, so a shot rejected later still uses up
     // one interval.
     if (Time.time < s.nextShot)
         return;

     s.nextShot = Time.time + interval;

     string active = s.lastAmmoName ?? "";
     if (string.IsNullOrEmpty(active))
         return;

     // Convert both ends from scene to world coordinates before building the direction. A
     // degenerate direction, when the aim point coincides with the muzzle, falls back to the
     // camera forward.
     Vector3 originLocal = muzzleTr.position;
     Vector3 originW = originLocal + Origin.position;
     Vector3 aimPointW = aimPoint + Origin.position;
     Vector3 dirW = (aimPointW - originW);
     if (dirW.sqrMagnitude < 0.000001f)
         dirW = camT.forward;
     dirW.Normalize();

     // Remove any vehicle collider intersections from the ray start to avoid self-hits.
     originW = SkipVehicleColliders(originW, dirW, vehicleTr);

     // Spread
     float spreadH = Mathf.Max(0f, seatCfg.GetFloat("SpreadDegreesHorizontal", 1f));
     float spreadV = Mathf.Max(0f, seatCfg.GetFloat("SpreadDegreesVertical", 1f));
     // Spread is uniform within ±spreadH degrees of yaw and ±spreadV degrees of pitch, applied as
     // Quaternion.Euler(pitch, yaw, 0) to the direction. The defaults allow up to 1° on each axis;
     // 0 on both leaves the direction exact.
     if (spreadH > 0f || spreadV > 0f)
     {
         float yaw = UnityEngine.Random.Range(-spreadH, spreadH);
         float pitch = UnityEngine.Random.Range(-spreadV, spreadV);
         dirW = (Quaternion.Euler(pitch, yaw, 0f) * dirW).normalized;
     }

     // Fire a sequence id so the server can validate / deduplicate.
     // This must be stateful, otherwise the same seq can be accepted multiple times.
     s.fireSeq++;

	        // A remote client checks ammo, runs a zero-damage FX raycast, decrements its own bag
	        // and sends the shot; the server applies the damage. Single-player or host checks
	        // binding and ammo, applies damage locally, decrements ammo and broadcasts FX.
	        bool isMp = world.IsRemote();
	        if (isMp)
	        {
	            // MP: client decrements ammo and sends the shot to the server.
	            ItemValue ammoIv = GM_Utils.ResolveItemValue(active);
	            if (ammoIv == null || ammoIv.type <= 0) return;
	            int have = 0;
	            try { have = lp.bag.GetItemCount(ammoIv, -1, -1, true); } catch { }
	            if (have < 1)
	                return;

	            // The FX-only hitscan runs only with a binding. It returns true when the ray meets
	            // this vehicle or one of its passengers, and the shot is then dropped before any
	            // ammo is spent or a packet is sent.
	            if (s.boundReady)
	            {
	                bool hit = PerformLocalHitscanFxOnly(world, lp, s, seatCfg, vehicleId, originW, dirW, range);
	                if (hit)
	                {
	                    // Own vehicle or one of its passengers is in the line of fire.
	                    return;
	                }
	            }

	            // The client decrements its own bag. ServerHandleFire never touches ammo, so this
	            // is the only place a remote shooter pays for a shot.
	            lp.bag.DecItem(ammoIv, 1, false);
	            s.lastAmmoCount = GetAmmoCount(lp, active);
	            var pkg = NetPackageManager.GetPackage<NetPackageVehicleMGFire>()
	                .Setup(vehicleId, seat, originW, dirW, s.fireSeq, active);
	            SingletonMonoBehaviour<ConnectionManager>.Instance.SendToServer(pkg);

	            // Non-raycast feedback for the shooter only.
	            PlayFireEffects(seatCfg, vehicleTr, vehicleEnt, sndFire, seat);
	            // The rack counter advances only after the packet is sent, so shots dropped by
	            // ammo or self-hit checks do not bring the reload closer.
	            s.shotsInRack++;
	        }
	        else
	        {
	            // SP / host: local hitscan and ammo decrement.
	            ItemValue ammoIv = GM_Utils.ResolveItemValue(active);
	            // Unlike the remote path, single-player or host refuses to fire without a binding,
	            // since damage comes from the bound item context.
	            if (ammoIv == null || ammoIv == ItemValue.None || ammoIv.type <= 0) return;
	            if (!s.boundReady) return;

	            int have = 0;
	            try { have = lp.bag.GetItemCount(ammoIv, -1, -1, true); } catch { have = 0; }

	            int consume = 1;
	            if (have < consume) return;

	            // Damage is applied before ammo is decremented. A true result means the ray met
	            // this vehicle or a passenger, and the shot ends without consuming ammo or rack.
	            bool hit2 = PerformLocalHitscan(world, lp, s, seatCfg, vehicleId, originW, dirW, range);
	            if (hit2)
	                return;

	            lp.bag.DecItem(ammoIv, consume, false);
	            s.lastAmmoCount = GetAmmoCount(lp, active);
	            PlayFireEffects(seatCfg, vehicleTr, vehicleEnt, sndFire, seat);
	            s.shotsInRack++;

	            // Host: broadcast the shot FX to remote clients.
	            try
	            {
	                ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
	                // Only the authoritative side broadcasts. The FX packet carries origin and
	                // direction, so remote clients can draw the shot, and it passes the shooter's
	                // id to SendPackage.
	                if (cm != null && cm.IsServer)
	                {
	                    int shooterId = lp != null ? lp.entityId : -1;
	                    var fxPkg = NetPackageManager.GetPackage<NetPackageVehicleMGFireFX>()
	                        .Setup(vehicleId, seat, originW, dirW);
	                    cm.SendPackage(fxPkg, false, -1, shooterId, vehicleId, null, 75, false);
	                }
	            }
	            catch { }
	        }
    }

        /// <summary>Client: server confirmed/adjusted ammo selection for a vehicle MG.</summary>
        public static void ClientAmmoAck(int vehicleId, int seat, string ammoName)
        {
            try
            {
                World world = GameManager.Instance?.World;
                if (world == null) return;
                EntityPlayerLocal lp = world.GetPrimaryPlayer();
                if (lp == null) return;

                // A null name keeps the previous selection. The count is always recomputed from
                // the local bag rather than taken from the server.
                State s = Get(vehicleId, seat);
                s.lastAmmoName = ammoName ?? s.lastAmmoName;
                s.lastAmmoCount = GetAmmoCount(lp, s.lastAmmoName ?? "");
            }
            catch { }
        }
        /// <summary>
        /// Server authority for a remote client's shot. It resolves the shooter and vehicle, finds
        /// the seat the shooter really occupies and loads that seat's config. It then checks the
        /// sequence number and ammo list, binds the item, sends an ammo ack, broadcasts FX and runs
        /// a damaging hitscan. Every failed check returns silently, and ammo is never decremented
        /// here.
        /// </summary>
        public static void ServerHandleFire(World world, int vehicleId, int seat, Vector3 originW, Vector3 dirW, int fireSeq, string ammoName, ClientInfo sender)
{
    // Runs only on the authoritative world with a known sender; a remote world or a missing sender
    // drops the packet.
    if (world == null || world.IsRemote() || sender == null) 
        return;

    EntityPlayer shooter = world.GetEntity(sender.entityId) as EntityPlayer;
    if (shooter == null) 
        return;

    EntityVehicle vehicleEnt = world.GetEntity(vehicleId) as EntityVehicle;
    if (vehicleEnt == null) 
        return;

    // Find which seat the shooter player is actually attached to.
    int resolvedSeat = -1;
    // The seat comes from the shooter's actual attachment, and the packet's seat is only a
    // fallback when the scan finds nothing.
    try
    {
        int maxCount = vehicleEnt.GetAttachMaxCount();
        for (int ai = 0; ai < maxCount; ai++)
        {
            Entity att = vehicleEnt.GetAttached(ai);
            if (att != null && att.entityId == shooter.entityId)
            {
                resolvedSeat = ai;
                break;
            }
        }
    }
    catch { resolvedSeat = -1; }

    int serverSeat = resolvedSeat >= 0 ? resolvedSeat : seat;

    // Confirms the chosen slot holds the shooter. If the first scan threw, the scan is retried
    // before the final fallback.
    Entity mgEnt = vehicleEnt.GetAttached(serverSeat);
    if (mgEnt == null || mgEnt.entityId != shooter.entityId)
    {
        // Fallback: find our entity anywhere in the vehicle attached array.
        int foundAt = -1;
        try
        {
            int maxCount = vehicleEnt.GetAttachMaxCount();
            for (int ai = 0; ai < maxCount; ai++)
            {
                Entity att = vehicleEnt.GetAttached(ai);
                if (att != null && att.entityId == shooter.entityId)
                {
                    foundAt = ai;
                    break;
                }
            }
        }
        catch { foundAt = -1; }

        if (foundAt >= 0)
        {
            serverSeat = foundAt;
            mgEnt = vehicleEnt.GetAttached(serverSeat);
        }
        else
        {
            // Final fallback: use the packet seat (clamped) only if the shooter occupies it.
            try
            {
                // Clamps the packet seat into range. For example, seat 7 on a four-slot vehicle
                // becomes 3, and -2 becomes 0. The shot is processed only if the shooter occupies
                // that slot.
                int maxCount = Mathf.Max(1, vehicleEnt.GetAttachMaxCount());
                serverSeat = Mathf.Clamp(seat, 0, maxCount - 1);
            }
            catch
            {
                serverSeat = Mathf.Max(0, seat);
            }

            try { mgEnt = vehicleEnt.GetAttached(serverSeat); } catch { mgEnt = null; }
            if (mgEnt == null || mgEnt.entityId != shooter.entityId)
                return;
        }
    }

    // Resolve seat config from VW_SeatN
    if (!TryGetSeatCfg(vehicleEnt, serverSeat, out VW_SeatConfig seatCfg)) 
        return;

    // Anti-replay: ensure fire seq is increasing per (shooter,vehicle,seat).
    int sKey = SeqKey(shooter.entityId, vehicleId, serverSeat);
    if (lastSeqByShooterSeat.TryGetValue(sKey, out int lastSeq))
    {
        // A non-increasing sequence is accepted only if it is 4 or less, trails the last by more
        // than 256, or arrives more than 2.5 s after the last accepted packet. For example, after
        // 500: 3 is accepted, 200 is accepted, and 499 one second later is dropped.
        if (fireSeq <= lastSeq)
        {
            // If the client restarted / re-attached, sequence numbers often reset to 1.
            // That is fine if it's far ahead in *time* (e.g., after a long pause).
            // Only drop as replay if it's close-in-time to the last accepted packet.
            bool tooSlowToBeReplay = true;
            try
            {
                if (lastSeqTimeByShooterSeat.TryGetValue(sKey, out float lastT))
                {
                    // If we've already processed a packet "long ago" in server-time, assume this
                    // is a client re-sync (ex: new process/flow start) and accept it.
                    if (lastT <= 0f)
                        tooSlowToBeReplay = true;
                    else
                        tooSlowToBeReplay = (Time.time - lastT) > 2.5f;
                }
                else
                {
                    tooSlowToBeReplay = true;
                }
            }
            catch
            {
                tooSlowToBeReplay = true;
            }

            bool clientStartWindow = (fireSeq <= 4 || (lastSeq - fireSeq) > 256) || tooSlowToBeReplay;
            if (clientStartWindow)
            {
                // Storing fireSeq - 1 only lets the packet through. The assignment just below
                // overwrites it with fireSeq, so the new baseline is this packet's number.
                lastSeqByShooterSeat[sKey] = fireSeq - 1;
            }
            else
            {
                return;
            }
        }
    }

    // Recorded before the ammo and binding checks, so a packet rejected later still advances the
    // baseline and the timestamp.
    lastSeqByShooterSeat[sKey] = fireSeq;
    lastSeqTimeByShooterSeat[sKey] = Time.time;

    // Only ammo listed for this seat may be fired from it.
    string[] seatAmmo = GetAmmoList(seatCfg);
    // Case-insensitive match against the seat's ammo list. A seat with neither AmmoItems nor
    // AmmoItem configured rejects every shot.
    if (string.IsNullOrEmpty(ammoName) || Array.FindIndex(seatAmmo, a => a.Equals(ammoName, StringComparison.OrdinalIgnoreCase)) < 0)
        return;

    State s = Get(vehicleId, serverSeat);
    // Binds by the packet's ammo name. If the state was bound to another ammo, the binding is
    // rebuilt, and a failure leaves boundReady false.
    EnsureBoundItem(seatCfg, shooter, s, activeAmmoName: ammoName);

    // Resolve and cache ammo from packet.
    string chosenAmmo = ammoName;
    try { s.lastAmmoName = chosenAmmo ?? s.lastAmmoName; } catch { }
    if (string.IsNullOrEmpty(chosenAmmo)) 
        return;

    ItemValue chosenAmmoIv = GM_Utils.ResolveItemValue(chosenAmmo);
    if (chosenAmmoIv == null || chosenAmmoIv.type <= 0) 
    {
        return;
    }

    // Caches the ammo item so ApplyDamage uses the packet's ammo, and any GM_MG damage properties
    // it defines, for this shot.
    try { s.lastAmmoIv = chosenAmmoIv.Clone(); } catch { s.lastAmmoIv = chosenAmmoIv; }

    // Tell the shooter our authoritative chosen ammo type so the client bag/HUD cannot drift.
    try
    {
        // The ack carries the server-chosen ammo name and a count of 0; no count is computed here,
        // since the server does not track the shooter's ammo.
        var ack = NetPackageManager.GetPackage<NetPackageVehicleMGAmmoAck>()
            .Setup(vehicleId, serverSeat, chosenAmmo, 0); // the server takes no ammo (see below)
        sender.SendPackage(ack);
    }
    catch { }

    // Always broadcast FX to other clients.
    try
    {
        ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
        if (cm != null && cm.IsServer)
        {
            var fxPkg = NetPackageManager.GetPackage<NetPackageVehicleMGFireFX>()
                .Setup(vehicleId, serverSeat, originW, dirW);
            // FX goes to other clients through the connection manager with the sender's entity id,
            // before the binding check, so a shot dropped below for lack of binding is still
            // shown.
            cm.SendPackage(fxPkg, false, -1, sender.entityId, vehicleId, null, 75, false);
        }
    }
    catch { }

    // Listen server: play the remote shooter's shot FX for the host as well.
    try
    {
        // On a non-dedicated authoritative world (a listen host), the host also renders the remote
        // shooter's shot locally.
        bool spLocal = !GameManager.IsDedicatedServer && world != null && !world.IsRemote();
        if (spLocal)
        {
            VehicleRemoteFx.MarkMGFire(vehicleId, serverSeat, Time.time, originW, dirW);
            VehicleRemoteFx.PlayMGShotFx(world, vehicleId, serverSeat, originW, dirW);
        }
    }
    catch { }

    // Server does not decrement ammo - the client owns that state.

    // If the mod isn't bound, we can't reliably raycast from the same weapon context.
    // Drop the shot rather than do a weird fallback.
    if (!s.boundReady)
        return;

    float range = Mathf.Max(5f, seatCfg.GetFloat("Range", 220f));
    // A zero direction is dropped here. The client replaces such a direction with the camera
    // forward before sending, so this only catches malformed packets.
    if (dirW.sqrMagnitude < 0.000001f) return;
    dirW.Normalize();

    // Remove any vehicle collider intersections from the ray start to avoid self-hits.
    originW = SkipVehicleColliders(originW, dirW, vehicleEnt.transform);

    // Damage is resolved with the server's own raycast from the packet origin and direction,
    // shifted past vehicle colliders using the server-side vehicle transform.
    PerformServerHitscan(world, shooter, s, seatCfg, vehicleId, originW, dirW, range);
}

/// <summary>
/// Same ray and target resolution as PerformLocalHitscan, but Hit is called with zero block and
/// entity damage so only impact effects play. It returns true only when the ray meets this vehicle
/// or one of its passengers. A miss, an out-of-range hit, any other target or an exception returns
/// false.
/// </summary>
private static bool PerformLocalHitscanFxOnly(World world, EntityPlayerLocal lp, State s, VW_SeatConfig seatCfg, int vehicleId, Vector3 originW, Vector3 dirW, float range)
{
    // The event context is primed before the raycast so that even a miss event carries the bound
    // item. The seed is the low byte of the item's seed.
    lp.MinEventContext.ItemValue = s.boundItemValue;
    lp.MinEventContext.StartPosition = lp.GetPosition();
    lp.MinEventContext.Seed = (byte)s.boundItemValue.Seed;

    try
    {
        // 1. Raycast voxel
        Ray ray = new Ray(originW, dirW);
        // HitmaskOverride defaults to 8 and is passed to Voxel.Raycast together with the fixed
        // layer constant.
        int hitMask = seatCfg.GetInt("HitmaskOverride", 8);
        bool didHitVoxel = Voxel.Raycast(world, ray, range, -538750997, hitMask, 0f);
        
        if (!didHitVoxel)
        {
            lp.MinEventContext.ItemValue = s.boundItemValue;
            lp.FireEvent(MinEventTypes.onSelfPrimaryActionRayMiss, false);
            return false;
        }

        WorldRayHitInfo hitInfo = Voxel.voxelRayHitInfo.Clone();
        // The hit distance is re-checked with squared values. For example, range 220 gives a limit
        // of 48400, and anything farther counts as no hit.
        if (hitInfo.hit.distanceSq > range * range) 
            return false;

        lp.MinEventContext.Position = hitInfo.hit.pos;

        BlockValue blockHit = BlockValue.Air;
        EntityAlive entityHit = null;

        // A hit counts as an entity when its tag starts with "E_" (case-insensitive) or when
        // FindHitEntityNoTagCheck returns an EntityAlive. The entity lookup is repeated below to
        // get the entity itself.
        bool isEntityTag = !string.IsNullOrEmpty(hitInfo.tag) && hitInfo.tag.StartsWith("E_", StringComparison.OrdinalIgnoreCase);
        if (!isEntityTag)
        {
            string tagName;
            try
            {
                isEntityTag = ItemActionAttack.FindHitEntityNoTagCheck(hitInfo, out tagName) as EntityAlive != null;
            }
            catch
            {
                isEntityTag = false;
            }
        }

        // 2. Resolve entity/block
        if (isEntityTag)
        {
            // Direct entity hit
            string tagName;
            entityHit = ItemActionAttack.FindHitEntityNoTagCheck(hitInfo, out tagName) as EntityAlive;
            // Own vehicle and passengers are compared by entity id. A miss event is fired and true
            // is returned, so the caller abandons the shot.
            if (entityHit != null && entityHit.entityId == vehicleId) 
            {
                // Own vehicle hit
                lp.MinEventContext.ItemValue = s.boundItemValue;
                lp.FireEvent(MinEventTypes.onSelfPrimaryActionRayMiss, false);
                return true;
            }
            if (entityHit != null && IsPassengerOfVehicle(world, entityHit.entityId, vehicleId)) 
            {
                // Hit a passenger in the vehicle
                lp.MinEventContext.ItemValue = s.boundItemValue;
                lp.FireEvent(MinEventTypes.onSelfPrimaryActionRayMiss, false);
                return true;
            }
            if (entityHit != null) 
            {
                lp.MinEventContext.Other = entityHit;
            }
        }
        // Also reached when the tag suggested an entity but no EntityAlive was found; the hit is
        // then treated as a block.
        if (entityHit == null)
        {
            // Block hit
            blockHit = ItemActionAttack.GetBlockHit(world, hitInfo);
            lp.MinEventContext.BlockValue = blockHit;
        }

        // 3. Zero-damage hit for local impact FX
        var attackInfo = new ItemActionAttack.AttackHitInfo() { isCriticalHit = false, WeaponTypeTag = ItemActionAttack.RangedTag };
        _emptyBonuses.Clear();
        // The bonus dictionary is cleared before reuse because it is a single shared static
        // instance.
        ItemActionAttack.Hit(hitInfo, lp.entityId, s.damageType, 0f, 0f, 1f, 1f, 0f, 0f, s.material, s.damageMultiplier, null, attackInfo, 0, 1, 1f, null, _emptyBonuses, ItemActionAttack.EnumAttackMode.RealNoHarvesting, null, -1, s.boundItemValue, false, false, true, null);
        
        lp.FireEvent(MinEventTypes.onSelfPrimaryActionRaySound, false);
    }
    catch { }
    
    return false;
}

        // Aim camera lookup is cached and rescanned every 0.2 s.
        private static float _nextCamScanTime = 0f;
        /// <summary>
        /// The static cache is shared by every muzzle and player call, and may hold null until the
        /// next scan.
        /// </summary>
        private static Transform _cachedAimCam = null;

        /// <summary>
        /// Every 0.2 s this re-resolves the camera in order: the player's cameraTransform, then
        /// Camera.main, then the FP camera; the first non-null wins. Between scans the cached
        /// result is returned even if the camera changed.
        /// </summary>
        private static Transform GetCameraTransform(EntityPlayerLocal lp)
        {
            // Use the primary player's camera (FP/TP) for vehicle weapon aiming, then
            // Camera.main, then the FP camera.
            if (Time.time >= _nextCamScanTime)
            {
                _nextCamScanTime = Time.time + 0.2f;
                _cachedAimCam = null;

                try { if (lp != null && lp.cameraTransform != null) _cachedAimCam = lp.cameraTransform; } catch { }
                if (_cachedAimCam == null)
                {
                    try { if (UnityEngine.Camera.main != null) _cachedAimCam = UnityEngine.Camera.main.transform; } catch { }
                }
                if (_cachedAimCam == null)
                {
                    try { if (lp != null && lp.m_vp_FPCamera != null) _cachedAimCam = lp.m_vp_FPCamera.transform; } catch { }
                }
            }

            return _cachedAimCam;
        }

        /// <summary>
        /// Scans every attach slot of the vehicle for the given entity id. It returns false if the
        /// vehicle is not found, is not an EntityVehicle, or any call throws.
        /// </summary>
        private static bool IsPassengerOfVehicle(World world, int entityId, int vehicleId)
        {
            try
            {
                EntityVehicle vehicle = world.GetEntity(vehicleId) as EntityVehicle;
                if (vehicle == null) return false;
                int attachCount = vehicle.GetAttachMaxCount();
                for (int seat = 0; seat < attachCount; seat++)
                {
                    Entity attached = vehicle.GetAttached(seat);
                    if (attached != null && attached.entityId == entityId) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Casts up to maxSkip (5 m) from the origin and, if any hit belongs to the vehicle
        /// transform or its children, returns a point 0.05 m past the farthest such hit. For
        /// example, vehicle hits at 0.4 and 1.2 m give a start 1.25 m ahead. The cast runs in scene
        /// coordinates; the result stays in world coordinates.
        /// </summary>
        private static Vector3 SkipVehicleColliders(Vector3 originW, Vector3 dirW, Transform vehicleTr, float maxSkip = 5.0f)
        {
            if (vehicleTr == null)
                return originW;

            int physicsMask = -2097153;
            Vector3 start = originW;

            RaycastHit[] hits = Physics.RaycastAll(originW - Origin.position, dirW, maxSkip, physicsMask, QueryTriggerInteraction.Ignore);
            if (hits != null && hits.Length > 0)
            {
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

                float farthestVehicleHitDistance = 0f;
                bool hitVehicle = false;

                for (int i = 0; i < hits.Length; i++)
                {
                    Transform hitTr = hits[i].collider?.transform;
                    if (hitTr == null) continue;

                    // Only hits on the vehicle hierarchy count. A non-vehicle collider in between
                    // does not stop the skip, so the start can move past it.
                    if (hitTr == vehicleTr || hitTr.IsChildOf(vehicleTr))
                    {
                        hitVehicle = true;
                        if (hits[i].distance > farthestVehicleHitDistance)
                            farthestVehicleHitDistance = hits[i].distance;
                    }
                }

                if (hitVehicle)
                {
                    start = originW + dirW * (farthestVehicleHitDistance + 0.05f);
                }
            }

            return start;
        }

        /// <summary>
        /// Shot feedback for the local muzzle: a recoil kick, the fire FX on the vehicle transform,
        /// then the optional fire sound, with the WeaponSoundPending flag set just before
        /// PlayOneShot.
        /// </summary>
        private static void PlayFireEffects(VW_SeatConfig seatCfg, Transform vehicleTr, Entity vehicleEnt, string sndShot, int seat)
        {
            WeaponRecoil.Kick(seatCfg, vehicleTr, vehicleEnt.entityId, seat);
            WeaponFireFX.Play(seatCfg, vehicleTr);

            if (!string.IsNullOrEmpty(sndShot))
            {
                try { Patch_FlightGearSound.WeaponSoundPending = true; vehicleEnt.PlayOneShot(sndShot); } catch { }
            }
        }

        /// <summary>
        /// Returns the scene-space point the camera looks at: the nearest RaycastAll hit that is
        /// not part of this vehicle, or the point aimRange ahead if nothing else is hit. For
        /// example, with aimRange 800 and open sky, the point is 800 m along the camera forward.
        /// </summary>
        private static Vector3 ResolveAimPoint(Transform camT, Transform vehicleTr, float aimRange, int physicsMask)
        {
            Vector3 aimPoint = camT.position + camT.forward * aimRange;
            if (camT == null)
                return aimPoint;

            RaycastHit[] hits = Physics.RaycastAll(
                camT.position,
                camT.forward,
                aimRange,
                physicsMask,
                QueryTriggerInteraction.Ignore);

            if (hits == null || hits.Length == 0)
                return aimPoint;

            // RaycastAll returns hits in no guaranteed order, so they are sorted by distance
            // before the first non-vehicle hit is taken.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider == null)
                    continue;

                Transform ht = h.collider.transform;
                bool isSelfVehicle = (vehicleTr != null && ht != null && (ht == vehicleTr || ht.IsChildOf(vehicleTr)));
                if (isSelfVehicle)
                    continue;

                return h.point;
            }

            return aimPoint;
        }

/// <summary>
/// Single-player or host hitscan with real damage. It resolves the target like the FX-only version,
/// fires the sound event, then calls ApplyDamage. It returns true only for this vehicle or a
/// passenger; any other outcome, including a logged exception, returns false.
/// </summary>
private static bool PerformLocalHitscan(World world, EntityPlayerLocal lp, State s, VW_SeatConfig seatCfg, int vehicleId, Vector3 originW, Vector3 dirW, float range)
{
    lp.MinEventContext.ItemValue = s.boundItemValue;
    lp.MinEventContext.StartPosition = lp.GetPosition();
    lp.MinEventContext.Seed = (byte)s.boundItemValue.Seed;
    bool blankHit = false;

    try
    {
        // 1. Raycast voxel
        Ray ray = new Ray(originW, dirW);
        int hitMask = seatCfg.GetInt("HitmaskOverride", 8);
        bool didHitVoxel = Voxel.Raycast(world, ray, range, -538750997, hitMask, 0f);
        
        if (!didHitVoxel)
        {
            lp.MinEventContext.ItemValue = s.boundItemValue;
            lp.FireEvent(MinEventTypes.onSelfPrimaryActionRayMiss, false);
            return false;
        }

        WorldRayHitInfo hitInfo = Voxel.voxelRayHitInfo.Clone();
        if (hitInfo.hit.distanceSq > range * range) 
            return false;
        lp.MinEventContext.Position = hitInfo.hit.pos;

        BlockValue blockHit = BlockValue.Air;
        EntityAlive entityHit = null;
        bool targetAlive = false;

        bool isEntityTag = !string.IsNullOrEmpty(hitInfo.tag) && hitInfo.tag.StartsWith("E_", StringComparison.OrdinalIgnoreCase);
        if (!isEntityTag)
        {
            string tagName;
            try
            {
                isEntityTag = ItemActionAttack.FindHitEntityNoTagCheck(hitInfo, out tagName) as EntityAlive != null;
            }
            catch
            {
                isEntityTag = false;
            }
        }

        // 2. Resolve entity/block
        if (isEntityTag)
        {
            // Direct entity hit
            string tagName;
            entityHit = ItemActionAttack.FindHitEntityNoTagCheck(hitInfo, out tagName) as EntityAlive;
            if (entityHit != null && entityHit.entityId == vehicleId) 
            {
                // Vehicle hit - can't damage our own vehicle
                lp.MinEventContext.ItemValue = s.boundItemValue;
                lp.FireEvent(MinEventTypes.onSelfPrimaryActionRayMiss, false);
                return true;
            }
            if (entityHit != null && IsPassengerOfVehicle(world, entityHit.entityId, vehicleId)) 
            {
                // Hit a passenger in the vehicle - don't damage them
                lp.MinEventContext.ItemValue = s.boundItemValue;
                lp.FireEvent(MinEventTypes.onSelfPrimaryActionRayMiss, false);
                return true;
            }
            if (entityHit != null) 
            {
                lp.MinEventContext.Other = entityHit;
                // Liveness is captured before damage, so ApplyDamage can tell a kill from a hit
                // and skip events for targets that were already dead.
                targetAlive = entityHit.IsAlive();
            }
        }
        if (entityHit == null)
        {
            // Block hit
            blockHit = ItemActionAttack.GetBlockHit(world, hitInfo);
            lp.MinEventContext.BlockValue = blockHit;
        }

        // 3. Play sound
        lp.FireEvent(MinEventTypes.onSelfPrimaryActionRaySound, false);

        // 4. Apply damage
        ApplyDamage(lp, s, seatCfg, hitInfo, blockHit, entityHit, targetAlive);
    }
    catch (Exception e)
    {
        Log.Warning($"[Weapon_MG] Tick fire error: {e.Message}");
    }
    return blankHit;
}

/// <summary>
/// Server counterpart of PerformLocalHitscan using the remote shooter's EntityPlayer as the event
/// and damage source. It has no result: self and passenger hits just return, and exceptions are
/// swallowed without logging.
/// </summary>
private static void PerformServerHitscan(World world, EntityPlayer player, State s, VW_SeatConfig seatCfg, int vehicleId, Vector3 originW, Vector3 dirW, float range)
{
    // Like local hitscan, but raycast from the server/dedicated side.
    player.MinEventContext.ItemValue = s.boundItemValue;
    player.MinEventContext.StartPosition = player.GetPosition();
    player.MinEventContext.Seed = (byte)s.boundItemValue.Seed;

    try
    {
        // 1. Raycast voxel (used to find block/terrain hits)
        Ray ray = new Ray(originW, dirW);
        int hitMask = seatCfg.GetInt("HitmaskOverride", 8);
        bool didHitVoxel = Voxel.Raycast(world, ray, range, -538750997, hitMask, 0f);
        
        if (!didHitVoxel)
        {
            player.MinEventContext.ItemValue = s.boundItemValue;
            player.FireEvent(MinEventTypes.onSelfPrimaryActionRayMiss, false);
            return;
        }

        WorldRayHitInfo hitInfo = Voxel.voxelRayHitInfo.Clone();
        if (hitInfo.hit.distanceSq > range * range) return;
        player.MinEventContext.Position = hitInfo.hit.pos;

        BlockValue blockHit = BlockValue.Air;
        EntityAlive entityHit = null;
        bool isEntityTag = !string.IsNullOrEmpty(hitInfo.tag) && hitInfo.tag.StartsWith("E_", StringComparison.OrdinalIgnoreCase);
        if (!isEntityTag)
        {
            string tagName;
            try
            {
                isEntityTag = ItemActionAttack.FindHitEntityNoTagCheck(hitInfo, out tagName) as EntityAlive != null;
            }
            catch
            {
                isEntityTag = false;
            }
        }

        // 2. Resolve entity/block
        if (isEntityTag)
        {
            // Voxel ray entity hit
            string tagName;
            entityHit = ItemActionAttack.FindHitEntityNoTagCheck(hitInfo, out tagName) as EntityAlive;
            if (entityHit != null && entityHit.entityId == vehicleId) 
            {
                // Vehicle hit - can't damage our own vehicle
                player.MinEventContext.ItemValue = s.boundItemValue;
                player.FireEvent(MinEventTypes.onSelfPrimaryActionRayMiss, false);
                return;
            }
            if (entityHit != null && IsPassengerOfVehicle(world, entityHit.entityId, vehicleId)) 
            {
                // Hit a passenger in the vehicle - don't damage them
                player.MinEventContext.ItemValue = s.boundItemValue;
                player.FireEvent(MinEventTypes.onSelfPrimaryActionRayMiss, false);
                return;
            }
            if (entityHit != null) 
            {
                player.MinEventContext.Other = entityHit;
            }
        }
        if (entityHit == null)
        {
            // Block hit
            blockHit = ItemActionAttack.GetBlockHit(world, hitInfo);
            player.MinEventContext.BlockValue = blockHit;
        }

        // 3. Play sound
        player.FireEvent(MinEventTypes.onSelfPrimaryActionRaySound, false);

        // 4. Apply damage
        ApplyDamage(player, s, seatCfg, hitInfo, blockHit, entityHit, entityHit != null && entityHit.IsAlive());
    }
    catch (Exception)
    {
    }
}

/// <summary>
/// Base damage comes from the seat: EntityDamageBase, then EntityDamage, default 20;
/// BlockDamageBase, then BlockDamage, default 8. GM_MG ammo properties override it, then passive
/// effects and seat multipliers apply. For example, base 20, ammo override 35, effects ×1.2 = 42,
/// EntityDamageMul 1.5 = 63.
/// </summary>
private static void ApplyDamage(EntityPlayer player, State s, VW_SeatConfig seatCfg, WorldRayHitInfo hitInfo, BlockValue blockHit, EntityAlive entityHit, bool targetAlive)
{
    float entityBase = Mathf.Max(1f, seatCfg.GetFloat("EntityDamageBase", seatCfg.GetFloat("EntityDamage", 20f)));
    float blockBase = Mathf.Max(0f, seatCfg.GetFloat("BlockDamageBase", seatCfg.GetFloat("BlockDamage", 8f)));

    ItemValue ammoIv = null;
    try
    {
        if (s.lastAmmoIv != null && s.lastAmmoIv != ItemValue.None && s.lastAmmoIv.type > 0)
            ammoIv = s.lastAmmoIv;
    }
    catch
    {
        ammoIv = null;
    }

    // Ammo item properties can override the seat's base damage.
    try
    {
        string ammoName = s.lastAmmoName ?? "";
        if (!string.IsNullOrEmpty(ammoName))
        {
            // If the cached ammo item is unusable, it is resolved again by name, so damage
            // overrides still apply when the per-frame cache failed.
            if (ammoIv == null || ammoIv == ItemValue.None || ammoIv.type <= 0)
            {
                try { ammoIv = GM_Utils.ResolveItemValue(ammoName); } catch { ammoIv = null; }
            }
            if (ammoIv == null || ammoIv.type <= 0)
                ammoIv = null;

            ItemClass ammoClass = null;
            // Without an item value, the class is looked up by name, so GM_MG damage properties
            // can still override the base while the weapon-multiplier path is used.
            try { ammoClass = ammoIv != null ? ammoIv.ItemClass : ItemClass.GetItemClass(ammoName, true); } catch { ammoClass = null; }
            if (ammoClass != null)
            {
                float ammoEntity = GetItemPropFloat(ammoClass, "GM_MGEntityDamage", entityBase);
                float ammoBlock = GetItemPropFloat(ammoClass, "GM_MGBlockDamage", blockBase);
                entityBase = Mathf.Max(1f, ammoEntity);
                blockBase = Mathf.Max(0f, ammoBlock);
            }
        }
    }
    catch
    {
        ammoIv = null;
    }

    try { player.MinEventContext.ItemValue = s.boundItemValue; } catch { }

    float entityDamage;
    float blockDamage;
    // Ammo path: GetValue starts from the base damage itself, with the MG perk tags added. Block
    // damage also includes the hit block's tags; for an entity hit there are none.
    if (ammoIv != null && ammoIv.type > 0)
    {
        // Ammo-driven damage, with the MG perk tags added.
        entityDamage = GetValue(player, s, PassiveEffects.EntityDamage, entityBase, _mgAmmoDamageTags, ammoIv);
        FastTags<TagGroup.Global> blockTags = !blockHit.isair ? blockHit.Block.Tags : default(FastTags<TagGroup.Global>);
        blockDamage = GetValue(player, s, PassiveEffects.BlockDamage, blockBase, blockTags | _mgAmmoDamageTags, ammoIv);
    }
    else
    {
        // Weapon-driven multipliers on the seat's base damage.
        ItemValue weaponIv = s.boundItemValue;
        FastTags<TagGroup.Global> blockTags = !blockHit.isair ? blockHit.Block.Tags : default(FastTags<TagGroup.Global>);
        float blockMul = GetValue(player, s, PassiveEffects.BlockDamage, 1f, blockTags, weaponIv);
        float entityMul = GetValue(player, s, PassiveEffects.EntityDamage, 1f, default(FastTags<TagGroup.Global>), weaponIv);
        blockDamage = blockBase * Mathf.Max(0f, blockMul);
        entityDamage = entityBase * Mathf.Max(0f, entityMul);
    }

    // Seat multipliers apply last. Entity damage is floored at 1, so a hit on an entity always
    // deals at least 1, while block damage may be 0.
    entityDamage *= seatCfg.GetFloat("EntityDamageMul", 1f);
    blockDamage *= seatCfg.GetFloat("BlockDamageMul", 1f);
    entityDamage = Mathf.Max(1f, entityDamage);
    blockDamage = Mathf.Max(0f, blockDamage);

    var attackInfo = new ItemActionAttack.AttackHitInfo() { isCriticalHit = false, WeaponTypeTag = ItemActionAttack.RangedTag };
    float critChance = 0f;
    // The crit chance comes from the bound item's class; it is 0 when the class or its value is
    // missing.
    try { critChance = s.boundItemValue.ItemClass?.CritChance?.Value ?? 0f; } catch { }

    _emptyBonuses.Clear();
    ItemValue hitIv = (ammoIv != null && ammoIv != ItemValue.None && ammoIv.type > 0) ? ammoIv : s.boundItemValue;
    try { player.MinEventContext.ItemValue = hitIv; } catch { }

    // Block damage is passed as 0 when the resolved block is air, which is the entity-hit case.
    ItemActionAttack.Hit(hitInfo, player.entityId, s.damageType, blockHit.isair ? 0f : blockDamage, entityDamage, 1f, 1f, critChance, 0f, s.material, s.damageMultiplier, null, attackInfo, 0, 1, 1f, null, _emptyBonuses, ItemActionAttack.EnumAttackMode.RealNoHarvesting, null, -1, hitIv, false, false, true, null);

    // After Hit, follow-up events go through the bound item: destroyed or damaged block, read from
    // the attackInfo that Hit filled in. For entities, they fire only if the target was alive
    // before the shot.
    if (!blockHit.isair)
    {
        player.MinEventContext.ItemValue = s.boundItemValue;
        player.MinEventContext.BlockValue = attackInfo.blockBeingDamaged;
        player.MinEventContext.Tags = attackInfo.blockBeingDamaged.Block.Tags;
        if (attackInfo.bKilled)
            s.boundItemValue.ItemClass.FireEvent(MinEventTypes.onSelfDestroyedBlock, player.MinEventContext);
        else
            s.boundItemValue.ItemClass.FireEvent(MinEventTypes.onSelfDamagedBlock, player.MinEventContext);
    }
    else if (targetAlive && entityHit != null)
    {
        player.MinEventContext.ItemValue = s.boundItemValue;
        player.MinEventContext.Other = entityHit;
        if (entityHit.IsDead())
            s.boundItemValue.FireEvent(MinEventTypes.onSelfKilledOther, player.MinEventContext);
        else
            s.boundItemValue.FireEvent(MinEventTypes.onSelfDamagedOther, player.MinEventContext);
    }
}

        /// <summary>
        /// Reads AmmoItems split on ',', ';' or '|' with entries trimmed. If AmmoItems is empty, it
        /// falls back to the single AmmoItem, and otherwise returns an empty array. For example,
        /// "a, b;c" becomes ["a", "b", "c"].
        /// </summary>
        private static string[] GetAmmoList(VW_SeatConfig seatCfg)
        {
            string many = seatCfg.GetString("AmmoItems", "");
            if (string.IsNullOrEmpty(many))
            {
                string one = seatCfg.GetString("AmmoItem", "");
                return string.IsNullOrEmpty(one) ? Array.Empty<string>() : new string[] { one };
            }

            string[] arr = many.Split(new char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < arr.Length; i++) arr[i] = arr[i].Trim();
            return arr;
        }

        /// <summary>
        /// Counts the resolved ammo item in the player's bag. It returns 0 for a null player, an
        /// empty name or an unresolvable item.
        /// </summary>
        private static int GetAmmoCount(EntityPlayerLocal lp, string ammoName)
        {
            if (lp == null || string.IsNullOrEmpty(ammoName))
                return 0;
            ItemValue iv = GM_Utils.ResolveItemValue(ammoName);
            if (iv == null || iv.type <= 0)
                return 0;
            return lp.bag.GetItemCount(iv, -1, -1, true);
        }

        /// <summary>
        /// Clamps the index. If the selected ammo has none in the bag, it selects the first list
        /// entry that has some, and keeps the old index if none do. For example, with [A, B, C],
        /// index 0 and only C stocked, the index becomes 2 and "C" is returned. It can query the
        /// bag once per entry plus one.
        /// </summary>
        private static string GetCurrentAmmoName(EntityPlayerLocal lp, VW_SeatConfig seatCfg, State s)
        {
            string[] ammoList = GetAmmoList(seatCfg);
            if (ammoList.Length == 0) return "";

            // clamp index
            if (s.ammoIndex < 0 || s.ammoIndex >= ammoList.Length)
                s.ammoIndex = 0;

            // If current is empty, auto-pick first non-empty
            if (GetAmmoCount(lp, ammoList[s.ammoIndex]) <= 0)
            {
                for (int i = 0; i < ammoList.Length; i++)
                {
                    if (GetAmmoCount(lp, ammoList[i]) > 0)
                    {
                        s.ammoIndex = i;
                        break;
                    }
                }
            }

            return ammoList[s.ammoIndex];
        }

        /// <summary>
        /// Tracks one press of the switch key. Key-down records the start; while held, crossing the
        /// threshold switches ammo once; on release, a press that never became long triggers a
        /// manual reload. With neither key bound, it returns before any tracking.
        /// </summary>
        private static void HandleAmmoSwitch(int vehicleId, int seat, Entity vehicleEnt, EntityPlayerLocal lp, VW_SeatConfig seatCfg, State s)
        {
            string[] ammoList = GetAmmoList(seatCfg);
            string veh = (vehicleEnt as EntityVehicle)?.EntityClass?.entityClassName ?? "veh";

            KeyCode seatKey = seatCfg.GetKey("AmmoSwitchKey", KeyCode.None);
            KeyCode key = VehicleKeybinds.GetKey(veh, -1, "AmmoSwitchKey", seatKey);
            KeyCode pad = VehicleKeybinds.GetKey(veh, -1, "AmmoSwitchKey_Pad", KeyCode.None);

            if (key == KeyCode.None && pad == KeyCode.None)
                return;

            bool keyDown  = (key != KeyCode.None && Input.GetKeyDown(key)) || (pad != KeyCode.None && Input.GetKeyDown(pad));
            bool keyHeld  = (key != KeyCode.None && Input.GetKey(key))      || (pad != KeyCode.None && Input.GetKey(pad));
            bool keyUp    = (key != KeyCode.None && Input.GetKeyUp(key))    || (pad != KeyCode.None && Input.GetKeyUp(pad));

            // Allow manual reload even when only one ammo type is configured.
            bool canSwitch = ammoList.Length > 1;

            if (keyDown)
            {
                s.ammoSwitchHoldStart = Time.time;
                s.ammoSwitchLongTriggered = false;
            }

            if (keyHeld && !s.ammoSwitchLongTriggered && s.ammoSwitchHoldStart >= 0f)
            {
                if ((Time.time - s.ammoSwitchHoldStart) >= AMMO_SWITCH_HOLD_SECONDS)
                {
                    s.ammoSwitchLongTriggered = true;
                    if (canSwitch)
                        TrySwitchAmmo(vehicleEnt, lp, seatCfg, s, ammoList);
                }
            }

            if (!keyUp)
                return;

            // A release after the threshold counts as long even if the held branch never ran, for
            // example when the crossing and the release fall between frames. No switch happens
            // then, but the reload is suppressed.
            bool longPressWasTriggered =
                s.ammoSwitchLongTriggered ||
                (s.ammoSwitchHoldStart >= 0f && (Time.time - s.ammoSwitchHoldStart) >= AMMO_SWITCH_HOLD_SECONDS);

            s.ammoSwitchHoldStart = -1f;
            s.ammoSwitchLongTriggered = false;

            // Short tap: manual reload. Long press: switch ammo (handled above).
            if (!longPressWasTriggered)
            {
                TriggerManualReload(vehicleEnt, seatCfg, s);
            }
        }

        /// <summary>
        /// Resets the rack counter. With a ReloadTime, firing is blocked until now plus that time
        /// and the reload sound plays; for example, 3 s at t = 100 resumes at 103. Without one, any
        /// pending reload is cancelled at once.
        /// </summary>
        private static void TriggerManualReload(Entity vehicleEnt, VW_SeatConfig seatCfg, State s)
        {
            s.shotsInRack = 0;

            float reloadTime = Math.Max(0f, seatCfg.GetFloat("ReloadTime", 0f));
            if (reloadTime > 0f)
            {
                s.reloadUntil = Time.time + reloadTime;

                string sndReload = seatCfg.GetString("SndReload", "");
                if (!string.IsNullOrEmpty(sndReload))
                {
                    try
                    {
                        // A null vehicle skips only the sound; reloadUntil is already set by then.
                        if (vehicleEnt == null) return;
                        vehicleEnt.PlayOneShot(sndReload);
                    }
                    catch { }
                }
            }
            else
            {
                s.reloadUntil = 0f;
            }
        }

        /// <summary>
        /// Moves the selection to the next list entry after the current one that has ammo, wrapping
        /// around. For example, [A, B, C] at index 0 with B empty and C stocked selects 2. The 0.15
        /// s cooldown starts even if nothing changes. The switch sound plays whenever it is
        /// configured, while a reload follows only if the selected name actually changed.
        /// </summary>
        private static void TrySwitchAmmo(Entity vehicleEnt, EntityPlayerLocal lp, VW_SeatConfig seatCfg, State s, string[] list)
        {
            if (s == null || lp == null || seatCfg == null || list == null || list.Length <= 1)
                return;

            if (Time.time < s.nextAmmoSwitchTime)
                return;

            s.nextAmmoSwitchTime = Time.time + 0.15f;

            // prev goes through GetCurrentAmmoName, which may itself move the index to a stocked
            // entry before cycling starts.
            string prev = GetCurrentAmmoName(lp, seatCfg, s);
            int startIndex = s.ammoIndex;

            for (int i = 0; i < list.Length; i++)
            {
                // Candidates start one past the current index and end at the current index itself,
                // at i = length - 1. So a list where only the current ammo is stocked keeps the
                // selection.
                int candidate = (startIndex + 1 + i) % list.Length;
                if (GetAmmoCount(lp, list[candidate]) > 0)
                {
                    s.ammoIndex = candidate;
                    break;
                }
            }

            // Re-read what is actually selected after the index update (not stale s.lastAmmoName).
            string cur = GetCurrentAmmoName(lp, seatCfg, s);

            string sndSwitch = seatCfg.GetString("AmmoSwitchSnd", "");
            if (!string.IsNullOrEmpty(sndSwitch))
            {
                try
                {
                    if (vehicleEnt != null)
                        vehicleEnt.PlayOneShot(sndSwitch);
                }
                catch { }
            }

            // Rifle-style magazine swap: switching loaded ammo type -> reset rack and reload sound.
            if (!string.IsNullOrEmpty(cur) && !cur.Equals(prev, StringComparison.OrdinalIgnoreCase))
            {
                s.shotsInRack = 0;

                float reloadTime = Math.Max(0f, seatCfg.GetFloat("ReloadTime", 0f));
                if (reloadTime > 0f)
                {
                    s.reloadUntil = Time.time + reloadTime;

                    string sndReload = seatCfg.GetString("SndReload", "");
                    if (!string.IsNullOrEmpty(sndReload))
                    {
                        try
                        {
                            if (vehicleEnt == null) return;
                            vehicleEnt.PlayOneShot(sndReload);
                        }
                        catch { }
                    }
                }
                else
                {
                    s.reloadUntil = 0f;
                }
            }
        }

/// <summary>
/// Builds the item context used for effects and damage. Name priority: the active ammo, then
/// ItemName or itemName, then AmmoItem, then the first AmmoItems entry. A full item is tried first,
/// then an ItemValue built from the item class. On any failure boundReady stays false and the
/// previous boundItemValue is kept.
/// </summary>
private static void EnsureBoundItem(VW_SeatConfig seatCfg, EntityPlayer lp, State s, string activeAmmoName = null)
{
    // If we have an existing binding, verify it's still for the same ammo.
    // If the ammo type changed, we need to rebind.
    if (s.boundReady && !string.IsNullOrEmpty(activeAmmoName) && 
        !string.IsNullOrEmpty(s.boundAmmoName) && 
        !s.boundAmmoName.Equals(activeAmmoName, StringComparison.OrdinalIgnoreCase))
    {
        // Ammo type changed, need to rebind
        s.boundReady = false;
    }

    // A valid binding for the same ammo is kept, so repeated calls each shot cost only these
    // checks.
    if (s.boundReady && s.boundItemValue != null && s.boundItemValue.type > 0) return;

    // Cleared before the attempt, so an unresolvable name or an exception leaves the muzzle
    // unbound rather than bound to stale data.
    s.boundReady = false;

    string itemName = "";

    // If caller provided an active ammo name, favor binding by that ammo.
    // This keeps ammo selection and stats in sync.
    if (!string.IsNullOrEmpty(activeAmmoName))
    {
        itemName = activeAmmoName;
    }

    // Otherwise fall back to seat config keys.
    if (string.IsNullOrEmpty(itemName))
    {
        itemName = seatCfg.GetString("ItemName", "");
        if (string.IsNullOrEmpty(itemName))
            itemName = seatCfg.GetString("itemName", "");
    }

    // Last resort: if config uses ammo-only fields, use the first listed ammo.
    if (string.IsNullOrEmpty(itemName))
    {
        string one = seatCfg.GetString("AmmoItem", "");
        if (!string.IsNullOrEmpty(one))
        {
            itemName = one;
        }
        else
        {
            string many = seatCfg.GetString("AmmoItems", "");
            if (!string.IsNullOrEmpty(many))
            {
                string[] arr = many.Split(new char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
                if (arr != null && arr.Length > 0)
                    itemName = arr[0].Trim();
            }
        }
    }

    if (string.IsNullOrEmpty(itemName)) return;

    try
    {
        ItemValue iv = ItemClass.GetItem(itemName, true);
        if (iv == null || iv.type <= 0)
        {
            // Some lists include ammo only. If the item class exists, build an ItemValue from it.
            ItemClass icAmmo = ItemClass.GetItemClass(itemName, true);
            if (icAmmo != null)
                iv = new ItemValue(icAmmo.Id, 1, 6, false, null, 1f);
        }
        if (iv == null || iv.type <= 0) return;

        s.boundItemValue = iv;
        s.boundAmmoName = itemName;
        // The binding tags combine the item's own tags, "vehicleWeapon", the MG perk tags and the
        // primary-action tag; GetValue includes them in effect lookups.
        s.tags = s.boundItemValue.ItemClass.ItemTags | FastTags<TagGroup.Global>.Parse("vehicleWeapon") | _mgAmmoDamageTags | ItemActionAttack.PrimaryTag;
        s.damageMultiplier = new DamageMultiplier(new DynamicProperties());

        string dtString = seatCfg.GetString("damageType", "");
        // The damage type is parsed case-insensitively from the seat's damageType key; an empty or
        // unknown value resets it to Piercing.
        if (!string.IsNullOrEmpty(dtString) && EnumUtils.TryParse<EnumDamageTypes>(dtString, out EnumDamageTypes dt, true))
            s.damageType = dt;
        else
            s.damageType = EnumDamageTypes.Piercing;

        s.material = seatCfg.GetString("material", "bullet");
        s.boundReady = true;
    }
    catch { }
}

        // - Entity damage uses ApplyEffects/ModifyValue over bonus properties.
        // - Block damage uses the same, but includes block tags in the modifier tag set.
        // - MG-specific bonus perks (Dead Eye / Machine Gunner) only apply when those
        //   tags are added explicitly.
        private static readonly FastTags<TagGroup.Global> _mgAmmoDamageTags =
            FastTags<TagGroup.Global>.Parse("perkDeadEye,perkMachineGunner");

        // Reusable raycast bonus dictionary (empty, but provides proper overload override)
        private static readonly Dictionary<string, ItemActionAttack.Bonuses> _emptyBonuses = new Dictionary<string, ItemActionAttack.Bonuses>();

        /// <summary>
        /// Runs the passive-effect chain: entity class effects with the state tags only, then item
        /// effects, progression and buffs with the combined tags. Each stage adjusts the base value
        /// and a multiplier, and the result is base × multiplier. Before the game has started, the
        /// input comes back unchanged. The effect source is the given item unless it is null or
        /// None, in which case the bound item is used.
        /// </summary>
        private static float GetValue(EntityPlayer lp, State s, PassiveEffects passive, float originalValue, FastTags<TagGroup.Global> additionalTags, ItemValue effectSource = null)
        {
            if (GameManager.Instance?.gameStateManager == null || !GameManager.Instance.gameStateManager.IsGameStarted())
                return originalValue;
            FastTags<TagGroup.Global> tags = s.tags | additionalTags;
            ItemValue usedItemValue = (effectSource != null && effectSource != ItemValue.None) ? effectSource : s.boundItemValue;

            // The seed is the item seed plus the passive id, truncated to a byte. For example, 250
            // + 10 = 260 is stored as 4.
            lp.MinEventContext.Seed = (byte)((byte)usedItemValue.Seed + (int)passive);
            lp.MinEventContext.ItemValue = usedItemValue;
            float ret = 1f;

            if (EntityClass.list.TryGetValue(lp.entityClass, out EntityClass ec))
                ec.Effects.ModifyValue(lp, passive, ref originalValue, ref ret, 0f, s.tags);

            // Apply both the ammo item's effects and the matching perk identity.
            FastTags<TagGroup.Global> itemTags = usedItemValue.ItemClass == null ? default(FastTags<TagGroup.Global>) : usedItemValue.ItemClass.ItemTags;
            FastTags<TagGroup.Global> effectTags = tags | itemTags;
            try { usedItemValue.ItemClass?.Effects.ModifyValue(lp, passive, ref originalValue, ref ret, usedItemValue.Quality, effectTags); } catch { }
            lp.Progression.ModifyValue(passive, ref originalValue, ref ret, effectTags);
            lp.Buffs.ModifyValue(passive, ref originalValue, ref ret, effectTags);
            return originalValue * ret;
        }

        /// <summary>
        /// Reads a numeric item property: first as an invariant-culture float, then as an int,
        /// otherwise the default. A missing key, a null item or an exception also gives the
        /// default. For example, "12.5" gives 12.5.
        /// </summary>
        private static float GetItemPropFloat(ItemClass item, string key, float def)
        {
            try
            {
                string raw;
                if (item?.Properties?.Values != null && item.Properties.Values.TryGetValue(key, out raw))
                {
                    float f;
                    if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return f;
                    int i;
                    if (int.TryParse(raw, out i)) return i;
                }
            }
            catch { }
            return def;
        }

        /// <summary>
        /// Looks up the player's bag through reflection: a public GetItems() method and an items or
        /// Items property. It enumerates any ItemStack found and returns a clone of the first whose
        /// item name matches ammoName case-insensitively. Otherwise it returns the resolver's
        /// result.
        /// </summary>
        private static ItemValue ResolveAmmoItemValueForPlayer(EntityPlayer player, string ammoName)
        {
            ItemValue resolved = GM_Utils.ResolveItemValue(ammoName);
            if (player == null || string.IsNullOrEmpty(ammoName))
                return resolved;

            try
            {
                object bag = player.bag;
                if (bag == null) return resolved;
                Type bagType = bag.GetType();
                object[] candidates = new object[2];
                int count = 0;
                try
                {
                    MethodInfo getItems = bagType.GetMethod("GetItems", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null);
                    if (getItems != null) candidates[count++] = getItems.Invoke(bag, null);
                }
                catch { }
                try
                {
                    PropertyInfo itemsProp = bagType.GetProperty("items", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static) ?? bagType.GetProperty("Items", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                    if (itemsProp != null) candidates[count++] = itemsProp.GetValue(bag, null);
                }
                catch { }

                for (int ci = 0; ci < count; ci++)
                {
                    System.Collections.IEnumerable enumerable = candidates[ci] as System.Collections.IEnumerable;
                    if (enumerable == null) continue;
                    foreach (object o in enumerable)
                    {
                        ItemStack stack = o as ItemStack;
                        if (stack == null) continue;
                        ItemValue iv = stack.itemValue;
                        if (iv == null || iv == ItemValue.None || iv.type <= 0) continue;
                        string className = null;
                        try { className = iv.ItemClass?.GetItemName(); } catch { className = null; }
                        if (!string.IsNullOrEmpty(className) && className.Equals(ammoName, StringComparison.OrdinalIgnoreCase))
                        {
                            try { return iv.Clone(); } catch { return iv; }
                        }
                    }
                }
            }
            catch { }

            return resolved;
        }

				        /// <summary>
				        /// Reads the vehicle class property VW_Seat{seat} (seat 2 reads "VW_Seat2")
				        /// and parses it. It returns false when the vehicle, class, properties or
				        /// value are missing or empty.
				        /// </summary>
				        public static bool TryGetSeatCfg(Entity vehicle, int seat, out VW_SeatConfig cfg)
        {
            cfg = null;
            Dictionary<string, string> props = vehicle?.EntityClass?.Properties?.Values;
            if (props == null) return false;
            string key = $"VW_Seat{seat}";
            if (!props.TryGetValue(key, out string raw) || string.IsNullOrEmpty(raw)) return false;
            cfg = VW_SeatConfig.Parse(raw);
            return true;
        }
    }
}
