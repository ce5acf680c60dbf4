/*
 * Carries one airplane's visual state (engine spool, roll, pitch, yaw, prop and wheel angles,
 * gear, flap and flight mode) between machines. The same file also lets a vehicle property
 * override the player-damage percentage. Setup fills the fields, and write and read serialize them
 * in one fixed order. ProcessPackage hands the values to ApplyNetworkVisualState and, on the
 * server, re-sends them in a new package.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Scripting;

namespace ElreTix
{
 //----------------------------------------------------------------------
 // Package: carries the airplane's visual animation state. The server
 // applies it and forwards it to the other clients, which apply it on
 // their remote copies of the airplane.
 //----------------------------------------------------------------------
 [Preserve]
 public class NetPackageAirplaneVisualsSync : NetPackage
 {
 private int vehicleId;
 private float engineSpool01;
 private float rollVisual;
 private float pitchVisual;
 private float propAngle;
 private float wheelAngle;
 private bool gearDown;
 private int flapMode;
 private float yawVisual;
 private int flightModeInt;

 /// <summary>
 /// Returns the same instance so it can be chained after NetPackageManager.GetPackage, as
 /// ProcessPackage does when forwarding.
 /// </summary>
 public NetPackageAirplaneVisualsSync Setup(
 int vehicleId,
 float engine,
 float roll,
 float pitch,
 float prop,
 float wheel,
 bool gear,
 int flap,
 float yaw,
 int flightModeInt)
 {
 this.vehicleId = vehicleId;
 this.engineSpool01 = engine;
 this.rollVisual = roll;
 this.pitchVisual = pitch;
 this.propAngle = prop;
 this.wheelAngle = wheel;
 this.gearDown = gear;
 this.flapMode = flap;
 this.yawVisual = yaw;
 this.flightModeInt = flightModeInt;
 return this;
 }

 /// <summary>
 /// This order must match read field for field. flightModeInt is last, so a payload without it
 /// still reads every other field before read's catch sets it to 0.
 /// </summary>
 public override void write(PooledBinaryWriter w)
 {
 base.write(w);
 w.Write(this.vehicleId);
 w.Write(this.engineSpool01);
 w.Write(this.rollVisual);
 w.Write(this.pitchVisual);
 w.Write(this.propAngle);
 w.Write(this.wheelAngle);
 w.Write(this.gearDown);
 w.Write(this.flapMode);
 w.Write(this.yawVisual);
 w.Write(this.flightModeInt);
 }

 public override void read(PooledBinaryReader r)
 {
 this.vehicleId = r.ReadInt32();
 this.engineSpool01 = r.ReadSingle();
 this.rollVisual = r.ReadSingle();
 this.pitchVisual = r.ReadSingle();
 this.propAngle = r.ReadSingle();
 this.wheelAngle = r.ReadSingle();
 this.gearDown = r.ReadBoolean();
 this.flapMode = r.ReadInt32();
 this.yawVisual = r.ReadSingle();
 // older senders may omit the flight mode; default to 0
 try { this.flightModeInt = r.ReadInt32(); }
 catch { this.flightModeInt = 0; }
 }

 public override int GetLength() => 41;

 public override void ProcessPackage(World world, GameManager callbacks)
 {
 if (world == null) return;

 // Server applies the state locally, then forwards it to the other
 // clients, skipping the driver.
 var cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
 if (cm != null && cm.IsServer)
 {
 if (world.IsRemote() == false)
 {
 try
 {
 var ap = world.GetEntity(this.vehicleId) as EntityAirplanePro;
 if (ap == null) return;

 try { ap.ApplyNetworkVisualState(this.engineSpool01, this.rollVisual, this.pitchVisual, this.propAngle, this.wheelAngle, this.gearDown, this.flapMode, this.yawVisual, this.flightModeInt); }
 catch { /* ignored */ }

 // driverId stays -1 when seat 0 is empty or reading it throws, and -1 is then what is passed to
 // SendPackage.
 Entity driver = null;
 int driverId = -1;
 try { driver = ap.GetAttached(0); if (driver != null) driverId = driver.entityId; } catch { driverId = -1; }

 // A new pooled package is filled with the received values rather than resending this instance.
 var pkg = NetPackageManager
 .GetPackage<NetPackageAirplaneVisualsSync>()
 .Setup(
 this.vehicleId,
 this.engineSpool01,
 this.rollVisual,
 this.pitchVisual,
 this.propAngle,
 this.wheelAngle,
 this.gearDown,
 this.flapMode,
 this.yawVisual,
 this.flightModeInt);
 cm.SendPackage(pkg, false, -1, driverId, this.vehicleId, null, 75, false);
 }
 catch { }
 }
 }

 // Client applies on remote (proxy) entities; the driving client skips.
 if (world.IsRemote() ||
 (!GameManager.IsDedicatedServer &&
 SingletonMonoBehaviour<ConnectionManager>.Instance != null &&
 SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer))
 {
 try
 {
 var ap = world.GetEntity(this.vehicleId) as EntityAirplanePro;
 if (ap == null) return;
 // State is written only onto an airplane flagged as remote on this machine. On a listen-server
 // host, this block runs after the server block above.
 if (!ap.isEntityRemote) return;
 ap.ApplyNetworkVisualState(
 this.engineSpool01,
 this.rollVisual,
 this.pitchVisual,
 this.propAngle,
 this.wheelAngle,
 this.gearDown,
 this.flapMode,
 this.yawVisual,
 this.flightModeInt);
 }
 catch { }
 }
 }
}

//----------------------------------------------------------------------
// Returns the vehicle's playerDamagePercent property clamped to 0..1
// when the property is present.
//----------------------------------------------------------------------
[HarmonyPatch(typeof(Vehicle), "GetPlayerDamagePercent")]
public static class Patch_Vehicle_GetPlayerDamagePercent
{
 private const string PropertyName = "playerDamagePercent";

 /// <summary>
 /// Returning true lets the original GetPlayerDamagePercent run when the vehicle or its Properties
 /// is null or the key is absent. Otherwise the property value is clamped to 0..1 and returned, and
 /// returning false skips the original, so 1.5 yields 1 and -0.2 yields 0.
 /// </summary>
 [HarmonyPrefix]
 public static bool Prefix(Vehicle __instance, ref float __result)
 {
 if (__instance == null || __instance.Properties == null)
 {
 return true;
 }

 if (!__instance.Properties.TryGetValue(PropertyName, out _))
 {
 return true;
 }

 __result = UnityEngine.Mathf.Clamp01(__instance.Properties.GetFloat(PropertyName));
 return false;
 }
}

}
