/*
 * Draws a tow rope from a tower vehicle's hitch to either a free tip or a cargo vehicle's hitch,
 * and moves a magnet object along with it. A small state machine (Idle, Deploying, Attached,
 * Retracting) is switched from outside through StartDeploy, SetAttached, StartRetract and the
 * ForceIdle methods, and LateUpdate advances the current phase each frame. While deploying, the
 * tip is either simulated locally on a lengthening rope or eased toward remoteTipTarget when
 * isRemote is set. The magnet is an existing transform found on the tower by magnetName, or
 * otherwise a generated cube, and it is set up lazily from LateUpdate.
 */
using UnityEngine;

namespace ElreTix
{
    public class TowRopeRenderer : MonoBehaviour
    {
        /// <summary>
        /// Explicit tower hitch; when null, GetTowerHitchWorld falls back to localAnchorTower
        /// transformed by the tower's PhysicsTransform or transform.
        /// </summary>
        public Transform hitchOnTower;     
        public EntityVehicle tower;

        /// <summary>
        /// Local offset on the tower, used only when hitchOnTower is null.
        /// </summary>
        public Vector3 localAnchorTower;   

        /// <summary>
        /// Cargo-side counterpart of the tower hitch; SetAttached sets it and StartRetract clears
        /// it.
        /// </summary>
        public Transform hitchOnCargo;     
        public EntityVehicle cargo;

        /// <summary>
        /// On a remote world this offset is applied to the cargo's ModelTransform first; otherwise
        /// it is applied to its PhysicsTransform.
        /// </summary>
        public Vector3 localAnchorCargo;   
        
        /// <summary>
        /// When true during a local deploy, PulseMagnet runs the pulse four times faster, scales
        /// the magnet by up to ±18% and tints it toward blue.
        /// </summary>
        public bool nearTarget = false;
        
        /// <summary>
        /// Marks a renderer that mirrors a rope driven elsewhere: deploy eases toward
        /// remoteTipTarget instead of simulating, the magnet does not pulse, and SetAttached does
        /// not parent the magnet to the cargo.
        /// </summary>
        public bool isRemote = false;
        /// <summary>
        /// Zero means unset, and UpdateDeploying then substitutes a point deployLength below the
        /// tower hitch.
        /// </summary>
        public Vector3 remoteTipTarget = Vector3.zero;

        /// <summary>
        /// segments is the number of line vertices and is raised to at least 2 in
        /// ApplyRopeSettings; sag is the base downward bow, which each phase scales.
        /// </summary>
        public int   segments      = 20; public float sag    = 1.2f;
        /// <summary>
        /// descendSpeed is in units per second while deploying and is doubled while retracting.
        /// </summary>
        public float deployLength  = 4f; public float descendSpeed = 2f;
        public float ropeWidth     = 0.03f;
        public Color ropeColor     = new Color(0.15f, 0.15f, 0.15f, 1f);
        /// <summary>
        /// Scales how strongly the sideways speed of the rope midpoint drives sway in
        /// UpdateAttached.
        /// </summary>
        public float swingFactor   = 0.2f;
        /// <summary>
        /// Name looked up on the tower for an existing magnet; if the name is empty or not found, a
        /// cube is generated instead.
        /// </summary>
        public string magnetName     = "TowMagnet";
        /// <summary>
        /// Half the edge of the generated cube; at zero or below, no cube is generated and
        /// PulseMagnet does nothing.
        /// </summary>
        public float  magnetSize     = 0.25f;
        /// <summary>
        /// Multiplies gravity in SimulateTip, so 20 gives a downward acceleration of 196.2 units
        /// per second squared before damping.
        /// </summary>
        public float  magnetWeight   = 20f;
        public Color  magnetColor    = new Color(0.30f, 0.30f, 0.35f, 1f);
        public bool   magnetRequiresMod = false;

        public float  magnetRopeT = 1.0f;
        /// <summary>
        /// Euler offset for the magnet while attached: it is the local rotation when the magnet is
        /// parented, and otherwise it is applied on top of the cargo's rotation.
        /// </summary>
        public Vector3 magnetRotationOffset = Vector3.zero;

