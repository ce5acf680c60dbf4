/*
 * Flies an explosive entity that either homes on a locked entity or flies straight with an
 * optional drop, then detonates. Setup copies launch settings and ammo-derived explosion values
 * into fields, caches the shooter and owner transforms and the reflection handles, and picks a
 * fallback point. OnUpdateLive then runs each frame on the authoritative side: it steers, moves,
 * and ends the flight on lifetime, travel range, fallback arrival or a ray hit. Every detonation
 * goes through Explode, which plays sound and particles, requests a server explosion, adds
 * distance-scaled vehicle damage found through reflection, and unloads the entity. Reflection
 * handles and the ray mask live in static fields shared by every missile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// Derives from EntityAlive, so it inherits ground, fall and velocity handling; TryForceNoFall
    /// and TrySetVelocityZero suppress that handling on every authoritative frame.
    /// </summary>
    public class EntityGuidedMissile : EntityAlive
    {
        /// <summary>
        /// Player entity id credited for the blast when it is above zero; a negative value skips
        /// the owner transform lookup in Setup.
        /// </summary>
        private int    ownerPlayerId;
        /// <summary>
        /// Entity id of the launcher; it is the fallback attacker in Explode and the only vehicle
        /// id that IsOwnVehicleHit ignores.
        /// </summary>
        private int    shooterId;
        private Transform shooterRoot;
        private Transform ownerRoot;
        /// <summary>
        /// Id of the homed entity, with -1 meaning no target; Setup forces -1 when the lock was not
        /// confirmed at fire.
        /// </summary>
        private int    targetId;
        /// <summary>
        /// Point that ends no-target flight: once the missile is within 3 blocks of it
        /// horizontally, it explodes.
        /// </summary>
        private Vector3 fallbackWorld;
        /// <summary>
        /// Current forward speed in blocks per second, moved toward maxSpeed by accel each frame.
        /// </summary>
        private float  speed;
        /// <summary>
        /// Seconds left before the missile detonates on timeout.
        /// </summary>
        private float  life;
        /// <summary>
        /// Seconds left before the raycast collision test is allowed to trigger a detonation.
        /// </summary>
        private float  armTimer;
        private float  safeUntil;

        /// <summary>
        /// Flight tuning from MissileConfig: top speed, acceleration per second, and a turn rate in
        /// degrees per second that is the base of the homing step.
        /// </summary>
        private float  maxSpeed;
        private float  accel;
        private float  turnRate;

        /// <summary>
        /// Explosion values from the resolved ammo; Setup keeps both radii at 0.1 or more and
        /// replaces a non-positive blastPower with 200.
        /// </summary>
        private int    entityDamage;
        private float  entityRadius;
        private int    blockDamage;
        private float  blockRadius;
        private int    blastPower;
        private int    particleIndex;
        /// <summary>
        /// Vertical speed added to straight flight; it grows downward by noTargetGravity per second
        /// and is reset to zero on target loss and while homing.
        /// </summary>
        private float  noTargetVelY;
        private float  noTargetGravity;
        /// <summary>
        /// Ammo item name, kept so Explode can look the item up again when attackingItem stayed
        /// None.
        /// </summary>
        private string ammoItemName;
        private ItemValue attackingItem = ItemValue.None;
        /// <summary>
        /// Whether the previous frame had a live target, so the one frame where the target is lost
        /// can be detected.
        /// </summary>
        private bool   hadTargetPrev;
        /// <summary>
        /// Unit heading for no-target flight; it tracks the homing heading while locked, so losing
        /// a target continues along the last direction.
        /// </summary>
        private Vector3 straightDirWorld;
        /// <summary>
        /// Sound and particle effect names; empty values are skipped when playing.
        /// </summary>
        private string sndLaunch;
        private string sndExplode;
        private string fxExplode;
        /// <summary>
        /// Guard that makes Explode run only once, even if several end conditions fire.
        /// </summary>
        private bool   exploded;

        /// <summary>
        /// Set the first time EnsureVisualsStarted runs, so child particle systems are started only
        /// once per missile.
        /// </summary>
        private bool   visualsStarted;

        // ============================================================
        //  SETUP
        // ============================================================

        private static readonly Quaternion ModelRotOffset = Quaternion.identity;

        public EntityGuidedMissile() : base()
        {
        }

        /// <summary>
        /// Must be called once after spawn and before the first live update, because spawnWorld and
        /// the starting heading are read from the entity's current position and qrotation. Example:
        /// with lockConfirmedAtFire false and targetId 42, targetId becomes -1 and hadTargetPrev is
        /// false. The fallback point is then rebuilt ahead of the launch heading instead of taken
        /// from fallbackWorldPos.
        /// </summary>
        public void Setup(
            int ownerPlayerId, int shooterId, int targetId,
            Vector3 fallbackWorldPos, MissileConfig cfg,
            bool lockConfirmedAtFire)
        {
            this.ownerPlayerId = ownerPlayerId;
            this.shooterId     = shooterId;
            this.targetId      = targetId;

            // Cache owner/shooter roots so Update raycasts can ignore the shooter and owner.
            try
            {
                // The world comes from the game manager first and the entity's own world field
                // second; any failure leaves the roots null, which only disables the transform
                // checks in IsOwnVehicleHit.
                World w = null;
                try { w = GameManager.Instance != null ? GameManager.Instance.World : null; } catch { }
                if (w == null) { try { w = world; } catch { } }

                Entity sEnt = (w != null) ? w.GetEntity(shooterId) : null;
                shooterRoot = (sEnt != null) ? sEnt.transform : null;

                Entity oEnt = (w != null && ownerPlayerId >= 0) ? w.GetEntity(ownerPlayerId) : null;
                ownerRoot = (oEnt != null) ? oEnt.transform : null;
            }
            catch
            {
                shooterRoot = null;
                ownerRoot = null;
            }

            this.lockConfirmedAtFire = lockConfirmedAtFire;
            this.ammoItemName = cfg.ammoItem;

            this.maxSpeed       = cfg.maxSpeed;
            this.accel          = cfg.accel;
            this.turnRate       = cfg.turnRate;
            this.speed          = cfg.startSpeed;
            this.armTimer       = cfg.armingDelay;
            this.noTargetGravity = Mathf.Max(0f, cfg.noTargetGravity);

            // Resolve supplies the ammo-dependent sound, effect and damage values; its attacking
            // item may be None, and then the item is looked up by ammo name directly.
            var resolved  = GuidedMissileAmmo.Resolve(cfg.ammoItem);

            this.attackingItem = resolved.attackingItem;
            if (this.attackingItem == ItemValue.None && !string.IsNullOrEmpty(cfg.ammoItem))
            {
                try
                {
                    this.attackingItem = ItemClass.GetItem(cfg.ammoItem);
                }
                catch
                {
                    // keep None; Explode() has a fallback to ammoItem name
                }
            }
            // A launch sound in the config takes precedence; the ammo's launch sound is used only
            // when the config leaves it empty.
            this.sndLaunch    = cfg.sndLaunch;
            if (string.IsNullOrEmpty(this.sndLaunch))
                this.sndLaunch = resolved.sndLaunch;
            this.sndExplode      = resolved.sndExplode;
            this.fxExplode = resolved.fxExplode;
            this.particleIndex = resolved.particleIndex;
            this.entityDamage    = resolved.entityDamage;
            this.entityRadius    = Mathf.Max(0.1f, resolved.entityRadius);
            this.blockDamage     = resolved.blockDamage;
            this.blockRadius     = Mathf.Max(0.1f, resolved.blockRadius);
            this.blastPower      = resolved.blastPower > 0 ? resolved.blastPower : 200;
            // Ammo lifetime wins over the config lifetime when the ammo sets one.
            this.life            = resolved.hasLifeTime ? resolved.lifeTime : cfg.lifeTime;
            this.exploded    = false;

            if (!lockConfirmedAtFire)
                this.targetId = -1; // lock broke -> always fall back to straight flight

            // Set before the first update so that a target missing at launch is not treated as a
            // loss, which would overwrite straightDirWorld and noTargetVelY.
            this.hadTargetPrev = (this.targetId != -1);

            // Travel distance is measured from where the entity stands when Setup runs, and the
            // straight heading comes from its rotation at that moment.
            this.spawnWorld = this.position;
            this.straightDirWorld = SafeForward(this.qrotation);

            if (this.targetId == -1)
            {
                // With no target the fallback point is rebuilt at least 5 blocks ahead
                // horizontally, which keeps it outside the 3-block fuse.
                float fallbackDist = Mathf.Max(5f, cfg.fallbackDistance);
                // Example: fallbackDistance 8 with the launch heading pitched 60 degrees up gives
                // a horizontal part of 0.5. Since 0.5 × 8 = 4 is under 5, the point is moved 5
                // blocks out along the flat heading. A vertical launch has no flat heading and
                // uses world forward.
                this.fallbackWorld = spawnWorld + (straightDirWorld * fallbackDist);
                Vector3 flatDir = new Vector3(straightDirWorld.x, 0f, straightDirWorld.z);
                if (flatDir.magnitude * fallbackDist < 5f)
                    this.fallbackWorld = spawnWorld + ((flatDir.sqrMagnitude > 0.0001f ? flatDir.normalized : Vector3.forward) * 5f);
            }
            else
            {
                // With a target, the caller's point is stored unchanged; it is only read if the
                // target is later lost.
                this.fallbackWorld = fallbackWorldPos;
            }

            // Max travel distance (blocks)
            float maxTravel = Mathf.Max(0f, cfg.maxTravelDistance);
            // Stores the square so the per-frame check avoids a square root; a limit of 30 blocks
            // becomes 900, and zero or negative input disables the check.
            this.maxTravelDistanceSqr = (maxTravel > 0f) ? (maxTravel * maxTravel) : 0f;

            // These fill static caches shared by all missiles and return early once filled;
            // TryForceNoFall then clears ground and fall state before the first update.
            EnsureRotationFields();
            EnsureCommon();
            EnsureRayMask();
            TryForceNoFall();

            // Visual effects are started in OnUpdateLive(); only the launch sound plays here.
            if (!string.IsNullOrEmpty(sndLaunch))
            {
                try { PlayOneShot(sndLaunch); } catch { }
            }
        }

        // ============================================================
        //  UPDATE
        // ============================================================
        public override void OnUpdateLive()
        {
            // Order matters each frame: lifetime and range can end the flight first, then the
            // target is resolved, the heading updated, speed raised and the position moved. Engine
            // motion is cleared next, and only then is the ray cast from the new position.
            base.OnUpdateLive();

            // Without a world nothing can be moved or exploded, so the HUD entry for this entity
            // id is hidden and the frame ends.
            if (world == null)
            {
                GuidedMissileHud.Hide(entityId);
                return;
            }

            // Start effects once the entity exists and is locally tracked.
            EnsureVisualsStarted();

            // ---- Remote clients: keep visuals visible; motion/seek logic runs on the authoritative side ----

            if (world.IsRemote())
            {
                // Remote clients only start visuals, hide the HUD and keep fall state suppressed;
                // lifetime, arming, steering and collision are not computed here.
                GuidedMissileHud.Hide(entityId);
                TryForceNoFall();
                return;
            }

            float dt = Time.deltaTime;
            life -= dt;
            // Lifetime is checked before arming and range, so a missile whose life runs out
            // explodes even while still unarmed.
            if (life <= 0f) { Explode(); return; }
            // armTimer counts down the arming delay; until it runs out a hit does not explode.
            if (armTimer > 0f) armTimer -= dt;

            TryForceNoFall();

            // Max travel distance -> self-destruct
            if (maxTravelDistanceSqr > 0f)
            {
                Vector3 earlyPos = this.position;
                // Distance is measured in a straight line from the Setup position, not along the
                // flight path, so a missile curving back toward its launch point flies further
                // before this triggers.
                if ((earlyPos - spawnWorld).sqrMagnitude >= maxTravelDistanceSqr)
                {
                    Explode();
                    return;
                }
            }

            Entity tgt = targetId != -1 ? world.GetEntity(targetId) : null;

            // A dead living target counts as no target, which switches this frame into straight
            // flight.
            if (tgt != null && tgt is EntityAlive ae1 && ae1.IsDead())
                tgt = null;

            bool hasTarget = tgt != null;
            // On the first frame without a target, the current visual heading becomes the straight
            // heading and any accumulated drop speed is cleared.
            if (!hasTarget && hadTargetPrev)
            {
                // Lost target: preserve current heading and switch to straight flight
                straightDirWorld = SafeForward(qrotation);
                noTargetVelY = 0f; // reset vertical velocity on target loss
            }
            hadTargetPrev = hasTarget;

            Quaternion prev = qrotation;
            Quaternion newRot = prev;
            Vector3 ForwardDir;

            if (hasTarget)
            {
                // ============================================================
                // A) TARGET LOCKED (HOMING FORWARD)
                // ============================================================
                Vector3 targetPos = tgt.GetPosition();
                EntityAlive ea    = tgt as EntityAlive;
                // Aims ahead of a moving living target by 0.35 of its motion vector; non-living
                // targets are aimed at directly.
                if (ea != null) targetPos += ea.motion * 0.35f;

                Vector3 toTarget = targetPos - position;
                // If the missile sits on the aim point, the current forward direction is kept so
                // the cross product below stays defined.
                if (toTarget.sqrMagnitude < 0.001f)
                    toTarget = (prev * Vector3.forward);
                else
                    toTarget.Normalize();

                Vector3 fwd = SafeForward(prev);

                // --- axis + cap ---
                Vector3 axis = Vector3.Cross(fwd, toTarget);
                // For unit vectors the cross product's length is the sine of the angle between
                // them, so a near-zero value means the two directions are parallel.
                float   sinA = axis.magnitude;

                if (sinA > 1e-6f)
                {
                    axis /= sinA;

                    float angleDeg = Vector3.Angle(fwd, toTarget);

                    float speedFactor = Mathf.Clamp(speed / Mathf.Max(1f, maxSpeed), 0.35f, 1f);

                    // The turn rate is scaled by speed: slow missiles turn at 0.85 and full-speed
                    // ones at 1.2 of 0.55 × turnRate. Example: turnRate 180, speed 10 and maxSpeed
                    // 40 give a speedFactor clamped up to 0.35 and a maxStep of 99 × 0.9725 ≈ 96.3
                    // degrees per second.
                    float maxStep = (turnRate * 0.55f) * (0.85f + 0.35f * speedFactor);

                    // Larger turn step for large corrections
                    if (angleDeg > 35f) maxStep *= 1.10f;
                    // Both boosts stack above 60 degrees: the 96.3 example becomes 96.3 × 1.10 ×
                    // 1.15 ≈ 121.8 degrees per second, or about 2.4 degrees in a 0.02-second
                    // frame.
                    if (angleDeg > 60f) maxStep *= 1.15f;

                    float step = maxStep * dt;

                    // The rotation never overshoots: the step is capped at the remaining angle and
                    // applied about the world-space axis before the previous rotation.
                    Quaternion targetRot = Quaternion.AngleAxis(Mathf.Min(step, angleDeg), axis) * prev;
                    Vector3 dir = SafeForward(targetRot);

                    // VISUAL MODEL: Up should always be the basic up
                    newRot = Quaternion.LookRotation(dir, Vector3.up);
                }
                else
                {
                    // Already pointed exactly at the target
                    newRot = Quaternion.LookRotation(fwd, Vector3.up);
                }

                // Physics and visual rotation are written together; with the identity offset both
                // hold the same orientation.
                ForceFullRotation(newRot, newRot * ModelRotOffset);

                Vector3 f = SafeForward(newRot);
                if (f.sqrMagnitude < 0.0001f) f = SafeForward(qrotation);

                // Keep No-Target straightDir aligned with the actual visual heading
                straightDirWorld = f;
                // Homing movement uses the rotated heading directly, with no gravity term.
                ForwardDir = f;
                noTargetVelY = 0f; // reset vertical velocity while actively locked on target
            }
            else
            {
                // ============================================================
                // B) NO TARGET (STRAIGHT FUSE)
                // ============================================================

                // No tracking: keep flying along the stored straight direction
                ForwardDir = (straightDirWorld.sqrMagnitude > 0.0001f) ? straightDirWorld : SafeForward(qrotation);

                // Only horizontal distance counts, so a missile passing over or under the fallback
                // point still detonates; a sqrMagnitude of 9 equals 3 blocks.
                Vector3 toFb = fallbackWorld - position;
                toFb.y = 0f;
                if (toFb.sqrMagnitude <= 9f)
                {
                    Explode();
                    return;
                }
            }

            // Accelerate
            speed = Mathf.MoveTowards(speed, maxSpeed, accel * dt);

            // Speed has just moved toward maxSpeed by at most accel × dt without passing it, for
            // example 10 to 11 with accel 20 and dt 0.05; the move below advances speed × dt along
            // the heading.
            Vector3 nextPos;
            if (hasTarget)
            {
                nextPos = position + ForwardDir * speed * dt;
            }
            else
            {
                // Apply downward gravity drop in No Target mode
                if (noTargetGravity > 0f)
                {
                    // Drop speed accumulates without a limit, so the path bends further downward
                    // the longer straight flight lasts.
                    noTargetVelY -= noTargetGravity * dt;
                }

                // Example: a forward speed of 30 and noTargetVelY of -4.9 after half a second at
                // gravity 9.8 give a velocity tilted about 9 degrees below the heading.
                Vector3 flightVelocity = (ForwardDir * speed) + (Vector3.up * noTargetVelY);
                nextPos = position + (flightVelocity * dt);

                if (flightVelocity.sqrMagnitude > 0.0001f)
                {
                    Vector3 motionDir = flightVelocity.normalized;
                    // The nose follows the actual velocity while straightDirWorld keeps the
                    // undropped heading, so the drop does not feed back into the next frame's
                    // forward direction.
                    newRot = Quaternion.LookRotation(motionDir, Vector3.up);
                    ForceFullRotation(newRot, newRot * ModelRotOffset);
                    ForwardDir = motionDir;
                }
            }

            SetPosition(nextPos, true);

            // Zero vanilla EntityAlive motion + internal fields so the engine stays
            // out of its way; DO NOT write to this.transform directly.
            motion = Vector3.zero;
            TrySetVelocityZero();

            // Collision via world raycast (no rigidbody)
            Vector3 moveFrom = nextPos - Origin.position;
            // The ray reaches at least 2.5 blocks ahead, or 1.25 frames of travel when that is
            // longer: speed 40 at dt 0.02 moves 0.8, giving 1.0, so 2.5 is used.
            float rayLen    = Mathf.Max(2.5f, speed * dt * 1.25f);

            RaycastHit hit;
            // No collision is tested while armTimer is positive; the ray starts at the new
            // position and points along the heading, which includes the drop direction in straight
            // flight.
            if (armTimer <= 0f && Physics.Raycast(moveFrom, ForwardDir, out hit, rayLen, _rayMask, QueryTriggerInteraction.Ignore))
            {
                // Hitting the shooter or owner ends the frame without exploding; the next frame
                // casts again from further along.
                if (IsOwnVehicleHit(hit))
                    return;
                Explode();
            }
        }

        /// <summary>
        /// Activates any inactive child particle objects and plays every child particle system; the
        /// flag is set before the work, so a failure inside is not retried each frame.
        /// </summary>
        private void EnsureVisualsStarted()
        {
            if (visualsStarted)
                return;

            // Start once.
            // NOTE: some missiles may spawn already "active" (no new event), so we must start manually here.
            visualsStarted = true;

            try
            {
                var pss = GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < pss.Length; i++)
                {
                    if (pss[i] == null) continue;
                    if (!pss[i].gameObject.activeSelf) pss[i].gameObject.SetActive(true);
                    pss[i].Play(true);
                }
            }
            catch { }
        }
        // ============================================================
        //  HELPERS
        // ============================================================

        private static Vector3 SafeForward(Quaternion q)
        {
            // Rotates world forward and renormalises it; a degenerate quaternion whose result has
            // near-zero length falls back to world forward, so callers always get a unit vector.
            Vector3 f = q * Vector3.forward;
            float m = f.sqrMagnitude;
            if (m < 0.0001f) return Vector3.forward;
            return f / Mathf.Sqrt(m);
        }

        /// <summary>
        /// Returns true for colliders under the shooter or owner transforms, or under a vehicle
        /// whose entity id equals shooterId; any other hit, including someone else's vehicle, lets
        /// the missile explode.
        /// </summary>
        private bool IsOwnVehicleHit(RaycastHit hit)
        {
            if (hit.collider == null) return false;

            // Ignore the shooter's and owner's own colliders so the
            // missile doesn't self-destruct right next to them.
            try
            {
                Transform hitT = hit.collider.transform;
                if (shooterRoot != null && hitT != null && hitT.IsChildOf(shooterRoot)) return true;
                if (ownerRoot   != null && hitT != null && hitT.IsChildOf(ownerRoot))   return true;
            }
            catch { }

            // Vehicle hit: only ignore if the hit entity IS the shooter vehicle.
            try
            {
                // GetComponentInParent searches the collider's own object and its ancestors, so a
                // hit on a vehicle's child collider still finds the vehicle.
                EntityVehicle v = hit.collider.GetComponentInParent<EntityVehicle>();
                return v != null && v.entityId == shooterId;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes through the reflected Entity fields when they were found and through the members
        /// directly otherwise; the quaternion drives the heading math in OnUpdateLive, and the
        /// Euler angles come from the visual rotation.
        /// </summary>
        private void ForceFullRotation(Quaternion physicsRot, Quaternion visualRot)
        {
            try
            {
                if (_fi_qrotation != null) _fi_qrotation.SetValue(this, physicsRot);
                else qrotation = physicsRot;

                Vector3 euler = visualRot.eulerAngles;

                if (_fi_rotation != null) _fi_rotation.SetValue(this, euler);
                else rotation = euler;
            }
            catch
            {
                qrotation = physicsRot;
                rotation  = visualRot.eulerAngles;
            }
        }

        /// <summary>
        /// Looks up qrotation and rotation on Entity, public or not; it retries while either is
        /// missing, and a missing field makes ForceFullRotation assign the member directly.
        /// </summary>
        private static void EnsureRotationFields()
        {
            if (_fi_qrotation != null && _fi_rotation != null) return;
            try
            {
                System.Type t = typeof(Entity);
                _fi_qrotation = t.GetField("qrotation",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _fi_rotation  = t.GetField("rotation",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            catch
            {
                _fi_qrotation = null;
                _fi_rotation  = null;
            }
        }

        /// <summary>
        /// Runs once per run of the program because the flag is set first; any field not found
        /// stays null, and TryForceNoFall and TrySetVelocityZero skip it.
        /// </summary>
        private static void EnsureCommon()
        {
            if (_commonInit) return;
            _commonInit = true;

            _fi_onGround   = FindFieldInHierarchy(typeof(EntityAlive), "onGround");
            _fi_isOnGround = FindFieldInHierarchy(typeof(EntityAlive), "isOnGround");
            _fi_fallTime   = FindFieldInHierarchy(typeof(EntityAlive), "fallTime");

            // Fields live on Entity (inherited by EntityAlive) -> search the full hierarchy.
            _fi_velocityLower = FindFieldInHierarchy(typeof(Entity), "velocity");
            // Both capitalisations are tried, so whichever velocity field exists is cleared; if
            // both exist, both are zeroed.
            _fi_velocityUpper = FindFieldInHierarchy(typeof(Entity), "Velocity");
        }

        // Walks the type hierarchy to find a (possibly non-public) field.
        // Cached per (startType, fieldName) pair -> reflection cost paid once.
        private static FieldInfo FindFieldInHierarchy(Type startType, string fieldName)
        {
            // Example key: the full name of EntityAlive, then "::", then onGround. A field found
            // on a base type is cached under the starting type's key, and a miss is cached as null
            // and never looked up again.
            if (startType == null || string.IsNullOrEmpty(fieldName)) return null;

            string key = startType.FullName + "::" + fieldName;
            FieldInfo cached;
            if (_fieldCache.TryGetValue(key, out cached))
                return cached;

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Walks up through BaseType because GetField with NonPublic does not return private
            // fields declared on base classes.
            for (Type t = startType; t != null; t = t.BaseType)
            {
                FieldInfo fi = t.GetField(fieldName, flags);
                if (fi != null)
                {
                    _fieldCache[key] = fi;
                    return fi;
                }
            }

            _fieldCache[key] = null;
            return null;
        }

        /// <summary>
        /// Builds a mask with every bit set except bit 2, so the collision ray hits every layer but
        /// layer 2; it is computed once and shared.
        /// </summary>
        private static void EnsureRayMask()
        {
            if (_rayMaskInit) return;
            _rayMaskInit = true;
            int ignore = 0;
            ignore |= (1 << 2);
            _rayMask = ~ignore;
        }

        /// <summary>
        /// Credits the owner player when its id is positive, otherwise the shooter, and uses -1
        /// when neither is positive; owner 0 with shooter 171 gives 171. The entity is marked for
        /// unload at the end whether or not the explosion calls succeed.
        /// </summary>
        private void Explode()
        {
            if (exploded) return;
            exploded = true;

            int attackerId = ownerPlayerId > 0 ? ownerPlayerId : shooterId;
            if (attackerId <= 0) attackerId = -1;

            try
            {
                if (!string.IsNullOrEmpty(sndExplode))
                {
                    try { PlayOneShot(sndExplode); } catch { }
                }

                if (!string.IsNullOrEmpty(fxExplode))
                {
                    try { TrySpawnFxOnce(fxExplode, position); }
                    catch (Exception exFx)
                    {
                        try { Log.Warning($"MISSILE TrySpawnFxOnce failed: {exFx}"); } catch { }
                    }
                }
            }
            catch { }

            try
            {
                // Entity radius is rounded to whole blocks, so 2.6 becomes 3 and 0.4 becomes 0;
                // IgnoreHeatMap is always set for this blast.
                var data = new ExplosionData
                {
                    BlastPower    = blastPower,
                    BlockDamage   = blockDamage,
                    BlockRadius   = blockRadius,
                    EntityDamage  = entityDamage,
                    EntityRadius  = Mathf.RoundToInt(entityRadius),
                    ParticleIndex = particleIndex,
                    IgnoreHeatMap = true,
                    BlockTags     = ""
                };

                // With no usable source item, neither the server explosion nor the vehicle damage
                // runs; only sound, effect and unload happen.
                ItemValue srcItem = ResolveSourceItem(attackerId);
                if (srcItem == ItemValue.None)
                {
                    try { Log.Warning("MISSILE Explode(): srcItem is None; skipping ExplosionServer to avoid NRE."); } catch { }
                }
                else
                {
                    try
                    {
                        // The explosion is placed at the missile's current position and block,
                        // with its rotation and the attacker id chosen above.
                        GameManager.Instance.ExplosionServer(
                            position,
                            GetBlockPosition(),
                            qrotation,
                            data,
                            attackerId,
                            0.1f,
                            false,
                            srcItem);
                    }
                    catch (Exception exInner)
                    {
                        try { Log.Warning($"MISSILE Explode() ExplosionServer call failed: {exInner}"); } catch { }
                    }

                    try
                    {
                        // Vehicle damage is a separate pass after the main explosion, and its
                        // failure is logged without stopping the unload.
                        ApplyVehicleExplosionDamage(position, srcItem, attackerId);
                    }
                    catch (Exception exVeh)
                    {
                        try { Log.Warning($"MISSILE ApplyVehicleExplosionDamage failed: {exVeh}"); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                try { Log.Warning($"MISSILE Explode() setup failed: {ex}"); } catch { }
            }

            MarkToUnload();
        }

        /// <summary>
        /// Tries three sources in order: the item cached at Setup, a fresh lookup by ammo name, and
        /// the item the attacker player is holding; a non-player attacker or a missing world leaves
        /// None.
        /// </summary>
        private ItemValue ResolveSourceItem(int attackerId)
        {
            ItemValue srcItem = attackingItem;

            // Re-resolve if caller didn't cache one
            if (srcItem == ItemValue.None && !string.IsNullOrEmpty(ammoItemName))
            {
                try { srcItem = ItemClass.GetItem(ammoItemName); } catch { /* fall through */ }
            }

            // Fallback: holding item (ExplosionServer NREs if we pass None)
            if (srcItem == ItemValue.None)
            {
                Entity e = (world != null) ? world.GetEntity(attackerId) : null;
                if (e is EntityPlayer p) srcItem = p.inventory.holdingItemItemValue;
            }

            return srcItem;
        }

        /// <summary>
        /// Loads the effect asset if it is not yet available, spawns the effect for this entity id,
        /// then places it at the detonation point.
        /// </summary>
        private void TrySpawnFxOnce(string fx, Vector3 posWorld)
        {
            try
            {
                // Ensure asset exists (or is bundled)
                if (!ParticleEffect.IsAvailable(fx))
                    ParticleEffect.LoadAsset(fx);

                Transform tr = ParticleEffect.SpawnParticleEffect(
                    new ParticleEffect(
                        fx,
                        Vector3.zero,
                        1f,
                        Color.clear,
                        null,
                        null,
                        false,
                        1f,
                        ""
                    ),
                    entityId,
                    highPriority: true,
                    renderDetached: false
                );

                if (tr == null) return;

                // Convert WORLD -> LOCAL relative to Origin
                tr.position = posWorld - Origin.position;

                // Make it "one-shot" and short-lived
                var pss = tr.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < pss.Length; i++)
                {
                    // Looping is switched off and each system is cleared and restarted, so the
                    // effect plays one cycle from the start.
                    var main = pss[i].main;
                    main.loop = false;
                    pss[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    pss[i].Play(true);
                }

                // Ensure cleanup even if some module keeps particles alive
                var tmp = tr.gameObject.GetOrAddComponent<TemporaryObject>();
                tmp.life = 8f;  // seconds
                tmp.Restart();
            }
            catch { }
        }

        /// <summary>
        /// Clears the ground flags and fall timer through reflection and removes any downward part
        /// of motion, leaving horizontal and upward motion as they are; it runs in Setup and on
        /// every live frame.
        /// </summary>
        private void TryForceNoFall()
        {
            try
            {
                if (_fi_onGround != null)   _fi_onGround.SetValue(this, false);
                if (_fi_isOnGround != null) _fi_isOnGround.SetValue(this, false);
                if (_fi_fallTime != null)   _fi_fallTime.SetValue(this, 0f);
            }
            catch { }

            Vector3 m = motion;
            if (m.y < 0f) m.y = 0f;
            motion = m;
        }

        /// <summary>
        /// Zeroes whichever velocity fields EnsureCommon found; fields not found are skipped.
        /// </summary>
        private void TrySetVelocityZero()
        {
            try
            {
                if (_fi_velocityLower != null) _fi_velocityLower.SetValue(this, Vector3.zero);
                if (_fi_velocityUpper != null) _fi_velocityUpper.SetValue(this, Vector3.zero);
            }
            catch { }
        }

        /// <summary>
        /// Runs only on the server. Damage and radius are resolved independently from the first
        /// action's properties, then the item's properties, each trying the GM_ names, the plain
        /// vehicle names and the entity explosion values in turn. Example: an action with
        /// GM_VehicleDamage 300 but no radius takes its radius from the action's VehicleRadius or
        /// Explosion.RadiusEntities, then from the item.
        /// </summary>
        private void ApplyVehicleExplosionDamage(Vector3 center, ItemValue srcItem, int attackerId)
        {
            if (!SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer) return;
            if (srcItem == ItemValue.None) return;

            ItemClass ic = srcItem.ItemClass;
            if (ic == null) return;

            DynamicProperties p0 = null;
            try
            {
                if (ic.Actions != null && ic.Actions.Length > 0 && ic.Actions[0] != null)
                    p0 = ic.Actions[0].Properties;
            }
            catch { p0 = null; }

            DynamicProperties p1 = null;
            try { p1 = ic.Properties; } catch { p1 = null; }

            int vehDmg = 0;
            float vehRad = 0f;

            try
            {
                if (p0 != null)
                {
                    vehDmg = StringParsers.ParseSInt32(p0.GetString("GM_VehicleDamage", "0"), 0, -1, NumberStyles.Integer);
                    vehRad = StringParsers.ParseFloat (p0.GetString("GM_VehicleRadius", "0"), 0, -1, NumberStyles.Any);

                    if (vehDmg <= 0) vehDmg = StringParsers.ParseSInt32(p0.GetString("VehicleDamage", "0"), 0, -1, NumberStyles.Integer);
                    if (vehRad <= 0f) vehRad = StringParsers.ParseFloat (p0.GetString("VehicleRadius", "0"), 0, -1, NumberStyles.Any);

                    if (vehDmg <= 0) vehDmg = StringParsers.ParseSInt32(p0.GetString("Explosion.EntityDamage", "0"), 0, -1, NumberStyles.Integer);
                    if (vehRad <= 0f) vehRad = StringParsers.ParseFloat (p0.GetString("Explosion.RadiusEntities", "0"), 0, -1, NumberStyles.Any);
                }

                if ((vehDmg <= 0 || vehRad <= 0f) && p1 != null)
                {
                    if (vehDmg <= 0) vehDmg = StringParsers.ParseSInt32(p1.GetString("GM_VehicleDamage", "0"), 0, -1, NumberStyles.Integer);
                    if (vehRad <= 0f) vehRad = StringParsers.ParseFloat (p1.GetString("GM_VehicleRadius", "0"), 0, -1, NumberStyles.Any);

                    if (vehDmg <= 0) vehDmg = StringParsers.ParseSInt32(p1.GetString("VehicleDamage", "0"), 0, -1, NumberStyles.Integer);
                    if (vehRad <= 0f) vehRad = StringParsers.ParseFloat (p1.GetString("VehicleRadius", "0"), 0, -1, NumberStyles.Any);

                    if (vehDmg <= 0) vehDmg = StringParsers.ParseSInt32(p1.GetString("Explosion.EntityDamage", "0"), 0, -1, NumberStyles.Integer);
                    if (vehRad <= 0f) vehRad = StringParsers.ParseFloat (p1.GetString("Explosion.RadiusEntities", "0"), 0, -1, NumberStyles.Any);
                }
            }
            catch { }

            // Without both a positive damage and a positive radius, no vehicle is touched.
            if (vehDmg <= 0 || vehRad <= 0f)
                return;

            World world = GameManager.Instance.World;

            // The query box is a cube with sides of 2 × vehRad; the distance test below trims it
            // to a sphere.
            var bounds = new Bounds(center, Vector3.one * vehRad * 2f);
            var list = GM_WorldQueries.GetEntitiesInBounds(world, bounds);
            if (list == null) return;

            DamageSource ds = CreateVehicleDamageSource(attackerId, srcItem);

            for (int i = 0; i < list.Count; i++)
            {
                Entity e = list[i];
                if (!(e is EntityVehicle)) continue;

                Vector3 ep = e.GetPosition();
                float d = Vector3.Distance(ep, center);
                if (d > vehRad) continue;

                float t = Mathf.Clamp01(1f - (d / vehRad));
                // Damage falls linearly from full at the centre to 35 percent at the edge and is
                // at least 1. Example: vehDmg 200, vehRad 6 and distance 3 give t 0.5, a factor of
                // 0.675 and 135 damage; at distance 6 it is 70.
                int applied = Mathf.Max(1, Mathf.RoundToInt(vehDmg * (0.35f + 0.65f * t))); // falloff

                TryDamageVehicle(e, applied, ds, attackerId);
            }
        }

        /// <summary>
        /// Calls the best DamageEntity overload with arguments filled by parameter type, then falls
        /// back to ApplyDamage(int) when a vehicle's Health reads the same afterwards; non-vehicles
        /// get no fallback.
        /// </summary>
        private static void TryDamageVehicle(Entity e, int dmg, DamageSource ds, int attackerId)
        {
            try
            {
                if (e == null) return;
                if (dmg <= 0) return;

                if (ds == null)
                    ds = new DamageSourceEntity(EnumDamageSource.External, EnumDamageTypes.Slashing, attackerId);

                // Health change detection for entities that don't mutate Health synchronously
                int before = -1;
                var veh = e as EntityVehicle;
                if (veh != null) before = veh.Health;

                MethodInfo mi = ResolveVehicleDamageMethod(e.GetType());
                if (mi != null)
                {
                    ParameterInfo[] prms = mi.GetParameters();
                    object[] args = new object[prms.Length];

                    // Each parameter gets a value by type: the damage source, the damage amount
                    // for every int, false for bools, 1 for floats, a default instance for enums
                    // and other value types, and null for references.
                    for (int i = 0; i < prms.Length; i++)
                    {
                        Type pt = prms[i].ParameterType;

                        if (typeof(DamageSource).IsAssignableFrom(pt))              args[i] = ds;
                        else if (pt == typeof(int))                                 args[i] = dmg;
                        else if (pt == typeof(bool))                                args[i] = false;
                        else if (pt == typeof(float))                               args[i] = 1f;
                        else if (pt.IsEnum)                                         args[i] = Activator.CreateInstance(pt);
                        else if (pt.IsValueType)                                    args[i] = Activator.CreateInstance(pt);
                        else                                                        args[i] = null;
                    }

                    mi.Invoke(e, args);
                }

                // If health didn't change, call EntityVehicle.ApplyDamage(int) directly
                if (veh != null && before >= 0 && veh.Health == before)
                {
                    // Also reached when no DamageEntity overload was found, since health is then
                    // unchanged; a health of 0 beforehand still qualifies because only -1 marks a
                    // non-vehicle.
                    MethodInfo ad = ResolveVehicleApplyDamageMethod(e.GetType());
                    if (ad != null) ad.Invoke(e, new object[] { dmg });
                }
            }
            catch { }
        }
        /// <summary>
        /// Finds an instance ApplyDamage taking one int, public or not, and caches it per runtime
        /// type; the lookup test ignores a cached null, so a type lacking the method is searched
        /// again on every call.
        /// </summary>
        private static MethodInfo ResolveVehicleApplyDamageMethod(Type t)
        {
            MethodInfo cached;
            if (_applyDamageCache.TryGetValue(t, out cached) && cached != null) return cached;

            MethodInfo mi = null;
            try
            {
                mi = t.GetMethod("ApplyDamage",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new Type[] { typeof(int) },
                    null);
            }
            catch { mi = null; }

            _applyDamageCache[t] = mi;
            return mi;
        }

        // Cache: parameter count check + length needed per overload.
        private static MethodInfo ResolveVehicleDamageMethod(Type t)
        {
            // Accepts DamageEntity overloads whose first three parameters are a DamageSource type,
            // an int and a bool. The first one with a float fourth parameter wins; otherwise the
            // last match found is kept. As with ApplyDamage, a cached null is looked up again next
            // time.
            MethodInfo cached;
            if (_damageEntityCache.TryGetValue(t, out cached) && cached != null)
                return cached;

            MethodInfo best = null;

            try
            {
                MethodInfo[] ms = t.GetMethods(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                for (int i = 0; i < ms.Length; i++)
                {
                    var m = ms[i];
                    if (m.Name != "DamageEntity") continue;

                    ParameterInfo[] p = m.GetParameters();
                    if (p.Length < 3) continue;

                    if (!typeof(DamageSource).IsAssignableFrom(p[0].ParameterType)) continue;
                    if (p[1].ParameterType != typeof(int)) continue;
                    if (p[2].ParameterType != typeof(bool)) continue;

                    best = m;
                    if (p.Length >= 4 && p[3].ParameterType == typeof(float))
                        break; // ideal signature
                }
            }
            catch { best = null; }

            _damageEntityCache[t] = best;
            return best;
        }

        /// <summary>
        /// Prefers the damage source built by GM_Damage and otherwise builds an external slashing
        /// entity source carrying the attacker id and source item; it returns null only if both
        /// fail, and TryDamageVehicle then builds its own.
        /// </summary>
        private static DamageSource CreateVehicleDamageSource(int attackerId, ItemValue srcItem)
        {
            // Prefer the mod's damage source helper
            DamageSource ds = null;
            try
            {
                ds = GM_Damage.CreateMissileDamageSource(attackerId, srcItem);
            }
            catch { ds = null; }

            if (ds != null) return ds;

            // Fallback
            try
            {
                var d = new DamageSourceEntity(EnumDamageSource.External, EnumDamageTypes.Slashing, attackerId);
                try { d.CreatorEntityId = attackerId; } catch { }
                d.AttackingItem = srcItem;
                return d;
            }
            catch { return null; }
        }

        // ---------------------------------------------------------------
        //  STATE FIELDS
        // ---------------------------------------------------------------
        private Vector3 spawnWorld;
        private float maxTravelDistanceSqr; // squared blocks (0 = unlimited)
        private bool lockConfirmedAtFire;

        // ----------------
        // Guided missile mod
        // ----------------
        private static FieldInfo _fi_qrotation;
        private static FieldInfo _fi_rotation;
        /// <summary>
        /// _commonInit and _rayMaskInit are one-shot flags for EnsureCommon and EnsureRayMask;
        /// these statics are shared by every missile instance and never reset.
        /// </summary>
        private static bool      _commonInit;
        private static FieldInfo _fi_onGround;
        private static FieldInfo _fi_isOnGround;
        private static FieldInfo _fi_fallTime;
        private static FieldInfo _fi_velocityLower;
        private static FieldInfo _fi_velocityUpper;
        private static bool      _rayMaskInit;
        private static int       _rayMask;
        /// <summary>
        /// Keyed by full type name plus field name; null entries record misses.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> _fieldCache
            = new Dictionary<string, FieldInfo>(64);
        /// <summary>
        /// Keyed by runtime entity type; entries can be null when no matching method exists.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo> _damageEntityCache
            = new Dictionary<Type, MethodInfo>(16);
        private static readonly Dictionary<Type, MethodInfo> _applyDamageCache
            = new Dictionary<Type, MethodInfo>(16);
    }
}
