/*
 * Couples one vehicle (the tower) to another (the cargo) with a Unity ConfigurableJoint, and keeps
 * that coupling in step between the server and its clients. Input enters through ToggleHitch,
 * which either moves a rope renderer between deploying and retracting or asks for an attach. On
 * the server, Attach_Internal records a TowLink and lightens the cargo's rigidbody. A
 * TowedTrailerBehaviour on the cargo then brings it to the hitch before Attach_FinalizeJoint
 * creates the joint and zeroes the wheels' torque and grip, and Detach restores the values stored
 * in the link. Shared state lives in static dictionaries keyed by entity id, and the ServerTick
 * methods need repeated calls with a delta time to rebroadcast cargo state and rope tips and to
 * rebuild lost joints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ElreTix
{
    public static class VehicleTowSystem
    {
        /// <summary>
        /// Per-tow record kept in activeTows under the tower's id; the orig* fields snapshot cargo
        /// rigidbody and wheel settings during attach so the server's Detach can put them back.
        /// </summary>
        public class TowLink
        {
            public int towerId, cargoId;
            public ConfigurableJoint joint;
            public Rigidbody cargoRB;
            /// <summary>
            /// Captured before the server scales the mass; Detach and ServerTickLinkRepair treat a
            /// value of zero or less as having no stored mass and skip the restore or the scaling.
            /// </summary>
            public float origMass, origDrag, origAngularDrag;
            public WheelCollider[] cargoWheels;
            /// <summary>
            /// Parallel to cargoWheels index for index; a null wheel leaves its slot at the default
            /// and is skipped on restore.
            /// </summary>
            public float[] origMotorTorque, origBrakeTorque;
            public WheelFrictionCurve[] origSideFriction;
            public TowedTrailerBehaviour trailerBehaviour;
            public TowRopeRenderer ropeRenderer;
            /// <summary>
            /// Countdown in seconds for ServerTickStateSyncs; it starts at zero, so a new link is
            /// resent on its first tick.
            /// </summary>
            public float syncTimer;
            /// <summary>
            /// Read from the tower's TowHitchAerial property at attach; selects rope-end anchoring
            /// and the aerial joint limits.
            /// </summary>
            public bool isAerial;
        }

        #region Towed trailer behaviour
        /// <summary>
        /// Runs on the cargo vehicle. On the server it drives the approach, moving the cargo
        /// kinematically until its anchor meets the tower's anchor, then fires onArrived; after
        /// that it damps sway and spins the wheel meshes. With isClientSide set, physics is left
        /// alone and only the model is eased toward the hitch.
        /// </summary>
        public class TowedTrailerBehaviour : MonoBehaviour {
            public bool isApproaching;
            /// <summary>
            /// swayDamping is the fraction of angular velocity removed each fixed step once the
            /// approach is over: 0.08 keeps 92% per step. approachMinDist is the snap distance in
            /// metres.
            /// </summary>
            public float swayDamping = 0.08f, approachSpeed = 3f, approachMinDist = 0.08f;
            public bool aerialApproach;
            public EntityVehicle targetTower;
            /// <summary>
            /// Both anchors are local: the tower's relative to its physics transform, the cargo's
            /// relative to its rigidbody pose.
            /// </summary>
            public Vector3 targetLocalOnTower, anchorLocalOnCargo;
            /// <summary>
            /// Invoked on arrival and then set to null, so it runs once per approach unless
            /// reassigned.
            /// </summary>
            public Action onArrived;
            public bool isClientSide;
            /// <summary>
            /// When above zero, the approach target hangs this many metres straight below
            /// aerialHitchLocal instead of sitting at targetLocalOnTower.
            /// </summary>
            public float aerialRopeLength;
            public Vector3 aerialHitchLocal;
            Rigidbody rb;
            Transform physicsT, modelT;
            EntityVehicle entity;
            /// <summary>
            /// blendIn rises from 0 to 1 over BLEND_DURATION seconds on the client, easing the
            /// model onto the hitch instead of snapping it.
            /// </summary>
            float blendIn; const float BLEND_DURATION = 0.5f;
            /// <summary>
            /// Cached once on Awake; if the vehicle has no rigidbody yet, rb stays null and
            /// FixedUpdate does nothing.
            /// </summary>
            void Awake() { entity=GetComponent<EntityVehicle>(); rb=entity?.vehicleRB; physicsT=rb?.transform; if(entity!=null)modelT=entity.ModelTransform; }
            /// <summary>
            /// Server-side physics step. After the approach ends, each step removes swayDamping of
            /// the angular velocity (dynamic bodies only) and spins the wheel meshes from the
            /// rigidbody's velocity.
            /// </summary>
            void FixedUpdate() {
                if(rb==null||entity==null)return;
                // Clients never move the cargo rigidbody; they only adjust the visual model in
                // LateUpdate.
                if(isClientSide)return;
                if(isApproaching){
                    // Losing the tower ends the approach without calling onArrived, so no joint is
                    // made.
                    Transform tR=targetTower?.PhysicsTransform ?? targetTower?.transform;
                    if(tR==null){isApproaching=false;return;}
                    Vector3 tAnchor;
                    // Aerial target: a point aerialRopeLength below the tower hitch, recomputed
                    // every step so it follows the moving tower.
                    if(aerialRopeLength>0f){
                        Vector3 hw=tR.TransformPoint(aerialHitchLocal);
                        tAnchor=hw-Vector3.up*aerialRopeLength;
                    } else {
                        tAnchor=tR.TransformPoint(targetLocalOnTower);
                    }
                    Vector3 myA=rb.position+rb.rotation*anchorLocalOnCargo;
                    Vector3 toAnchor=tAnchor-myA; float dist=toAnchor.magnitude;
                    // Snap: the remaining offset is added directly, velocities are cleared so the
                    // joint starts from rest, and the body is made dynamic before onArrived builds
                    // the joint. With approachMinDist 0.08, a 0.05 m gap closes in one jump.
                    if(dist<=approachMinDist){
                        rb.isKinematic=false;rb.position+=toAnchor;
                        rb.velocity=rb.angularVelocity=Vector3.zero;
                        isApproaching=false;onArrived?.Invoke();onArrived=null;
                    } else {
                        // Kinematic while approaching, so gravity doesn't act against
                        // MovePosition. The step is the distance allowed per physics tick:
                        // approachSpeed 3 with a 0.02 s fixed step gives 0.06 m, and Min keeps the
                        // final move from overshooting.
                        rb.isKinematic=true;
                        float step=approachSpeed*Time.fixedDeltaTime;
                        if(aerialApproach){
                            // Aerial cargo travels straight along the 3D offset.
                            rb.MovePosition(rb.position+toAnchor.normalized*Mathf.Min(step,dist));
                        } else {
                            // Ground cargo moves only in the horizontal plane; height is corrected
                            // below by pitching, not by lifting.
                            Vector3 hDir=new Vector3(toAnchor.x,0f,toAnchor.z);
                            if(hDir.magnitude>0.001f)rb.MovePosition(rb.position+hDir.normalized*Mathf.Min(step,hDir.magnitude));
                            float diffY=tAnchor.y-myA.y;
                            if(Mathf.Abs(diffY)>0.01f){
                                // Pivot for the pitch is the anchor mirrored through the cargo's
                                // local X axis (y and z negated), so tilting about it raises or
                                // lowers the anchor end while the opposite end stays close to
                                // where it is.
                                Vector3 lZero=new Vector3(anchorLocalOnCargo.x,-anchorLocalOnCargo.y,-anchorLocalOnCargo.z);
                                Vector3 aZero=rb.position+rb.rotation*lZero;
                                // Lever arm for the pitch step: horizontal distance between the
                                // cargo anchor and its mirror point, floored at 0.1 m so the
                                // division and Asin below never see zero or a tiny length.
                                float aLen=Mathf.Max(0.1f,Vector3.Distance(new Vector3(myA.x,0f,myA.z),new Vector3(aZero.x,0f,aZero.z)));
                                // Angle needed to lift the anchor by diffY over the lever aLen,
                                // capped so the anchor end moves no more than step per tick.
                                // Example: diffY 0.5 and aLen 2 give asin(0.25) ≈ 14.5°, but step
                                // 0.06 caps it at 0.03 rad ≈ 1.72°, so the gap closes over several
                                // ticks. 57.29578 converts radians to degrees.
                                float pitchDeg=Mathf.Clamp(57.29578f*Mathf.Asin(Mathf.Clamp(diffY/aLen,-1f,1f)),-(step/aLen)*57.29578f,(step/aLen)*57.29578f);
                                // The position is rotated around aZero and the orientation by the
                                // same quaternion, so the body turns about the pivot rather than
                                // its own centre.
                                Quaternion pq=Quaternion.AngleAxis(-pitchDeg,rb.rotation*Vector3.right);
                                rb.MovePosition(aZero+pq*(rb.position-aZero));
                                rb.MoveRotation(pq*rb.rotation);
                            }
                        }
                    }
                } else { if(!rb.isKinematic)rb.angularVelocity*=1f-swayDamping; AnimateWheelsFromVelocity(rb.velocity,Time.fixedDeltaTime); }
            }
            /// <summary>
            /// On a client the model is predicted. On a non-remote world, the model is copied from
            /// the physics transform every frame so the visual matches the body after physics moved
            /// it.
            /// </summary>
            void LateUpdate() {
                if(isClientSide){
                    ClientPredictVisual();
                }else if(physicsT!=null&&modelT!=null&&(GameManager.Instance?.World is World w&&!w.IsRemote())){ modelT.position=physicsT.position; modelT.rotation=physicsT.rotation; }
            }
            /// <summary>
            /// Eases the cargo model toward the position that would put its anchor on the tower's
            /// hitch, keeping its current rotation. Horizontal axes use blendIn, height uses 30% of
            /// it: at blendIn 0.5 the model moves halfway horizontally but only 15% vertically.
            /// Each frame lerps from the current position, so at blendIn 1 it lands exactly.
            /// </summary>
            void ClientPredictVisual() {
                if(entity==null||targetTower==null)return;
                if(modelT==null)modelT=entity.ModelTransform;
                if(modelT==null)return;
                if(aerialApproach){
                    /* aerial: только вращаем колёса локально */
                    ClientAnimateWheelsLocal();
                    return;
                }
                blendIn=Mathf.MoveTowards(blendIn,1f,Time.deltaTime/BLEND_DURATION);
                // Tower pose falls back from the physics transform to the model transform, then to
                // the root transform.
                Transform tR=targetTower.PhysicsTransform;
                if(tR==null)tR=targetTower.ModelTransform;
                if(tR==null)tR=targetTower.transform;
                if(tR==null)return;
                Vector3 tA=tR.TransformPoint(targetLocalOnTower);
                Quaternion q=modelT.rotation;
                // Model position that would put the cargo anchor exactly on the tower anchor with
                // the current rotation.
                Vector3 mA=tA-(q*anchorLocalOnCargo);
                Vector3 c=modelT.position;
                float bx=Mathf.Lerp(c.x,mA.x,blendIn),bz=Mathf.Lerp(c.z,mA.z,blendIn),by=Mathf.Lerp(c.y,mA.y,blendIn*0.3f);
                modelT.position=new Vector3(bx,by,bz);
                ClientAnimateWheelsLocal();
            }
            /// <summary>
            /// Spins tire meshes from the tower's velocity projected on the cargo model's forward
            /// axis. A missing or kinematic tower rigidbody is passed over in favour of
            /// vehicle.CurrentVelocity. Any exception leaves the speed at zero.
            /// </summary>
            void ClientAnimateWheelsLocal(){
                if(entity?.wheels==null||entity.wheels.Length==0)return;
                if(modelT==null)return;
                float dot=0f;
                try{
                    Vector3 tv=Vector3.zero;
                    var tRB=targetTower?.vehicleRB;
                    if(tRB!=null&&!tRB.isKinematic)tv=tRB.velocity;
                    else if(targetTower?.vehicle!=null)tv=targetTower.vehicle.CurrentVelocity;
                    dot=Vector3.Dot(tv,modelT.forward);
                }catch{}
                foreach(var w in entity.wheels){
                    if(w==null||w.tireT==null)continue;
                    float r=w.wheelC!=null?Mathf.Max(0.01f,w.wheelC.radius):0.4f;
                    // spd is in revolutions per minute: speed over circumference, times 60.
                    // tireSpin then advances by rpm × 6 degrees per second (360/60). Example: 5
                    // m/s on a 0.4 m wheel means a 2.51 m circumference, about 119 rpm and 716°
                    // per second.
                    float spd=(dot/(2f*Mathf.PI*r))*60f;
                    w.tireSpinSpeed=spd;
                    w.tireSpin+=spd*Time.deltaTime*6f;
                    var baseRot=w.steerBaseRot;
                    // A default all-zero quaternion is not a valid rotation, so identity is used
                    // as the base instead.
                    if(baseRot.x==0f&&baseRot.y==0f&&baseRot.z==0f&&baseRot.w==0f)baseRot=Quaternion.identity;
                    w.tireT.localRotation=baseRot*Quaternion.AngleAxis(w.tireSpin,Vector3.right);
                }
            }
            /// <summary>
            /// Server-side counterpart of ClientAnimateWheelsLocal, using the cargo rigidbody's own
            /// velocity along its physics forward axis with the same rpm and degree formula.
            /// </summary>
            void AnimateWheelsFromVelocity(Vector3 vel,float dt){
                if(entity?.wheels==null)return;
                Transform pt=entity.PhysicsTransform??entity.transform;
                if(pt==null)return;
                float dotF=Vector3.Dot(vel,pt.forward);
                foreach(var w in entity.wheels){
                    if(w==null||w.tireT==null)continue;
                    float r=w.wheelC!=null?Mathf.Max(0.01f,w.wheelC.radius):0.4f;
                    float spd=(dotF/(2f*Mathf.PI*r))*60f;
                    w.tireSpinSpeed=spd;
                    w.tireSpin+=spd*dt*6f;
                    var baseRot=w.steerBaseRot;
                    if(baseRot.x==0f&&baseRot.y==0f&&baseRot.z==0f&&baseRot.w==0f)baseRot=Quaternion.identity;
                    w.tireT.localRotation=baseRot*Quaternion.AngleAxis(w.tireSpin,Vector3.right);
                }
            }
        }

        #endregion
          #region Client and network sync
        /// <summary>
        /// Tower id to rope renderer for ropes that are deploying or retracting. Attach_Internal
        /// removes the entry once the rope is tied to cargo, Detach puts it back while retracting,
        /// and OnRopeWentIdle drops it.
        /// </summary>
        internal static readonly Dictionary<int, TowRopeRenderer> deployedRopes = new Dictionary<int, TowRopeRenderer>();
        /// <summary>
        /// Per-tower countdown for rope tip broadcasts; a missing entry counts as zero, so a new
        /// rope is sent on its first tick.
        /// </summary>
        private static readonly Dictionary<int, float> ropeTipSyncTimers = new Dictionary<int, float>();

        /// <summary>ClientUpdateTip: позиция кончика изменилась, применить к рендереру (ремоут игрок)</summary>
        public static void ClientUpdateRopeTip(int tid, Vector3 pos) {
            // Only stores the target on the renderer; unknown towers and destroyed renderers are
            // ignored.
            if(deployedRopes.TryGetValue(tid,out var rn)&&rn!=null)rn.remoteTipTarget=pos;
        }

        /// <summary>
        /// Seconds between cargo state resends per tow (about 33 per second) and between rope tip
        /// broadcasts per tower (10 per second).
        /// </summary>
        private const float TOW_SYNC_INTERVAL = 0.03f;
        private const float ROPE_TIP_SYNC_INTERVAL = 0.1f;

        /// <summary>
        /// Sends the tow state package; it does nothing with no connected clients, and any
        /// networking exception is swallowed so the caller carries on.
        /// </summary>
        private static void BroadcastTowSync(int tid, int cid, bool attach) {
            try { ConnectionManager cm=SingletonMonoBehaviour<ConnectionManager>.Instance;if(cm==null||cm.Clients==null||cm.Clients.Count==0)return;
                cm.SendPackage(NetPackageManager.GetPackage<NetPackageVehicleTowSync>().Setup(tid,cid,attach),false,-1,-1,-1,null,192,false);
            } catch { }
        }

        /// <summary>
        /// Only the server announces rope state; the driver id and tower id go to SendPackage
        /// alongside the package.
        /// </summary>
        private static void BroadcastRopeDeploy(int tid, bool deploy) {
            if(!IsServer)return;
            try { ConnectionManager cm=SingletonMonoBehaviour<ConnectionManager>.Instance;if(cm==null||cm.Clients==null||cm.Clients.Count==0)return;
                cm.SendPackage(NetPackageManager.GetPackage<NetPackageVehicleTowRopeDeploy>().Setup(tid,deploy),false,-1,GetDriverEntityId(tid),tid,null,120,false);
            } catch { }
        }

        /// <summary>
        /// Returns the first player found in the tower's seats, or -1 when the vehicle is missing,
        /// no player is aboard, or the lookup throws.
        /// </summary>
        private static int GetDriverEntityId(int tid) {
            try{EntityVehicle v=GetVehicle(tid);if(v==null)return -1;
                for(int i=0;i<v.GetAttachMaxCount();i++){var a=v.GetAttached(i);if(a is EntityPlayer ep)return ep.entityId;}
            }catch{}
            return -1;
        }

        /// <summary>Привязка на клиенте по пакету синхронизации от сервера.</summary>
        public static void ClientApplyAttach(EntityVehicle tower, EntityVehicle cargo) {
            if(tower==null||cargo==null)return;
            // A link already on record for this tower makes the packet a no-op, so repeated sync
            // packets don't build a second link.
            if(activeTows.ContainsKey(tower.entityId))return;
            // IsClient is true here, so Attach_Internal sets up only the client-side behaviour and
            // rope; the server branch that moves and joints the cargo is skipped.
            Attach_Internal(tower,cargo);
            ShowHitchNotification(tower,true);
            try{
                var rn=tower.gameObject.GetComponent<TowRopeRenderer>();
                if(rn!=null){
                    // Riders other than the local driver get a remote rope with magnet size 0.
                    bool isRemote=!IsLocalDriver(tower);
                    if(isRemote){rn.isRemote=true;rn.magnetSize=0f;}
                    // If the rope isn't attached yet, it is tied to the cargo's TowableHitch using
                    // the same fallback offset as Attach_Internal.
                    if(rn.phase!=TowRopeRenderer.Phase.Attached){
                        rn.hitchOnCargo=FindHitchTransform(cargo,"TowableHitch");
                        GetHitchWorldPos(cargo,"TowableHitch","TowableHitchOffset",new Vector3(0f,0.3f,1.8f),out var ha);
                        rn.SetAttached(rn.hitchOnCargo,cargo,ha);
                    }
                    rn.ForceEnableLineRenderer();
                }
            }catch{}
        }

        public static void ClientApplyDetach(EntityVehicle tower) {
            if(tower==null)return;
            // IsServer is false here, so Detach clears only the behaviour, rope and dictionaries;
            // rigidbody and wheel values are not touched.
            if(!activeTows.TryGetValue(tower.entityId,out var lnk))return;
            Detach(tower,lnk);
            ShowHitchNotification(tower,false);
        }

        /// <summary>Анимация колёс на прицепе по его скорости.</summary>
        public static void ClientAnimateTrailerWheels(EntityVehicle cargo, Vector3 vel) {
            // Same rpm formula as the behaviour's wheel animation, driven by a caller-supplied
            // velocity along the cargo root's forward axis.
            if(cargo?.wheels==null)return;
            try{
                float dot=Vector3.Dot(vel,cargo.transform.forward);
                foreach(var w in cargo.wheels){
                    if(w==null||w.tireT==null)continue;
                    float r=w.wheelC!=null?Mathf.Max(0.01f,w.wheelC.radius):0.4f;
                    float spd=(dot/(2f*Mathf.PI*r))*60f;
                    w.tireSpinSpeed=spd; w.tireSpin+=spd*Time.deltaTime*6f;
                    w.tireT.localRotation=w.steerBaseRot*Quaternion.AngleAxis(w.tireSpin,Vector3.right);
                }
            }catch{}
        }

        public static void ClientDeployRope(EntityVehicle tower) {
            if(tower==null)return;
            // Remote copy of a rope: flagged remote with magnet size 0 and registered so tip
            // updates from the server can find it.
            var rn=GetOrCreateRopeRenderer(tower);if(rn==null)return;
            rn.isRemote=true;rn.magnetSize=0f;rn.StartDeploy();
            deployedRopes[tower.entityId]=rn;
        }

        public static void ClientRetractRope(int tid) {
            // The entry is removed even when the renderer is already gone.
            if(deployedRopes.TryGetValue(tid,out var rn)&&rn!=null)rn.ForceIdle();
            deployedRopes.Remove(tid);
        }

        /// <summary>
        /// Clears both rope maps for the tower, so ServerTickRopeTipSyncs stops sending its tip.
        /// </summary>
        public static void OnRopeWentIdle(int towerId) {
            deployedRopes.Remove(towerId);
            ropeTipSyncTimers.Remove(towerId);
        }

        /// <summary>
        /// Each link counts down its own syncTimer; on expiry the cargo resends its sync data and
        /// the timer restarts at 0.03 s. With dt 0.02 a link sends every other tick, because after
        /// one tick 0.01 remains above zero.
        /// </summary>
        public static void ServerTickStateSyncs(float dt) {
            if(activeTows.Count==0)return;
            try{
                foreach(var kv in activeTows){
                    var lnk=kv.Value; if(lnk==null||lnk.cargoRB==null)continue;
                    lnk.syncTimer-=dt; if(lnk.syncTimer>0f)continue;
                    lnk.syncTimer=TOW_SYNC_INTERVAL;
                    var ce=GetVehicle(lnk.cargoId);if(ce==null)continue;
                    try{ce.SendSyncData(32768);}catch{}
                }
            }catch{}
        }
        /// <summary>
        /// Rebuilds any link whose joint is missing or has lost its connected body, after copying
        /// the key list.
        /// </summary>
        public static void ServerTickLinkRepair() {
            if(activeTows.Count==0)return;
            try{
                foreach(int towerId in new List<int>(activeTows.Keys)){
                    if(!activeTows.TryGetValue(towerId,out var lnk)||lnk==null)continue;
                    // A joint that still has a connected body counts as intact and is left alone.
                    if(lnk.joint!=null&&lnk.joint.connectedBody!=null)continue;
                    var ch=GetVehicle(lnk.towerId);var cc=GetVehicle(lnk.cargoId);if(ch==null||cc==null)continue;
                    var rb=GetVehicleRB(ch);var ccm=GetVehicleRB(cc);if(rb==null||ccm==null)continue;
                    // The broken joint is destroyed before the approach check, so an approaching
                    // link stays jointless until its onArrived creates one.
                    if(lnk.joint!=null){try{UnityEngine.Object.Destroy(lnk.joint);}catch{}lnk.joint=null;}
                    if(lnk.trailerBehaviour!=null&&lnk.trailerBehaviour.isApproaching)continue;
                    // The rigidbody is fetched again and the behaviour refreshed from tower
                    // properties as in Attach_Internal, but with isApproaching false, so the joint
                    // is rebuilt at once wherever the cargo stands.
                    lnk.cargoRB=ccm;
                    var tb=cc.gameObject.GetComponent<TowedTrailerBehaviour>()??cc.gameObject.AddComponent<TowedTrailerBehaviour>();
                    GetHitchWorldPos(ch,"TowHitch","TowHitchOffset",new Vector3(0f,-0.3f,-2f),out var hf);
                    GetHitchWorldPos(cc,"TowableHitch","TowableHitchOffset",new Vector3(0f,0.3f,1.8f),out var hb);
                    tb.swayDamping=GetFloatProp(ch,"TowHitchSwayDamping",DEFAULT_SWAY_DAMPING);tb.approachSpeed=GetFloatProp(ch,"TowHitchApproachSpeed",3f);
    tb.aerialApproach=lnk.isAerial;
                    tb.targetTower=ch;tb.targetLocalOnTower=hf;tb.anchorLocalOnCargo=hb;tb.isClientSide=false;tb.isApproaching=false;
                    Vector3 ha=hf;
                    // For an aerial link whose behaviour already has a rope length, the tower
                    // anchor is moved that far below the hitch, matching the aerial onArrived
                    // anchor; a freshly added behaviour has length 0 and keeps the hitch itself.
                    if(lnk.isAerial&&tb.aerialRopeLength>0f){var tt=ch.PhysicsTransform??ch.transform;ha=tt.InverseTransformPoint(tt.TransformPoint(hf)-Vector3.up*tb.aerialRopeLength);}
                    lnk.trailerBehaviour=tb;
                    // Mass is scaled from the stored original, not the current value, so repeated
                    // repairs don't shrink it further; without a stored mass the current mass
                    // stays. Example: origMass 800 with scale 0.15 gives 120, floored at 0.5.
                    ccm.mass=Mathf.Max(0.5f,lnk.origMass>0f?lnk.origMass*GetFloatProp(cc,"TowableMassScale",DEFAULT_MASS_SCALE):ccm.mass);
                    ccm.drag=0f;ccm.angularDrag=0.05f;
                    ccm.useGravity=true;ccm.detectCollisions=true;ccm.isKinematic=false;ccm.WakeUp();
                    Attach_FinalizeJoint(ch,cc,lnk,ha,hb);
                    // Clients are told again after every rebuild.
                    BroadcastTowSync(lnk.towerId,lnk.cargoId,true);
                }
            }catch{}
        }

        /// <summary>
        /// Throttled to ROPE_TIP_SYNC_INTERVAL per tower; the tip is offset by Origin.position
        /// before sending.
        /// </summary>
        public static void ServerTickRopeTipSyncs(float dt) {
            if(deployedRopes.Count==0)return;
            try{
                var cm=SingletonMonoBehaviour<ConnectionManager>.Instance;if(cm==null||cm.Clients==null||cm.Clients.Count==0)return;
                foreach(int tid in new List<int>(deployedRopes.Keys)){
                    if(!deployedRopes.TryGetValue(tid,out var rn)||rn==null)continue;
                    float tm=ropeTipSyncTimers.TryGetValue(tid,out float c)?c:0f;
                    // Expired or new timers reset to 0.1 s and send; others store the decremented
                    // value and wait.
                    tm-=dt;if(tm>0f){ropeTipSyncTimers[tid]=tm;continue;}ropeTipSyncTimers[tid]=ROPE_TIP_SYNC_INTERVAL;
                    cm.SendPackage(NetPackageManager.GetPackage<NetPackageVehicleTowRopeTipSync>().Setup(tid,rn.TipPosition+Origin.position),false,-1,GetDriverEntityId(tid),tid,null,120,false);
                }
            }catch{}
        }

        #endregion
        /// <summary>
        /// Tower id to its link; cargoToTower is the reverse map, written together in
        /// Attach_Internal and removed together in Detach.
        /// </summary>
        private static readonly Dictionary<int, TowLink> activeTows = new Dictionary<int, TowLink>();
        private static readonly Dictionary<int, int> cargoToTower = new Dictionary<int, int>();
        private static World World => GameManager.Instance?.World;
        private static EntityVehicle GetVehicle(int id) => World?.GetEntity(id) as EntityVehicle;
        /// <summary>
        /// A world that is not remote counts as server, which includes a host; with no world,
        /// IsServer and IsClient are both false.
        /// </summary>
        private static bool IsServer => World != null && !World.IsRemote();
        private static bool IsClient => World != null && World.IsRemote();

        #region Hitch input
        /// <summary>Клиент или сервер — вызвать из Input.</summary>
        public static void ToggleHitch(EntityVehicle tower) {
            // Each press moves one step: detach if towing; otherwise resume a retracting rope, act
            // on a deploying rope (attach to the nearest cargo, or retract if none is in reach),
            // or start deploying. Clients send requests; the server acts directly.
            if (tower == null) return;
            if (activeTows.TryGetValue(tower.entityId, out var link)) {
                if (IsClient) SendToServer(tower.entityId, link.cargoId, false); else ServerDetach(tower);
                return;
            }
            var rn = tower.gameObject.GetComponent<TowRopeRenderer>();
            if (rn != null && rn.phase == TowRopeRenderer.Phase.Retracting) {
                // Трос ещё втягивается — выпустить его снова и вернуть в рендерер
                rn.StartDeploy(); deployedRopes[tower.entityId] = rn;
                BroadcastRopeDeploy(tower.entityId, true);
            } else if (rn != null && rn.phase == TowRopeRenderer.Phase.Deploying) {
                // Трос выпущен — есть ближайший объект? Прицепим.
                // Если нет — убираем трос.
                var c = FindNearestTowableForTower(tower);
                // No cargo in reach: retract and announce it, and drop the tip timer so it
                // restarts from zero.
                if (c == null) { rn.StartRetract(); deployedRopes[tower.entityId] = rn; ropeTipSyncTimers.Remove(tower.entityId); BroadcastRopeDeploy(tower.entityId, false); }
                else if (!TowerHasRequiredMod(tower)) ShowModRequiredNotification(tower);
                else if (IsClient) SendToServer(tower.entityId, c.entityId, true); else ServerAttach(tower, c);
            } else DeployRope(tower);
        }

        /// <summary>
        /// Failures are swallowed and nothing is returned to the caller.
        /// </summary>
        private static void SendToServer(int towerId, int cargoId, bool attach) {
            try {
                SingletonMonoBehaviour<ConnectionManager>.Instance
                    .SendToServer(NetPackageManager.GetPackage<NetPackageVehicleTowRequest>().Setup(towerId, cargoId, attach), false);
            } catch {}
        }

        /// <summary>
        /// Vehicles without TowHitchRope=true have no rope phase: a press attaches straight to the
        /// nearest towable cargo, or does nothing when none is in reach.
        /// </summary>
        private static void DeployRope(EntityVehicle tower) {
            if (tower == null) return;
            if (!TowerHasRequiredMod(tower)) { ShowModRequiredNotification(tower); return; }
            bool useRope = string.Equals((tower.vehicle?.Properties?.GetString("TowHitchRope") ?? "").Trim(), "true", StringComparison.OrdinalIgnoreCase);
            if (!useRope) {
                var c = FindNearestTowableForTower(tower);
                if (c == null) return;
                if (IsClient) SendToServer(tower.entityId, c.entityId, true); else ServerAttach(tower, c);
                return;
            }
            var rn = GetOrCreateRopeRenderer(tower);
            if (rn == null) return;
            rn.StartDeploy(); deployedRopes[tower.entityId] = rn;
            BroadcastRopeDeploy(tower.entityId, true);
        }

        /// <summary>
        /// The retract broadcast goes out even when the tower has no renderer.
        /// </summary>
        private static void RetractRope(int tid) {
            var rn = GetVehicle(tid)?.gameObject.GetComponent<TowRopeRenderer>();
            if (rn != null) { rn.StartRetract(); deployedRopes[tid] = rn; }
            ropeTipSyncTimers.Remove(tid);
            BroadcastRopeDeploy(tid, false);
        }

        /// <summary>
        /// Searches from the rope tip while the rope is deploying, otherwise from the tower's hitch
        /// point; the radius defaults to 5 m.
        /// </summary>
        private static EntityVehicle FindNearestTowableForTower(EntityVehicle tower) {
            if (tower == null) return null;
            float radius = GetFloatProp(tower, "TowHitchSearchRadius", HITCH_SEARCH_RADIUS);
            Vector3 from;
            var rn = tower.gameObject.GetComponent<TowRopeRenderer>();
            if (rn != null && rn.phase == TowRopeRenderer.Phase.Deploying) from = rn.TipPosition;
            else from = GetHitchWorldPos(tower, "TowHitch", "TowHitchOffset", new Vector3(0f, -0.3f, -2f), out _);
            return FindNearestTowable(from, radius, tower);
        }
        #endregion

        public static bool IsTowing(EntityVehicle v) => v != null && activeTows.ContainsKey(v.entityId);
        public static bool IsTowed(EntityVehicle v) => v != null && cargoToTower.ContainsKey(v.entityId);
        /// <summary>
        /// True only when the vehicle is cargo and the tow holding it was made aerial.
        /// </summary>
        public static bool IsAerialTow(EntityVehicle v) { return v != null && cargoToTower.TryGetValue(v.entityId,out int tid) && activeTows.TryGetValue(tid,out var l) && l.isAerial; }
        /// <summary>
        /// Returns -1 when the vehicle is not towed.
        /// </summary>
        public static int GetTowerIdForCargo(int id) => cargoToTower.TryGetValue(id, out var t) ? t : -1;
        public static Transform FindHitchTransformPublic(EntityVehicle v,string n)=>FindHitchTransform(v,n);
        public static EntityVehicle FindNearestTowablePublic(EntityVehicle t)=>FindNearestTowableForTower(t);

        /// <summary>
        /// True when the local primary player occupies any seat of the tower; an exception counts
        /// as false.
        /// </summary>
        private static bool IsLocalDriver(EntityVehicle tower) {
            try {
                if (tower == null) return false;
                EntityPlayerLocal p = GameManager.Instance?.World?.GetPrimaryPlayer();
                if (p == null) return false;
                for (int i = 0; i < tower.GetAttachMaxCount(); i++) if (tower.GetAttached(i) == p) return true;
            } catch { }
            return false;
        }

        /// <summary>
        /// An exception counts as having the mod, so a failing check doesn't block towing.
        /// </summary>
        public static bool TowerHasRequiredMod(EntityVehicle t){
            try{
                return GM_Utils.VehicleHasMod(t,t.vehicle?.Properties?.GetString("TowHitchMod")??"");
            }catch{return true;}
        }

        /// <summary>
        /// Server entry point: links the pair, notifies the local UI and broadcasts the attach.
        /// </summary>
        public static void ServerAttach(EntityVehicle tower, EntityVehicle cargo) {
            if (tower == null || cargo == null) return;
            Attach_Internal(tower, cargo);
            ShowHitchNotification(tower, true);
            BroadcastTowSync(tower.entityId, cargo.entityId, true); }

        /// <summary>
        /// Nothing happens when the tower has no link; otherwise the cargo is restored, the local
        /// player notified and clients told which cargo was released.
        /// </summary>
        public static void ServerDetach(EntityVehicle tower) {
            if (tower == null || !activeTows.TryGetValue(tower.entityId, out var link)) return;
            int cid = link.cargoId; Detach(tower, link);
            ShowHitchNotification(tower, false);
            BroadcastTowSync(tower.entityId, cid, false); }

        #region Attach and detach
        /// <summary>
        /// Runs on server and client. Builds the link, prepares the cargo behaviour and rope, and
        /// registers both maps. On the server it then picks the path: a ground tow with a deploying
        /// rope is jointed at once; an aerial tow with a deploying rope is pulled under the rope
        /// end first; without a deploying rope the cargo is slid to the hitch before the joint.
        /// </summary>
        private static void Attach_Internal(EntityVehicle tower, EntityVehicle cargo) {
            if (tower == null || cargo == null) return;
            Rigidbody rbTower = GetVehicleRB(tower), rbCargo = GetVehicleRB(cargo);
            if (rbTower == null || rbCargo == null) return;
            GetHitchWorldPos(tower, "TowHitch", "TowHitchOffset", new Vector3(0f, -0.3f, -2f), out Vector3 hTower);
            GetHitchWorldPos(cargo, "TowableHitch", "TowableHitchOffset", new Vector3(0f, 0.3f, 1.8f), out Vector3 hCargo);
            bool aer=string.Equals((tower.vehicle?.Properties?.GetString("TowHitchAerial")??"").Trim(),"true",StringComparison.OrdinalIgnoreCase);
            // Original mass and drags are captured before the server changes them below.
            var lnk = new TowLink {
                towerId = tower.entityId, cargoId = cargo.entityId,
                cargoRB = rbCargo, origMass = rbCargo.mass, origDrag = rbCargo.drag, origAngularDrag = rbCargo.angularDrag, isAerial = aer };

            bool isServer=IsServer;
            if(isServer){
                // Example: mass 1000 with scale 0.15 becomes 150, never below 0.5; drag is zeroed
                // and angular drag set to 0.05.
                rbCargo.mass=Mathf.Max(0.5f,rbCargo.mass*GetFloatProp(cargo,"TowableMassScale",DEFAULT_MASS_SCALE));
                rbCargo.drag=0f;rbCargo.angularDrag=0.05f;
                rbCargo.useGravity=true;rbCargo.detectCollisions=true;
            }

            // Reuses a behaviour already on the cargo instead of adding a second one.
            var tb = cargo.gameObject.GetComponent<TowedTrailerBehaviour>() ?? cargo.gameObject.AddComponent<TowedTrailerBehaviour>();
            tb.swayDamping = GetFloatProp(tower, "TowHitchSwayDamping", DEFAULT_SWAY_DAMPING);
            tb.approachSpeed = GetFloatProp(tower, "TowHitchApproachSpeed", 3f);
            tb.aerialApproach=string.Equals((tower.vehicle?.Properties?.GetString("TowHitchAerial")??"").Trim(),"true",StringComparison.OrdinalIgnoreCase);
            tb.targetTower = tower; tb.targetLocalOnTower = hTower; tb.anchorLocalOnCargo = hCargo; tb.isClientSide = IsClient;
            lnk.trailerBehaviour = tb;

            bool ropeDeployed=false;
            var existingRn=tower.gameObject.GetComponent<TowRopeRenderer>();
            // Read before the rope is switched to attached, because the phase decides the server
            // path further down.
            ropeDeployed=existingRn!=null&&existingRn.phase==TowRopeRenderer.Phase.Deploying;
            if (string.Equals((tower.vehicle?.Properties?.GetString("TowHitchRope") ?? "").Trim(), "true", StringComparison.OrdinalIgnoreCase)) {
                try { var rn = GetOrCreateRopeRenderer(tower);
                    // Remote riders' ropes are marked remote. The rope is tied to the cargo's
                    // hitch and removed from deployedRopes, so tip syncs stop while it is
                    // attached.
                    if(rn != null) { if (IsClient && !IsLocalDriver(tower)) { rn.isRemote = true; rn.magnetSize = 0f; } rn.hitchOnCargo = FindHitchTransform(cargo, "TowableHitch"); rn.SetAttached(rn.hitchOnCargo, cargo, hCargo); lnk.ropeRenderer=rn; deployedRopes.Remove(tower.entityId); }
                } catch { }
            }

            activeTows[tower.entityId] = lnk; cargoToTower[cargo.entityId] = tower.entityId;
            if(isServer){
                if(ropeDeployed&&!lnk.isAerial){
                    // ground: trailer goes straight to joint
                    tb.isApproaching=false;
                    Attach_FinalizeJoint(tower,cargo,lnk,hTower,hCargo); }
                else if(ropeDeployed&&lnk.isAerial){
                    // aerial: trailer is pulled under the rope end, then jointed there
                        var rn2=tower.gameObject.GetComponent<TowRopeRenderer>();
                        // Rope length comes from the renderer or the property default; anything
                        // under 0.5 m is treated as 4 m.
                        float ropeLen=rn2!=null?rn2.deployLength:GetFloatProp(tower,"TowHitchRopeDeployLength",4f);
                        if(ropeLen<0.5f)ropeLen=4f;
                        tb.aerialRopeLength=ropeLen;tb.aerialHitchLocal=hTower;
                        tb.isApproaching=true;
                        // The rope end is recomputed from the tower's pose at arrival, then stored
                        // in tower-local space as the joint's connected anchor.
                        tb.onArrived=()=>{
                            var tt=tower.PhysicsTransform??tower.transform;
                            var hW=tt.TransformPoint(hTower);
                            var ropeEndW=hW-Vector3.up*ropeLen;
                            var ropeEndLocal=tt.InverseTransformPoint(ropeEndW);
                            Attach_FinalizeJoint(tower,cargo,lnk,ropeEndLocal,hCargo);
                        };
                } else {
                    // rope not deployed: approach then joint
                    tb.isApproaching=true;
                    tb.onArrived=()=>Attach_FinalizeJoint(tower,cargo,lnk,hTower,hCargo); }
            }
        }

        /// <summary>
        /// Creates the joint on the cargo body, connected to the tower body, with linear motion
        /// locked and rotation limited; projection pulls the bodies back when they drift past 0.02
        /// m or 1°. Aerial tows allow ±TowHitchAerialAngle about the joint's X and Y axes and half
        /// of it about Z. Ground tows use TowHitchMaxAngle and a Z limit that locks at zero or
        /// below.
        /// </summary>
        private static void Attach_FinalizeJoint(EntityVehicle tower,EntityVehicle cargo,TowLink lnk,Vector3 hTower,Vector3 hCargo) {
            if(tower==null||cargo==null||lnk==null)return;
            var rbTower=GetVehicleRB(tower);var rbCargo=lnk.cargoRB;if(rbTower==null||rbCargo==null)return;
            float spring=GetFloatProp(tower,"TowHitchSpring",DEFAULT_SPRING),damper=GetFloatProp(tower,"TowHitchDamper",DEFAULT_DAMPER),maxForce=GetFloatProp(tower,"TowHitchMaxForce",DEFAULT_MAX_FORCE);
            float maxAngle=GetFloatProp(tower,"TowHitchMaxAngle",DEFAULT_MAX_ANGLE),friction=GetFloatProp(tower,"TowHitchWheelFriction",DEFAULT_WHEEL_FRICTION),roll=GetFloatProp(tower,"TowHitchRollLimit",15f);
            // Solver iterations are raised while jointed; Detach sets them to 6 and 1.
            rbCargo.solverIterations=12;rbCargo.solverVelocityIterations=4;
            var joint=rbCargo.gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody=rbTower;joint.enablePreprocessing=false;
            joint.anchor=hCargo;joint.connectedAnchor=hTower;
            // Anchors are set explicitly, so Unity must not recompute the connected anchor.
            joint.autoConfigureConnectedAnchor=false;
            lnk.joint=joint;
            if(lnk.isAerial){
                joint.xMotion=joint.zMotion=joint.yMotion=ConfigurableJointMotion.Locked;
                joint.projectionMode=JointProjectionMode.PositionAndRotation;
                joint.projectionDistance=0.02f;joint.projectionAngle=1f;
                float aerialAngle=GetFloatProp(tower,"TowHitchAerialAngle",60f);
                joint.angularXMotion=joint.angularYMotion=ConfigurableJointMotion.Limited;
                joint.angularZMotion=ConfigurableJointMotion.Limited;
                var al=new SoftJointLimit{limit=aerialAngle};joint.highAngularXLimit=al;joint.lowAngularXLimit=new SoftJointLimit{limit=-aerialAngle};joint.angularYLimit=al;
                joint.angularZLimit=new SoftJointLimit{limit=aerialAngle*0.5f};
                // Drives scale the tower properties down. With defaults the aerial drive is spring
                // 40, damper 60, force 200, and the ground drive below is 100, 100, 400.
                var aerialDrive=new JointDrive{positionSpring=spring*0.02f,positionDamper=damper*0.3f,maximumForce=maxForce*0.05f};
                joint.angularYZDrive=joint.angularXDrive=aerialDrive;
            } else {
                joint.xMotion=joint.zMotion=joint.yMotion=ConfigurableJointMotion.Locked;
                joint.projectionMode=JointProjectionMode.PositionAndRotation;
                joint.projectionDistance=0.02f;joint.projectionAngle=1f;
                joint.angularXMotion=joint.angularYMotion=ConfigurableJointMotion.Limited;
                joint.angularZMotion=roll>0f?ConfigurableJointMotion.Limited:ConfigurableJointMotion.Locked;
                var sl=new SoftJointLimit{limit=maxAngle};joint.highAngularXLimit=sl;joint.lowAngularXLimit=new SoftJointLimit{limit=-maxAngle};joint.angularYLimit=sl;
                if(roll>0f)joint.angularZLimit=new SoftJointLimit{limit=roll};
                var drive=new JointDrive{positionSpring=spring*0.05f,positionDamper=damper*0.5f,maximumForce=maxForce*0.1f};
                joint.angularYZDrive=joint.angularXDrive=drive;
            }

            // Torques and sideways friction are saved per wheel index. Then torque and both
            // friction stiffnesses go to zero, so the wheels neither drive, brake nor grip.
            lnk.cargoWheels=GetVehicleWheels(cargo);var cw=lnk.cargoWheels;
            lnk.origMotorTorque=new float[cw.Length];lnk.origBrakeTorque=new float[cw.Length];lnk.origSideFriction=new WheelFrictionCurve[cw.Length];
            for(int i=0;i<cw.Length;i++){if(cw[i]==null)continue;
                lnk.origMotorTorque[i]=cw[i].motorTorque;lnk.origBrakeTorque[i]=cw[i].brakeTorque;lnk.origSideFriction[i]=cw[i].sidewaysFriction;
                cw[i].motorTorque=cw[i].brakeTorque=0f;
                var ff=cw[i].forwardFriction;ff.stiffness=0f;cw[i].forwardFriction=ff;
                var sf=cw[i].sidewaysFriction;sf.stiffness=0f;cw[i].sidewaysFriction=sf;
                cw[i].enabled=true;}
            // Engine switched off; a failure here is ignored.
            try{cargo.IsEngineRunning=false;}catch{}
            // Read again from the cargo so the link holds the behaviour component currently on it.
            lnk.trailerBehaviour=cargo.gameObject.GetComponent<TowedTrailerBehaviour>();}

        /// <summary>
        /// Both sides clear the approach, destroy the behaviour, start retracting the rope and
        /// remove the map entries; only the server destroys the joint and restores rigidbody and
        /// wheel values. A cargo caught mid-approach on the server is made dynamic again so it
        /// doesn't stay kinematic.
        /// </summary>
        private static void Detach(EntityVehicle tower, TowLink lnk) {
            if (lnk == null) return;
            if (lnk.trailerBehaviour != null) { if (lnk.trailerBehaviour.isApproaching && !lnk.trailerBehaviour.isClientSide && lnk.cargoRB != null) lnk.cargoRB.isKinematic = false; lnk.trailerBehaviour.isApproaching = false; lnk.trailerBehaviour.onArrived = null; }
            if (IsServer) {
                if (lnk.joint != null) { UnityEngine.Object.Destroy(lnk.joint); lnk.joint = null; }
                if (lnk.cargoRB != null) {
                    lnk.cargoRB.solverIterations=6;lnk.cargoRB.solverVelocityIterations=1;
                    // restore only a valid stored mass
                    if(lnk.origMass>0f){
                        lnk.cargoRB.mass=lnk.origMass;
                        lnk.cargoRB.drag=lnk.origDrag;
                        lnk.cargoRB.angularDrag=lnk.origAngularDrag;
                    }
                }
                if (lnk.cargoWheels != null) for (int i = 0; i < lnk.cargoWheels.Length; i++) {
                    if (lnk.cargoWheels[i] == null) continue;
                    lnk.cargoWheels[i].motorTorque = lnk.origMotorTorque[i];
                    lnk.cargoWheels[i].brakeTorque = lnk.origBrakeTorque[i];
                    lnk.cargoWheels[i].sidewaysFriction = lnk.origSideFriction[i];
                    // Forward stiffness is set to 1, not to a stored value.
                    var ff = lnk.cargoWheels[i].forwardFriction; ff.stiffness = 1f; lnk.cargoWheels[i].forwardFriction = ff;
                }
            }
            if (lnk.trailerBehaviour != null) UnityEngine.Object.Destroy(lnk.trailerBehaviour);
            // The retracting rope goes back into deployedRopes, so tip syncs resume until it goes
            // idle.
            if (lnk.ropeRenderer != null) { lnk.ropeRenderer.StartRetract(); deployedRopes[lnk.towerId] = lnk.ropeRenderer; }
            activeTows.Remove(lnk.towerId); cargoToTower.Remove(lnk.cargoId);
        }
        #endregion
        #region Rope renderer
        /// <summary>
        /// Returns the tower's existing renderer untouched, or adds one configured from TowHitch*
        /// properties and set to Idle; any exception during setup returns null.
        /// </summary>
        private static TowRopeRenderer GetOrCreateRopeRenderer(EntityVehicle tower) {
            if (tower == null) return null;
            var x = tower.gameObject.GetComponent<TowRopeRenderer>(); if (x != null) return x;
            try {
                GetHitchWorldPos(tower, "TowHitch", "TowHitchOffset", new Vector3(0f, -0.3f, -2f), out var la);
                var r = tower.gameObject.AddComponent<TowRopeRenderer>();
                r.tower = tower; r.hitchOnTower = FindHitchTransform(tower, "TowHitch");
                r.localAnchorTower = la;
                // The segment count truncates the float property: 16.9 becomes 16.
                r.segments = (int)GetFloatProp(tower, "TowHitchRopeSegments", 16f); r.sag = GetFloatProp(tower, "TowHitchRopeSag", 1.2f);
                r.deployLength = GetFloatProp(tower, "TowHitchRopeDeployLength", 4f); r.descendSpeed = GetFloatProp(tower, "TowHitchRopeDescendSpeed", 2f);
                r.ropeWidth = GetFloatProp(tower, "TowHitchRopeWidth", 0.03f); r.swingFactor = GetFloatProp(tower, "TowHitchRopeSwing", 0.2f);
                r.magnetSize = GetFloatProp(tower, "TowHitchMagnetSize", 0.25f); r.magnetWeight = GetFloatProp(tower, "TowHitchMagnetWeight", 20f);
        r.magnetName=tower.vehicle?.Properties?.GetString("TowHitchMagnetName")??"TowMagnet";
        r.magnetRopeT=GetFloatProp(tower,"TowHitchMagnetRopeT",1f);
                r.magnetRotationOffset = GetVector3Prop(tower, "TowHitchMagnetRotation", Vector3.zero);
                // The magnet is flagged as needing a mod whenever a TowHitchMod name is set.
                r.magnetRequiresMod=!string.IsNullOrEmpty(tower.vehicle?.Properties?.GetString("TowHitchMod")??"");
        r.ropeColor=ParseColor(tower.vehicle?.Properties?.GetString("TowHitchRopeColor")??"",new Color(0.15f,0.15f,0.15f));
        r.magnetColor=ParseColor(tower.vehicle?.Properties?.GetString("TowHitchMagnetColor")??"",new Color(0.3f,0.3f,0.35f));
                r.ApplyRopeSettings(); r.phase = TowRopeRenderer.Phase.Idle; return r;
            } catch { return null; }
        }
        #endregion
        #region Cleanup
        /// <summary>
        /// Detaches every link, then clears both maps outright and idles every rope through
        /// ForceIdleNoCallback before clearing the rope maps.
        /// </summary>
        public static void ForceDetachAll() {
            foreach (int tid in new List<int>(activeTows.Keys))
                if (activeTows.TryGetValue(tid, out var lnk)) Detach(GetVehicle(tid), lnk);
            activeTows.Clear(); cargoToTower.Clear();
            // Iterates a copy of deployedRopes, so the loop doesn't read the dictionary while it
            // is changing.
            foreach (var kvp in new Dictionary<int, TowRopeRenderer>(deployedRopes)) if (kvp.Value != null) kvp.Value.ForceIdleNoCallback();
            deployedRopes.Clear(); ropeTipSyncTimers.Clear();
        }
        #endregion
        #region Helpers
        /// <summary>
        /// Towable only when the Towable property reads true, ignoring case and surrounding spaces;
        /// an exception counts as not towable.
        /// </summary>
        private static bool IsTowable(EntityVehicle v) {
            try { return string.Equals((v?.vehicle?.Properties?.GetString("Towable") ?? "").Trim(), "true", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
        /// <summary>
        /// Fallbacks for tower properties: distances in metres, angles in degrees;
        /// DEFAULT_MASS_SCALE multiplies cargo mass while towed.
        /// </summary>
        private const float HITCH_SEARCH_RADIUS = 5f;
        private const float DEFAULT_SPRING = 2000f;
        private const float DEFAULT_DAMPER = 200f;
        private const float DEFAULT_MAX_FORCE = 4000f;
        private const float DEFAULT_MAX_ANGLE = 45f;
        private const float DEFAULT_SWAY_DAMPING = 0.08f;
        private const float DEFAULT_WHEEL_FRICTION = 0.6f;
        private const float DEFAULT_MASS_SCALE = 0.15f;
        /// <summary>
        /// Linear scan of world entities for the towable vehicle whose hitch is nearest hw and
        /// strictly inside radius, skipping the excluded tower and any vehicle already towing or
        /// towed. Example: with radius 5, cargos at 6 m and 3.2 m yield the 3.2 m one, and one at
        /// exactly 5 m is not taken.
        /// </summary>
        private static EntityVehicle FindNearestTowable(Vector3 hw, float radius, EntityVehicle exclude) {
            if(World==null)return null;
            EntityVehicle br=null;float bd=radius;
            try{
                List<Entity> ents=World?.Entities?.list;if(ents==null)return null;
                foreach(var e in ents){EntityVehicle ev=e as EntityVehicle;if(ev==null||ev==exclude)continue;if(!IsTowable(ev))continue;
                    if(cargoToTower.ContainsKey(ev.entityId)||activeTows.ContainsKey(ev.entityId))continue;
                    float d=Vector3.Distance(hw,GetHitchWorldPos(ev,"TowableHitch","TowableHitchOffset",new Vector3(0f,0.3f,1.8f),out _));
                    if(d<bd){bd=d;br=ev;}}
            }catch{}
            return br;
        }

        /// <summary>
        /// Searches the vehicle hierarchy for the named child while skipping subtrees of riders and
        /// of the local player, so a same-named object on them is not picked.
        /// </summary>
        private static Transform FindHitchTransform(EntityVehicle v, string name) {
            if (v == null || string.IsNullOrEmpty(name)) return null;
            var excl = new List<Transform>();
            try { for (int i = v.GetAttachMaxCount(), j = 0; j < i; j++) { var a = v.GetAttached(j); if (a != null && a.transform != v.transform) excl.Add(a.transform); } } catch { }
            try { var p = GameManager.Instance?.World?.GetPrimaryPlayer(); if (p != null && p.transform != v.transform) excl.Add(p.transform); } catch { }
            return SafeFindChild(v.transform, name, excl, v.transform);
        }

        /// <summary>
        /// Breadth-first, so the shallowest match wins; names compare ignoring case. A node and its
        /// children are skipped when it lies under an excluded transform or is one, except for the
        /// vehicle root.
        /// </summary>
        private static Transform SafeFindChild(Transform root, string name, List<Transform> excl, Transform vRoot) {
            if (root == null) return null;
            var q = new Queue<Transform>(); q.Enqueue(root);
            while (q.Count > 0) {
                Transform c = q.Dequeue();
                if (c != vRoot) { bool sk = false;
                    foreach (var e in excl) if (e != null && (c != e && c.IsChildOf(e) || (c == e && e != vRoot))) { sk = true; break; }
                    if (sk) continue; }
                if (string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase)) return c;
                for (int i = 0; i < c.childCount; i++) q.Enqueue(c.GetChild(i));
            } return null;
        }

        /// <summary>
        /// Gives the hitch in world space and, through local, relative to the physics transform. A
        /// named hitch transform wins; otherwise the offset property, or def, is treated as already
        /// local and transformed out.
        /// </summary>
        private static Vector3 GetHitchWorldPos(EntityVehicle v, string tName, string xmlProp, Vector3 def, out Vector3 local) {
            var hT = FindHitchTransform(v, tName);
            if (hT != null) { var pt = v.PhysicsTransform ?? v.transform; local = pt.InverseTransformPoint(hT.position); return hT.position; }
            var off = GetVector3Prop(v, xmlProp, def); var ph = v.PhysicsTransform ?? v.transform; local = off; return ph.TransformPoint(off);
        }
        /// <summary>Окно нотификации — только клиент с HUD (дедик без UI не показывает).</summary>
        private static void ShowHitchNotification(EntityVehicle tower, bool attached) {
            try {
                // Dedicated servers and players without a UI get nothing; the seated local player
                // is preferred over the primary player.
                if (GameManager.IsDedicatedServer) return;
                EntityPlayerLocal p = tower.GetAttachedPlayerLocal() ?? GameManager.Instance?.World?.GetPrimaryPlayer();
                if (p == null) return;
                try { if (LocalPlayerUI.GetUIForPlayer(p) == null) return; } catch { return; }
                GameManager.ShowTooltip(p, Localization.T(attached ? "TOW_ATTACHED" : "TOW_DETACHED"), string.Empty, attached ? "ui_accepted" : string.Empty);
            } catch { }
        }
        /// <summary>Без нужного мода — предупреждение.</summary>
        private static void ShowModRequiredNotification(EntityVehicle tower) {
            try {
                if (GameManager.IsDedicatedServer) return;
                EntityPlayerLocal p = tower.GetAttachedPlayerLocal() ?? GameManager.Instance?.World?.GetPrimaryPlayer();
                if (p == null) return;
                try { if (LocalPlayerUI.GetUIForPlayer(p) == null) return; } catch { return; }
                string mod = tower.vehicle?.Properties?.GetString("TowHitchMod") ?? "";
                string txt = string.IsNullOrEmpty(mod) ? Localization.T("TOW_MOD_REQUIRED") : string.Format(Localization.T("TOW_MOD_REQUIRED_NAMED"), mod);
                GameManager.ShowTooltip(p, txt, string.Empty, "ui_denied");
            } catch { }
        }
        /// <summary>Численное свойство из vehicle properties, с fallback если нет или не парсится.</summary>
        private static float GetFloatProp(EntityVehicle v,string key,float fb){
            // Parses with the invariant culture, so "2.5" reads the same on any locale; empty,
            // unparsable or throwing lookups return fb.
            try{string s=v.vehicle?.Properties?.GetString(key);return string.IsNullOrEmpty(s)?fb:float.TryParse(s.Trim(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out float r)?r:fb;}
            catch{return fb;}
        }
        /// <summary>Вектор "x,y,z" из vehicle properties, с fallback.</summary>
        private static Vector3 GetVector3Prop(EntityVehicle v,string key,Vector3 fb){
            try{string s=v.vehicle?.Properties?.GetString(key);if(string.IsNullOrEmpty(s))return fb;
                // Components after the third are ignored; one bad number makes the whole vector
                // fall back.
                var p=s.Trim().Split(',');if(p.Length<3)return fb;
                return new Vector3(float.Parse(p[0].Trim(),System.Globalization.CultureInfo.InvariantCulture),float.Parse(p[1].Trim(),System.Globalization.CultureInfo.InvariantCulture),float.Parse(p[2].Trim(),System.Globalization.CultureInfo.InvariantCulture));
            }catch{return fb;}
        }
        /// <summary>Parse "r,g,b" color string.</summary>
        private static Color ParseColor(string s,Color fb){
            // Three components give alpha 1 through the Color constructor; fewer than three, or a
            // bad number, return fb.
            if(string.IsNullOrEmpty(s))return fb;
            var p=s.Split(',');if(p.Length<3)return fb;
            try{return new Color(float.Parse(p[0].Trim(),CultureInfo.InvariantCulture),float.Parse(p[1].Trim(),CultureInfo.InvariantCulture),float.Parse(p[2].Trim(),CultureInfo.InvariantCulture));}catch{return fb;}
        }
        /// <summary>Rigidbody entity vehicle: сначала vehicleRB, иначе любой child (редко).</summary>
        private static Rigidbody GetVehicleRB(EntityVehicle v){
            // Uses vehicleRB first, else the first Rigidbody found among children, inactive ones
            // included.
            if(v==null)return null;if(v.vehicleRB!=null)return v.vehicleRB;
            return v.GetComponentInChildren<Rigidbody>(true);
        }
        #endregion
        #region Wheels
        /// <summary>Физколеса прицепа: сначала vehicle.wheels, иначе WheelCollider под вехом.</summary>
        private static WheelCollider[] GetVehicleWheels(EntityVehicle v){
            // Uses the WheelColliders from vehicle.wheels when at least one exists, otherwise
            // every WheelCollider under the vehicle, inactive ones included; returns an empty
            // array for a null vehicle.
            if(v==null)return System.Array.Empty<WheelCollider>();
            if(v.wheels!=null&&v.wheels.Length>0){
                var l=new List<WheelCollider>(v.wheels.Length);
                foreach(var w in v.wheels)if(w?.wheelC!=null)l.Add(w.wheelC);
                if(l.Count>0)return l.ToArray();
            }
            return v.GetComponentsInChildren<WheelCollider>(true);
        }
        #endregion
    }
}