        // =====================================================================
        private LineRenderer lr;
        /// <summary>
        /// Reused vertex buffer sized in ApplyRopeSettings; DrawRope overwrites every entry on each
        /// draw.
        /// </summary>
        private Vector3[]    pts;

        private GameObject magnetGO;
        /// <summary>
        /// True only for the generated cube, and it decides whether OnDestroy destroys the magnet
        /// or just hides it.
        /// </summary>
        private bool       magnetIsOwned;
        private Transform  magnetT;
        /// <summary>
        /// SetupMagnetLazy returns early only while this is set and both magnet references are
        /// still alive.
        /// </summary>
        private bool       magnetSetup;

        /// <summary>
        /// Snapshot of a found magnet's world pose, taken together with the tower hitch position
        /// and yaw; the idle branch of LateUpdate replays the magnet's offset from the hitch,
        /// turned by the tower's change in yaw.
        /// </summary>
        private Vector3    magnetIdlePos;
        private Quaternion magnetIdleRot;
        private Vector3    magnetIdleScale;
        private Vector3    magnetIdleHitchPos;
        private float      magnetIdleHitchYaw;
        /// <summary>
        /// Set only for a magnet found on the tower, so a generated cube does not follow the hitch
        /// while idle.
        /// </summary>
        private bool       magnetIdleSaved;

        /// <summary>
        /// Retracting returns to Idle by itself once the length drops to 0.05; the ForceIdle
        /// methods jump to Idle from any phase.
        /// </summary>
        public  enum Phase { Idle, Deploying, Attached, Retracting }
        public  Phase phase = Phase.Idle;

        /// <summary>
        /// Free tip in world space; it is updated while deploying and retracting but not while
        /// attached.
        /// </summary>
        public Vector3 TipPosition => tipPos;

        // =====================================================================
        private Vector3 tipPos;
        /// <summary>
        /// Velocity of the tip, used only by SimulateTip on the local deploy path.
        /// </summary>
        private Vector3 tipVel;
        /// <summary>
        /// Grows toward deployLength while deploying and shrinks toward zero while retracting.
        /// </summary>
        private float   currentLen;
        /// <summary>
        /// Roll of the attached rope around its own axis, in degrees, clamped to ±30.
        /// </summary>
        private float   swayAngle;
        private float   swayVel;
        /// <summary>
        /// Midpoint from the previous attached frame; SetAttached clears lastMidSet so that the
        /// first frame measures no sideways speed.
        /// </summary>
        private Vector3 lastMid;
        private bool    lastMidSet;
        private float   pulseTimer;

        // =====================================================================
        private void Awake()
        {
            // ВАЖНО: LineRenderer создаём на отдельном дочернем GameObject,
            // а НЕ на этом же объекте.
            //
            // Дочерний LineRenderer с useWorldSpace=true рисует вершины в мировых
            // координатах, поэтому scale родителя на них не влияет.
            var lrGO = new GameObject("TowRopeLineRenderer");
            // With worldPositionStays false, the child sits at the parent's origin.
            lrGO.transform.SetParent(transform, false);

            lr = lrGO.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows    = false;
            // Sizes the buffer and styles the line; it also leaves the line hidden until a phase
            // draws it.
            ApplyRopeSettings();
        }

        // Width, colour and segments; run again once VehicleTowSystem has set the XML values.
        public void ApplyRopeSettings()
        {
            lr.widthMultiplier   = ropeWidth;
            // Two corner and cap vertices slightly round the joints and ends.
            lr.numCornerVertices = lr.numCapVertices = 2;
            // Falls back to an unlit shader if the sprite shader is not found; each call creates a
            // new material.
            var ropeMat = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"));
            if (ropeMat != null) ropeMat.color = ropeColor;
            lr.material   = ropeMat;
            lr.startColor = lr.endColor = ropeColor;

            // A change to segments takes effect only when this runs again; the floor of two points
            // keeps the divisor n-1 in DrawRope above zero.
            pts = new Vector3[Mathf.Max(2, segments)];
            lr.positionCount = pts.Length;
            lr.enabled = false;
        }
        private void OnDestroy()
        {
            // The child line object is not destroyed with this component by default, so it is
            // removed here.
            if (lr != null && lr.gameObject != null) Destroy(lr.gameObject);
            if (magnetGO != null)
            {
                // A magnet found on the tower was only detached, not created here, so it is hidden
                // rather than destroyed.
                if (magnetIsOwned) Destroy(magnetGO);
                else magnetGO.SetActive(false);
            }
        }

