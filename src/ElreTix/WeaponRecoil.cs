/*
 * Keeps one pending-recoil record per vehicle and seat in a static map shared by all callers. Kick
 * creates the record and pitches the node named by the seat's RecoilNode setting. Tick has to run
 * every frame afterwards to rotate the node back. ClearAll drops every record.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ElreTix {
    /// <summary>
    /// Recoil is kept per vehicle and seat. Kick turns the node by the pitch and adds it to a
    /// pending total, and Tick pays it back a little each frame.
    /// </summary>
    public static class WeaponRecoil {
        private class State {
            public float kick;
        }

        private static readonly Dictionary<int, State> st =
            new Dictionary<int, State>();

        /// <summary>
        /// Packs both ids into one key; for example, vehicle 7 seat 2 gives 7002.
        /// </summary>
        private static int Key(int vehicleId, int seat) {
            return vehicleId * 1000 + seat;
        }

        public static void Tick(
            VW_SeatConfig cfg,
            Transform root,
            int vehicleId = 0,
            int seat = 0
        ) {
            string node = cfg.GetString("RecoilNode", "");
            if (string.IsNullOrEmpty(node)) return;

            Transform t = GM_Hardpoints.FindNode(root, node);
            if (t == null) return;

            int key = Key(vehicleId, seat);

            State s;
            // Nothing to undo until Kick has created a record for this key.
            if (!st.TryGetValue(key, out s) || s == null) return;
            if (s.kick <= 0f) return;

            float returnSpeed = cfg.GetFloat("RecoilReturnSpeed", 12f);
            // The step is capped at the remaining kick. With kick 1.2, speed 12 and a 0.05 s
            // frame, the step is 0.6, and the next such frame clears the other 0.6 without
            // overshooting.
            float step = Mathf.Min(
                s.kick,
                returnSpeed * Time.deltaTime
            );

            s.kick -= step;

            Vector3 e = t.localEulerAngles;
            // The read angle lies between 0 and 360, so it is mapped near zero first; for example,
            // 359 becomes -1 before the step is subtracted.
            e.x = NormalizeAngle(e.x) - step;
            t.localEulerAngles = e;
        }

        public static void Kick(
            VW_SeatConfig cfg,
            Transform root,
            int vehicleId = 0,
            int seat = 0
        ) {
            string node = cfg.GetString("RecoilNode", "");
            if (string.IsNullOrEmpty(node)) return;

            Transform t = GM_Hardpoints.FindNode(root, node);
            if (t == null) return;

            int key = Key(vehicleId, seat);

            State s;
            if (!st.TryGetValue(key, out s) || s == null) {
                st[key] = s = new State();
            }

            // The same amount goes both into the pending total and straight onto the node's pitch,
            // so Tick later takes back exactly what was added.
            s.kick += cfg.GetFloat("RecoilKick", 1.2f);
            t.localEulerAngles += new Vector3(cfg.GetFloat("RecoilKick", 1.2f), 0f, 0f);
        }

        private static float NormalizeAngle(float a) {
            a %= 360f;
            if (a > 180f) a -= 360f;
            return a;
        }
        /// <summary>
        /// Forgets all pending kicks without rotating any node back.
        /// </summary>
        public static void ClearAll() {
            try { st.Clear(); } catch { }
        }

    }
}
