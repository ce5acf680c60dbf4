/*
 * Plays a short particle burst at a seat's muzzle on each fire event. Play finds the muzzle node,
 * then the FireParticle node under it, and restarts that node's ParticleSystem. When
 * FireFxDuration is positive, it also arms a Stopper component that stops emission after that time
 * and then sets the object's active state.
 */
using System;
using UnityEngine;
using System.Linq;

namespace ElreTix
{
    /// <summary>
    /// Small particle pulse on each fire event.
    /// </summary>
    public static class WeaponFireFX
    {
        public static void Play(VW_SeatConfig cfg, Transform root)
        {
            if (cfg == null || root == null) return;

            var muzzle = ResolveMuzzle(cfg, root);
            if (muzzle == null) return;

            string ps = cfg.GetString("FireParticle", "");
            if (string.IsNullOrEmpty(ps)) return;

            // A direct child with this name is tried first; the deeper FindNode search is used
            // only if that fails.
            var psT = muzzle.Find(ps);
            if (psT == null) psT = GM_Hardpoints.FindNode(muzzle, ps);
            if (psT == null) return;

            var fxLocal = psT.GetComponent<ParticleSystem>();
            if (fxLocal == null) fxLocal = psT.GetComponentInChildren<ParticleSystem>(true);
            if (fxLocal == null) return;

            GameObject goToUse = fxLocal.gameObject;
            bool wasActive = goToUse.activeSelf;
            // wasActive is taken before this activation, so the Stopper can later put back the
            // object's own active flag.
            if (!goToUse.activeInHierarchy) goToUse.SetActive(true);

            float fxScale = cfg.GetFloat("FireFxScale", 1f);
            // Scale is applied only above 0.01, so the default of 1 resets any earlier scale,
            // while 0 or a negative value leaves the scale unchanged.
            if (fxScale > 0.01f) fxLocal.transform.localScale = Vector3.one * fxScale;

            // Clearing before Play restarts the burst from empty on every shot, instead of adding
            // to particles that are still alive.
            fxLocal.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            fxLocal.Play(true);

            float dur = cfg.GetFloat("FireFxDuration", 0f);
            if (dur > 0f)
            {
                bool disableOnStop = cfg.GetBool("FireFxDisableOnStop", true);

                var t = goToUse.GetComponent<Stopper>();
                // One Stopper per object is reused, and re-arming it on a later shot pushes the
                // deadline forward.
                if (t == null) t = goToUse.AddComponent<Stopper>();
                t.Arm(fxLocal, dur, goToUse, wasActive, disableOnStop);
            }
        }

        private class Stopper : MonoBehaviour
        {
            private ParticleSystem ps;
            private float stopAt;
            private bool armed;
            private GameObject goToRestore;
            private bool restoreActive;
            private bool disableOnStop;

            public void Arm(ParticleSystem p, float duration, GameObject go, bool wasActive, bool disable)
            {
                ps = p;
                // The deadline is always at least 0.01 s after the current time.
                stopAt = Time.time + Mathf.Max(0.01f, duration);
                armed = true;
                goToRestore = go;
                restoreActive = wasActive;
                disableOnStop = disable;
                enabled = true;
            }

            void Update()
            {
                // The component disables itself when not armed, so it gets no Update calls between
                // shots.
                if (!armed || ps == null) { enabled = false; return; }
                if (Time.time < stopAt) return;

                // StopEmitting lets particles already alive finish rather than vanish.
                try { ps.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
                catch (Exception e) { try { Log.Warning($"[WeaponFireFX] Stopper.Stop failed: {e}"); } catch { } }

                if (goToRestore != null)
                    goToRestore.SetActive(!disableOnStop ? restoreActive : false);

                armed = false;
                enabled = false;
            }
        }

        /// <summary>
        /// FireFxNode wins; MuzzleNode fallback; then mg_muzzle; weapon_muzzle last.
        /// </summary>
        private static Transform ResolveMuzzle(VW_SeatConfig cfg, Transform root)
        {
            string node = cfg.GetString("FireFxNode", "");
            if (string.IsNullOrEmpty(node)) node = cfg.GetString("MuzzleNode", "");
            if (string.IsNullOrEmpty(node)) node = "mg_muzzle";

            var t = GM_Hardpoints.FindNode(root, node);
            // Example: with FireFxNode and MuzzleNode both empty, mg_muzzle is tried, then
            // weapon_muzzle. A configured weapon_muzzle that is not found returns null with no
            // second lookup.
            if (t == null && node != "weapon_muzzle") t = GM_Hardpoints.FindNode(root, "weapon_muzzle");
            return t;
        }
    }
}