        /// <summary>
        /// Runs every LateUpdate. When neither a named magnet nor a positive magnetSize yields a
        /// magnet, the lookup repeats on every frame.
        /// </summary>
        private void SetupMagnetLazy()
        {
            // если ранее setup, но объект magnet оказался уничтожен
            // — сбрасываем и пересоздаём
            if (magnetSetup)
            {
                bool magnetAlive = (magnetGO != null) && (magnetT != null);
                if (magnetAlive) return;
                magnetSetup = false;
                magnetGO = null;
                magnetT = null;
                magnetIsOwned = false;
                magnetIdleSaved = false;
            }
            // Set before the lookup so that the early return above takes effect once a magnet
            // exists.
            magnetSetup = true;

            if (!string.IsNullOrEmpty(magnetName) && tower != null)
            {
                magnetT = VehicleTowSystem.FindHitchTransformPublic(tower, magnetName);
                if (magnetT != null)
                {
                    magnetGO = magnetT.gameObject;
                    magnetIsOwned = false;

                    // Запоминаем реальные world-значения МАГНИТА в idle
                    // и позицию хитча башни в этот момент.
                    magnetIdlePos     = magnetT.position;
                    magnetIdleRot     = magnetT.rotation;
                    magnetIdleScale   = magnetT.lossyScale;
                    magnetIdleHitchPos = GetTowerHitchWorld();
                    // Tower yaw at snapshot time, which is the reference for the idle-follow
                    // rotation.
                    magnetIdleHitchYaw = (tower != null) ? (tower.PhysicsTransform ?? tower.transform).eulerAngles.y : 0f;
                    magnetIdleSaved    = true;

                    // Отвязываем магнит от прежнего родителя, сохраняя мировую позицию.
                    magnetT.SetParent(null, true);

                    RefreshMagnetVisibility();
                    return;
                }
            }

            // Neither a named magnet nor a positive size, so the renderer runs without a magnet.
            if (magnetSize <= 0f) return;
            magnetGO = GameObject.CreatePrimitive(PrimitiveType.Cube);
            magnetGO.name = "TowMagnet_Generated";
            // Edge length is twice magnetSize, so 0.25 gives a 0.5 cube, which is the rest scale
            // PulseMagnet also uses.
            magnetGO.transform.localScale = Vector3.one * magnetSize * 2f;
            // Removing the collider keeps the visual cube out of physics.
            Destroy(magnetGO.GetComponent<Collider>());

            var magRender = magnetGO.GetComponent<MeshRenderer>();
            if (magRender != null)
            {
                Material idleMat = new Material(Shader.Find("Standard") ?? Shader.Find("Sprites/Default"));
                if (idleMat != null)
                {
                    idleMat.color = magnetColor;
                    // Any exception from these property writes is swallowed, so setup continues.
                    try { idleMat.SetFloat("_Metallic", 0.9f); idleMat.SetFloat("_Glossiness", 0.7f); } catch { }
                }
                magRender.material = idleMat;
            }
            magnetT = magnetGO.transform;
            magnetIsOwned = true;
            RefreshMagnetVisibility();
        }

        /// <summary>Применить флаг «показывать магнит только при наличии нужного мода на башне»</summary>
        private void RefreshMagnetVisibility()
        {
            if (magnetGO == null) return;
            // Without the requirement the magnet is always shown; with it, visibility follows the
            // tower's mod state each time this runs.
            bool show = !magnetRequiresMod || VehicleTowSystem.TowerHasRequiredMod(tower);
            magnetGO.SetActive(show);
        }

        // =====================================================================
        public void ForceEnableLineRenderer()
        {
            // Only turns the line on: its vertices stay as last drawn, and LateUpdate hides the
            // line again while Idle.
            if (lr != null)
            {
                lr.enabled = true;
            }
        }

