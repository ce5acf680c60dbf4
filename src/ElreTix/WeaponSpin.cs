/*
 * Spins a seat's barrel node toward a target speed and manages the spin sounds that go with it.
 * Tick keeps state per vehicle and seat in one static map, eases the speed up or down, rotates
 * SpinNode and returns how close the barrel is to full speed. When sound is allowed, Tick plays
 * start and stop one-shots as the speed crosses a threshold and holds one loop while above it.
 * StopSeatSound, StopAllForVehicle and ClearAll end loops, but only ClearAll removes stored state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElreTix
{
    /// <summary>
    /// Visual-only barrel spin: rotates SpinNode each frame at current speed -> 0 on ceasefire.
    /// </summary>
    public static class WeaponSpin
    {
        private class SpinState
        {
            /// <summary>
            /// Current speed in degrees per second, with the sign taken from the configured speeds.
            /// </summary>
            public float curSpeed;
            public Audio.Handle loopHandle;
            /// <summary>
            /// Records whether the previous sounded tick was above SpinSndMin; it is used to detect
            /// the start and stop edges.
            /// </summary>
            public bool wasSpinning;
        }

        private static readonly Dictionary<int, SpinState> st = new Dictionary<int, SpinState>();

        private static int Key(int vehicleId, int seat)
        {
            // Example: vehicle 42, seat 3 gives 42003, and seats 0-999 of one vehicle map to
            // distinct keys.
            unchecked { return vehicleId * 1000 + seat; }
        }

        /// <summary>
        /// Returns spin01 = abs(curSpeed) / abs(spinSpeed), clamped to 0..1.
        /// </summary>
        public static float Tick(int vehicleId, int seat, VW_SeatConfig cfg, Transform root, bool firing, bool allowSound)
        {
            if (cfg == null || root == null) return 0f;

            var spinName = cfg.GetString("SpinNode", "");
            if (string.IsNullOrEmpty(spinName))
            {
                StopSeatSound(vehicleId, seat);
                return 0f;
            }

            var node = GM_Hardpoints.FindNode(root, spinName);
            if (node == null)
            {
                StopSeatSound(vehicleId, seat);
                return 0f;
            }

            var k = Key(vehicleId, seat);
            SpinState s;
            if (!st.TryGetValue(k, out s) || s == null)
                st[k] = s = new SpinState();

            // SpinSpeed wins, SpinSpeedFire is the fallback, and 2400 is the default.
            float spinSpeed = cfg.GetFloat("SpinSpeed", cfg.GetFloat("SpinSpeedFire", 2400f));
            float spinIdle = cfg.GetFloat("SpinSpeedIdle", 0f);
            float accel = Mathf.Max(1f, cfg.GetFloat("SpinAccel", 3000f));
            float decel = Mathf.Max(1f, cfg.GetFloat("SpinDecel", 2000f));
            float target = firing ? spinSpeed : spinIdle;
            // Accel applies when moving up toward the target and decel when moving down. Example:
            // from 0 to 2400 with accel 3000 and a 0.02 s frame, speed rises by 60 per frame and
            // reaches full speed in 0.8 s.
            float rate = (target >= s.curSpeed) ? (accel * Time.deltaTime) : (decel * Time.deltaTime);
            s.curSpeed = Mathf.MoveTowards(s.curSpeed, target, rate);

            var axis = AxisFromString(cfg.GetString("SpinAxis", "Y"));
            // Speeds of 0.01 or less in magnitude do not rotate the node.
            if (Mathf.Abs(s.curSpeed) > 0.01f)
                node.Rotate(axis, s.curSpeed * Time.deltaTime, Space.Self);

            // Example: curSpeed 1200 with SpinSpeed 2400 gives 0.5; the 0.01 floor keeps a zero
            // SpinSpeed from causing a division by zero.
            float spin01 = Mathf.Clamp01(Mathf.Abs(s.curSpeed) / Mathf.Max(0.01f, Mathf.Abs(spinSpeed)));

            if (allowSound)
                TickSpinSound(vehicleId, cfg, s, spin01);
            else
            {
                // With sound disallowed, the loop is stopped and wasSpinning is reset, so enabling
                // sound later plays the start one-shot again.
                StopLoopHandle(s, vehicleId);
                s.wasSpinning = false;
            }

            return spin01;
        }

        /// <summary>Stop spin loop/oneshots for one seat (spin node missing or not on this vehicle).</summary>
        public static void StopSeatSound(int vehicleId, int seat)
        {
            int k = Key(vehicleId, seat);
            SpinState s;
            // Seats that never ticked are ignored, and a stopped seat keeps its entry and its
            // current speed.
            if (!st.TryGetValue(k, out s) || s == null) return;
            StopLoopHandle(s, vehicleId);
            s.wasSpinning = false;
        }

        /// <summary>Call when leaving the vehicle or changing seat so no seat keeps looping off-seat.</summary>
        public static void StopAllForVehicle(int vehicleId, int maxSeats = 16)
        {
            // Only seats 0 to maxSeats-1 are stopped; spin speeds are untouched, so barrels still
            // wind down on later ticks.
            for (int i = 0; i < maxSeats; i++)
                StopSeatSound(vehicleId, i);
        }

        private static void TickSpinSound(int vehicleId, VW_SeatConfig cfg, SpinState s, float spin01)
        {
            Entity src = GameManager.Instance?.World?.GetEntity(vehicleId);
            // Without the vehicle entity there is nothing to play sound from, so the loop stops
            // and the edge state resets.
            if (src == null)
            {
                StopLoopHandle(s, vehicleId);
                s.wasSpinning = false;
                return;
            }

            // The threshold is clamped to 0..1 so it can be compared with spin01; it defaults to
            // 0.05.
            float min = Mathf.Clamp01(cfg.GetFloat("SpinSndMin", 0.05f));
            bool isSpinning = spin01 >= min;

            if (isSpinning && !s.wasSpinning)
            {
                var start = cfg.GetString("SpinSndStart", "");
                if (!string.IsNullOrEmpty(start))
                {
                    try { Patch_FlightGearSound.WeaponSoundPending = true; src.PlayOneShot(start); }
                    catch { }
                }
            }

            if (isSpinning)
            {
                // The loop starts once per spin-up; a failed Play leaves the handle null, so the
                // next tick tries again.
                if (s.loopHandle == null)
                {
                    var loop = cfg.GetString("SpinSndLoop", "");
                    if (!string.IsNullOrEmpty(loop))
                    {
                        try { s.loopHandle = Audio.Manager.Play(src, loop, 1f, true); }
                        catch (System.Exception) { s.loopHandle = null; }
                    }
                }
            }
            else
            {
                // Below the threshold the loop is stopped on every tick, but the stop one-shot
                // plays only on the first tick after spinning ends.
                StopLoopHandle(s, vehicleId);
                if (s.wasSpinning)
                {
                    var stop = cfg.GetString("SpinSndStop", "");
                    if (!string.IsNullOrEmpty(stop))
                    {
                        try { Patch_FlightGearSound.WeaponSoundPending = true; src.PlayOneShot(stop); }
                        catch { }
                    }
                }
            }

            s.wasSpinning = isSpinning;
        }

        private static void StopLoopHandle(SpinState s, int vehicleId)
        {
            if (s.loopHandle == null) return;
            try { s.loopHandle.Stop(vehicleId); }
            catch (Exception e) { try { Log.Warning($"[WeaponSpin] StopLoopHandle failed: {e}"); } catch { } }
            // The handle is cleared even when Stop throws, so a new loop can be started later.
            s.loopHandle = null;
        }

        private static Vector3 AxisFromString(string s)
        {
            if (string.IsNullOrEmpty(s)) return Vector3.up;
            // Case and surrounding spaces are ignored; any other text, such as "up", falls back to
            // Y.
            switch (s.Trim().ToUpperInvariant())
            {
                case "X": return Vector3.right;
                case "Y": return Vector3.up;
                case "Z": return Vector3.forward;
                case "-X": return -Vector3.right;
                case "-Y": return -Vector3.up;
                case "-Z": return -Vector3.forward;
                default: return Vector3.up;
            }
        }

        public static void ClearAll()
        {
            try
            {
                foreach (var kv in st)
                {
                    var s = kv.Value;
                    if (s == null) continue;
                    // Key / 1000 recovers the vehicle id that was used when the key was built.
                    try { StopLoopHandle(s, kv.Key / 1000); } catch { }
                }
            }
            catch { }
            // All state is dropped, so every spin speed restarts from zero.
            st.Clear();
        }
    }
}