        /// <summary>
        /// The tip starts at the tower hitch with zero length and no velocity, so the rope grows
        /// out of the hitch.
        /// </summary>
        public void StartDeploy()
        {
            Vector3 start = GetTowerHitchWorld();
            tipPos = start;
            tipVel = Vector3.zero;
            currentLen = 0f; 
            phase = Phase.Deploying;
            lr.enabled = true;
            RefreshMagnetVisibility();
        }

        /// <summary>
        /// Switches to drawing between the two hitches; UpdateAttached skips any frame in which the
        /// cargo hitch resolves to zero.
        /// </summary>
        public void SetAttached(Transform cargoHitch, EntityVehicle cargoEntity, Vector3 cargoLocal)
        {
            hitchOnCargo  = cargoHitch;
            cargo         = cargoEntity;
            localAnchorCargo = cargoLocal;
            phase = Phase.Attached;
            // Makes the next attached frame reseed the midpoint, so the jump from an old position
            // is not counted as sway speed.
            lastMidSet = false;

            lr.enabled = true;
            RefreshMagnetVisibility();

            // На сервере (и только для локального рендерера) магнит привязывается к кузову груза.
            var world = GameManager.Instance?.World;
            bool isServerWorld = world != null && !world.IsRemote();
            // On a non-remote world with a local renderer, parenting carries the magnet with the
            // cargo body, and UpdateAttached then only sets its local rotation.
            if (isServerWorld && !isRemote && magnetT != null && cargo != null)
            {
                try
                {
                    Transform cargoRoot = cargo.PhysicsTransform ?? cargo.transform;
                    // worldPositionStays true keeps the magnet where it is at the moment of
                    // parenting.
                    magnetT.SetParent(cargoRoot, true);
                }
                catch { }
            }
        }

        public void StartRetract()
        {
            // The magnet is unparented first so that it follows the tip, not the cargo, while the
            // rope reels in.
            if (magnetT != null)
            {
                try { magnetT.SetParent(null, true); } catch { }
            }
            
            Vector3 start = GetCargoHitchWorld();
            // Zero means there is no cargo hitch, so the tip is placed currentLen below the tower
            // hitch instead.
            if (start != Vector3.zero) tipPos = start;
            else tipPos = GetTowerHitchWorld() - Vector3.up * currentLen;
            
            // Length restarts from the real hitch-to-tip distance: a cargo hitch 3 below and 4
            // beside gives 5. The 0.05 floor equals the stop threshold, so a floored rope goes
            // Idle on its next running frame.
            currentLen = Vector3.Distance(GetTowerHitchWorld(), tipPos);
            currentLen = Mathf.Max(currentLen, 0.05f);
            tipVel = Vector3.zero;
            // With cargo cleared, GetCargoHitchWorld returns zero from here on.
            cargo          = null;
            hitchOnCargo   = null;
            phase = Phase.Retracting;
            lr.enabled = true;
            RefreshMagnetVisibility();
        }

        /// <summary>
        /// Unlike ForceIdleNoCallback, this reports the tower id to
        /// VehicleTowSystem.OnRopeWentIdle.
        /// </summary>
        public void ForceIdle()
        {
            if (magnetT != null)
            {
                try { magnetT.SetParent(null, true); } catch { }
            }
            phase        = Phase.Idle;
            lr.enabled   = false;
            // Visibility is reapplied only once lazy setup has run.
            if (magnetSetup && magnetGO != null)
            {
                bool show = !magnetRequiresMod || VehicleTowSystem.TowerHasRequiredMod(tower);
                magnetGO.SetActive(show);
            }

            if (tower != null) VehicleTowSystem.OnRopeWentIdle(tower.entityId);
        }

        /// <summary>
        /// Same reset, but VehicleTowSystem is not notified; LateUpdate uses this when the tower is
        /// gone.
        /// </summary>
        public void ForceIdleNoCallback()
        {
            if (magnetT != null)
            {
                try { magnetT.SetParent(null, true); } catch { }
            }
            phase      = Phase.Idle;
            lr.enabled = false;
            if (magnetSetup && magnetGO != null)
            {
                bool show = !magnetRequiresMod || VehicleTowSystem.TowerHasRequiredMod(tower);
                magnetGO.SetActive(show);
            }
        }

        private void LateUpdate()
        {
            // Runs before the tower check, so the magnet exists before any phase logic.
            SetupMagnetLazy();

            // ======== ЗАЩИТА ОТ УМЕРШЕЙ/УНИЧТОЖЕННОЙ БАШНИ ========
            bool towerAlive = (tower != null) && (tower.gameObject != null);
            if (!towerAlive)
            {
                // Башня умерла/выгружена — переводим рендерер в idle без callback'а.
                if (phase != Phase.Idle) ForceIdleNoCallback();
                return;
            }

            // Пауза (deltaTime = 0): кадр пропускаем, активная верёвка остаётся видимой.
            if (Time.deltaTime <= 0f) { if (phase != Phase.Idle) lr.enabled = true; return; }

            if (phase == Phase.Idle)
            {
                // Keeps the line hidden while idle, including after a call to
                // ForceEnableLineRenderer.
                lr.enabled = false;

                // В idle магнит следует за хитчем башни: за его смещением и поворотом башни по yaw.
                if (magnetSetup && magnetT != null && magnetGO != null && magnetGO.activeSelf && magnetIdleSaved)
                {
                    // Example: the tower has turned 90 degrees since the snapshot, and the magnet
                    // was saved 1 unit along z from the hitch; the offset becomes 1 unit along x
                    // from the current hitch.
                    Quaternion turn = Quaternion.Euler(0f, (tower.PhysicsTransform ?? tower.transform).eulerAngles.y - magnetIdleHitchYaw, 0f);
                    magnetT.position = GetTowerHitchWorld() + turn * (magnetIdlePos - magnetIdleHitchPos);
                    magnetT.rotation = turn * magnetIdleRot;
                }
                return;
            }

            Vector3 start = GetTowerHitchWorld();
            // Zero is the marker for an unresolved hitch, so the frame is skipped and the line is
            // left as it was.
            if (start == Vector3.zero)
                return;

            switch (phase)
            {
        case Phase.Deploying: UpdateDeploying(start); break;
        case Phase.Attached:  UpdateAttached(start); break;
                case Phase.Retracting: UpdateRetracting(start); break;
            }
        }

        // =====================================================================
        private void UpdateDeploying(Vector3 start)
        {
            if (isRemote)
            {
                // Easing by 12×deltaTime closes about a fifth of the remaining gap per frame at 60
                // fps.
                if (remoteTipTarget == Vector3.zero) remoteTipTarget = start - Vector3.up * deployLength;
                tipPos = Vector3.Lerp(tipPos, remoteTipTarget, Time.deltaTime * 12f);
            }
            else
            {
                // With defaults, the rope reaches 4 units in two seconds, and the tip falls under
                // simulated gravity within that length.
                currentLen = Mathf.MoveTowards(currentLen, deployLength, descendSpeed * Time.deltaTime);
                SimulateTip(start, currentLen);
            }
            
            PlaceMagnetAtTip();
            if (!isRemote) PulseMagnet();
            // Uses 30% of sag, and DrawRope scales it down further as the rope gets steeper, so a
            // hanging tip draws almost straight.
            DrawRope(start, tipPos, sag * 0.3f, 0f);
        }

        private void UpdateRetracting(Vector3 start)
        {
            // Twice descendSpeed, so with defaults a 4-unit rope reels in within one second.
            currentLen = Mathf.MoveTowards(currentLen, 0f, descendSpeed * 2f * Time.deltaTime);
            
            if (currentLen <= 0.05f) 
            {
                // Finishing a retract notifies VehicleTowSystem through ForceIdle.
                ForceIdle();
            }
            else
            {
                Vector3 targetTip = start - Vector3.up * currentLen;
                // The tip is pulled up toward the shortening length with 8×deltaTime easing.
                tipPos = Vector3.Lerp(tipPos, targetTip, Time.deltaTime * 8f);
                PlaceMagnetAtTip();
                DrawRope(start, tipPos, sag * 0.2f, 0f);
            }
        }

        private void UpdateAttached(Vector3 start)
        {
            // Тросик идёт между хитчем башни и хитчем груза.
            Vector3 end = GetCargoHitchWorld();
            // If the cargo hitch cannot be resolved, the rope stays as last drawn.
            if (end == Vector3.zero) return;
            
            Vector3 mid = (start + end) * 0.5f;
            // Falls back to a forward axis when the hitches nearly coincide. perp is horizontal
            // and becomes zero for a vertical rope, which gives no sway input.
            Vector3 dir = (end - start).magnitude > 0.01f ? (end - start).normalized : Vector3.forward;
            Vector3 perp = Vector3.Cross(dir, Vector3.up).normalized;

            if (!lastMidSet) { lastMid = mid; lastMidSet = true; }

            // раскачка: swayAngle + swayVel от поперечной скорости середины троса
            float timeDelta = Time.deltaTime;
            // deltaTime is above zero here because LateUpdate returns while paused.
            float lateralSpeed  = Vector3.Dot((mid - lastMid) / timeDelta, perp);
            // Damped spring: the -8 term pulls the angle back to zero, and sideways movement
            // pushes it the opposite way, scaled by swingFactor. The 0.85 factor drains velocity
            // once per frame, so damping depends on frame count.
            swayVel  += (-8f * swayAngle - lateralSpeed * swingFactor) * timeDelta;
            swayVel  *= 0.85f;
            swayAngle += swayVel * timeDelta;
            swayAngle = Mathf.Clamp(swayAngle, -30f, 30f);
            lastMid = mid;
            
            // Провис зависит от расстояния между хитчами.
            float lenGap  = Vector3.Distance(start, end);
            // Example with sag 1.2: hitches 2 apart give 0.48 + 1.2×0.3 = 0.84; from about 6.67
            // apart the clamp holds it at 1.68.
            float sagAmt = (sag * 0.4f) + sag * Mathf.Clamp01(lenGap * 0.15f);
            DrawRope(start, end, sagAmt, swayAngle);
            
            // Магнит ставится на хитч груза каждый кадр.
            if (magnetT != null && magnetGO != null && magnetGO.activeSelf)
            {
                magnetT.position = end;

                // A magnet parented to the cargo inherits its rotation, so the offset is local.
                // Otherwise the world rotation comes from the cargo's model, physics or root
                // transform.
                if (magnetT.parent != null)
                {
                    magnetT.localRotation = Quaternion.Euler(magnetRotationOffset);
                }
                else
                {
                    Quaternion cargoRot = Quaternion.identity;
                    if (cargo != null)
                    {
                        Transform rotPt = cargo.ModelTransform ?? cargo.PhysicsTransform ?? cargo.transform;
                        if (rotPt != null) cargoRot = rotPt.rotation;
                    }
                    magnetT.rotation = cargoRot * Quaternion.Euler(magnetRotationOffset);
                }
            }
        }

        /// <summary>
        /// Semi-implicit Euler step (gravity, then damping, then position) under a one-sided length
        /// constraint: the rope may go slack but never stretches.
        /// </summary>
        private void SimulateTip(Vector3 start, float maxLen)
        {
            float dt = Time.deltaTime;

            Vector3 gravity = Vector3.down * (9.81f * magnetWeight);

            // Frame-rate independent damping: one 60 fps frame keeps 65% of the velocity, and one
            // 30 fps frame keeps 0.65² ≈ 42%.
            float framerateDamp = Mathf.Pow(0.65f, dt * 60f);
            tipVel = (tipVel + gravity * dt) * framerateDamp;
            tipPos += tipVel * dt;

            Vector3 delta = tipPos - start;
            float dist = delta.magnitude;
            if (dist > maxLen && maxLen > 0.001f)
            {
                Vector3 dir = delta / dist;
                // Removes only the outward velocity along the rope and keeps tangential motion, so
                // the tip can swing.
                tipVel -= dir * Mathf.Max(0f, Vector3.Dot(tipVel, dir));
                tipPos  = start + dir * maxLen;
            }
            else if (maxLen <= 0.001f)
            {
                // A rope of near-zero length pins the tip to the hitch.
                tipPos = start;
                tipVel = Vector3.zero;
            }
        }

        private void PlaceMagnetAtTip()
        {
            // A hidden magnet is not moved.
            if (magnetT != null && magnetGO != null && magnetGO.activeSelf) magnetT.position = tipPos;
        }

        /// <summary>
        /// Builds a parabola from a to b that drops by up to effectiveSag at the middle, then rolls
        /// the whole curve by swayDeg around the a–b axis through the midpoint.
        /// </summary>
        private void DrawRope(Vector3 a, Vector3 b, float sagAmt, float swayDeg)
        {
            lr.enabled = true;
            int n = pts.Length;
            Vector3 diff = b - a;
            float dist = diff.magnitude;
            // Coincident ends leave the previous vertices in place, but the line stays enabled.
            if (dist < 0.001f) return;
            Vector3 axis = diff / dist;
            Quaternion rot = Quaternion.AngleAxis(swayDeg, axis);
            
            Vector3 mid = (a + b) * 0.5f;
            
            float horDist = new Vector3(diff.x, 0f, diff.z).magnitude;
            float horRatio = horDist / dist;
            // Sag scales with the horizontal share of the span: 3 across and 4 down gives a ratio
            // of 0.6, and a vertical rope gets none.
            float effectiveSag = sagAmt * horRatio;
            
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)(n - 1);
                // 4t(1−t) is 0 at both ends and 1 at t=0.5, so the midpoint drops by exactly
                // effectiveSag.
                float drop = 4f * effectiveSag * t * (1f - t);
                Vector3 sagPoint = Vector3.Lerp(a, b, t) - Vector3.up * drop;
                Vector3 localProj = sagPoint - mid;
                Vector3 rotated = rot * localProj;
                Vector3 worldPos = mid + rotated;
                pts[i] = worldPos;
            }
            lr.SetPositions(pts);
        }

        private void PulseMagnet()
        {
            // Called only on the local deploy path; it overwrites the localScale of whichever
            // magnet is in use, including a found one.
            if (magnetT == null || magnetGO == null || !magnetGO.activeSelf || magnetSize <= 0f) return;
            pulseTimer += Time.deltaTime * (nearTarget ? 8f : 2f);
            float targetScale = magnetSize * 2f;
            // With size 0.25 the scale swings between 0.41 and 0.59.
            float pulseScale = nearTarget ? targetScale * (1f + Mathf.Sin(pulseTimer) * 0.18f) : targetScale;
            magnetT.localScale = Vector3.one * pulseScale;
            // Renderer.material returns a per-renderer material instance, so the tint affects only
            // this magnet.
            var magnetRend = magnetGO.GetComponent<MeshRenderer>();
            if (magnetRend?.material != null)
                magnetRend.material.color = nearTarget
                    ? Color.Lerp(magnetColor, new Color(0.10f, 0.40f, 1f), 0.7f)
                    : magnetColor;
        }

        // =====================================================================
        // Мировые позиции хитчей.
        // hitchOnTower/hitchOnCargo если есть, фоллбэк — TransformPoint локального якоря.
        // =====================================================================
        private Vector3 GetTowerHitchWorld()
        {
            // Returns Vector3.zero when nothing resolves, and callers treat zero as having no
            // hitch.
            if (hitchOnTower != null) return hitchOnTower.position;
            if (tower == null) return Vector3.zero;
            Transform root = tower.PhysicsTransform ?? tower.transform;
            return root != null ? root.TransformPoint(localAnchorTower) : Vector3.zero;
        }

        private Vector3 GetCargoHitchWorld()
        {
            // A remote world takes the anchor from the ModelTransform first, the same transform
            // UpdateAttached uses to rotate an unparented magnet.
            if (hitchOnCargo != null) return hitchOnCargo.position;
            if (cargo == null) return Vector3.zero;
            var world = GameManager.Instance?.World;
            if (world != null && world.IsRemote())
            {
                // клиент: используем модель груза
                Transform mt = cargo.ModelTransform ?? cargo.PhysicsTransform ?? cargo.transform;
                return mt != null ? mt.TransformPoint(localAnchorCargo) : Vector3.zero;
            }
            Transform root = cargo.PhysicsTransform ?? cargo.transform;
            return root != null ? root.TransformPoint(localAnchorCargo) : Vector3.zero;
        }
    }
}
