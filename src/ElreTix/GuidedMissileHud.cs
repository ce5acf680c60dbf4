/*
 * Draws a square outline around a target's on-screen position, sized in screen pixels, using one
 * LineRenderer on a hidden GameObject parented under a persistent root. Ensure lazily builds or
 * repairs that object and its renderer, and every public entry point calls it first. Set projects
 * the target through the camera, records the calling owner id and the time, and reshapes the
 * square. A nested component hides the square once Set has not been called for 0.2 seconds, so
 * callers must refresh it each frame. The owner-aware Hide leaves the square up when a different
 * tagged owner currently holds it.
 */
using System;
using UnityEngine;

namespace ElreTix
{
    public static class GuidedMissileHud
    {
        private static GameObject go;
        private static LineRenderer lr;
        private static Material mat;

        /// <summary>
        /// Time of the last Set. Resetting it to -999 marks the auto-hide timer as already expired.
        /// </summary>
        private static float lastSetTime = -999f;
        /// <summary>
        /// Owner id of the last Set, or -1 for no owner.
        /// </summary>
        private static int currentOwnerId = -1;
        /// <summary>
        /// Distance in front of the camera where the square is placed. The pixel-to-world scale in
        /// Set uses the same depth, so the requested pixel sizes hold on screen.
        /// </summary>
        private const float DEPTH = 12f;
        private const float AUTO_HIDE_SECONDS = 0.2f;

        /// <summary>
        /// Runs on the HUD object itself, so it only ticks while the square is visible.
        /// </summary>
        private class HudAutoHide : MonoBehaviour
        {
            private void Update()
            {
                if (GuidedMissileHud.go != null && GuidedMissileHud.go.activeSelf)
                {
                    if (Time.time - GuidedMissileHud.lastSetTime > AUTO_HIDE_SECONDS)
                        GuidedMissileHud.go.SetActive(false);
                }
            }
        }

        /// <summary>
        /// The root is found by name, so every caller shares one root. DontDestroyOnLoad on the
        /// root keeps the HUD child alive across scene loads.
        /// </summary>
        private static Transform GetPersistentRoot()
        {
            var r = GameObject.Find("ElreTix.Persistent");
            if (r == null)
            {
                r = new GameObject("ElreTix.Persistent");
                UnityEngine.Object.DontDestroyOnLoad(r);
                r.hideFlags = HideFlags.HideInHierarchy;
            }
            return r.transform;
        }

        /// <summary>
        /// Unity's overloaded null comparison also treats destroyed objects as null, which catches
        /// references that are stale after a scene change.
        /// </summary>
        private static bool IsUnityAlive(UnityEngine.Object o)
        {
            return o != null;
        }

        /// <summary>
        /// The renderer is reused if still attached. Otherwise the object is destroyed and rebuilt.
        /// </summary>
        public static void Ensure()
        {
            if (IsUnityAlive(go) && IsUnityAlive(lr))
                return;
            if (IsUnityAlive(go) && !IsUnityAlive(lr))
            {
                try { lr = go.GetComponent<LineRenderer>(); }
                catch { lr = null; }
                if (IsUnityAlive(lr)) return;
            }
            try { if (IsUnityAlive(go)) UnityEngine.Object.Destroy(go); }
            catch { }
            go = new GameObject("Zenvovan_GuidedMissileHud");
            go.transform.SetParent(GetPersistentRoot(), false); // persistent root, not DontDestroyOnLoad
            go.hideFlags = HideFlags.HideInHierarchy;
            lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.loop = false;
            // Five points: four corners plus the first corner repeated to close the outline, since
            // loop is off.
            lr.positionCount = 5;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 0;
            lr.numCornerVertices = 0;

            // Fallback chain of shaders. If none is found, no material is assigned.
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Hidden/Internal-Colored");
            try
            {
                if (mat != null)
                {
                    try { UnityEngine.Object.Destroy(mat); }
                    catch { }
                    mat = null;
                }
                if (sh != null)
                {
                    mat = new Material(sh);
                    // Queue 5000 is past the overlay queue (4000), so the square draws over other
                    // geometry.
                    mat.renderQueue = 5000;
                    lr.material = mat;
                }
            }
            catch
            {
                try
                {
                    var sh2 = Shader.Find("Unlit/Color") ?? Shader.Find("Hidden/Internal-Colored");
                    if (sh2 != null)
                    {
                        mat = new Material(sh2);
                        mat.renderQueue = 5000;
                        lr.material = mat;
                    }
                }
                catch { mat = null; }
            }

            if (go.GetComponent<HudAutoHide>() == null) go.AddComponent<HudAutoHide>();

            // Starts hidden until the first Set.
            go.SetActive(false);
        }

        // -1 = no owner; untagged callers always win
        public static void Set(int ownerId, UnityEngine.Camera cam, Vector3 targetWorldPos, Color color, int pixels, int thicknessPx)
        {
            Ensure();
            // The owner is recorded before the early exits, so Hide(ownerId) below matches it and
            // clears it.
            currentOwnerId = ownerId;
            lastSetTime = Time.time;

            if (cam == null || pixels <= 0 || thicknessPx <= 0) { Hide(ownerId); return; }

            Vector3 camRelTarget = targetWorldPos - Origin.position;
            Vector3 vp = cam.WorldToViewportPoint(camRelTarget);

            // Targets behind the camera or outside the viewport hide the square instead of
            // clamping it.
            if (vp.z <= 0.05f || vp.x < 0f || vp.x > 1f || vp.y < 0f || vp.y > 1f) { Hide(ownerId); return; }

            Vector3 center = cam.ViewportToWorldPoint(new Vector3(vp.x, vp.y, DEPTH));

            // Example: fov 60 gives viewH = 24·tan30° ≈ 13.86. At 1080 px that is about 0.0128
            // units per pixel, so pixels = 40 gives half ≈ 0.257.
            float viewH = 2f * DEPTH * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float unitsPerPx = viewH / Mathf.Max(1, Screen.height);

            float half = pixels * unitsPerPx * 0.5f;
            float w = thicknessPx * unitsPerPx;

            lr.startWidth = w;
            lr.endWidth = w * 1.5f;

            Vector3 right = cam.transform.right;
            Vector3 up = cam.transform.up;

            // Corners in order: top-left, top-right, bottom-right, bottom-left.
            Vector3 p0 = center - right * half + up * half;
            Vector3 p1 = center + right * half + up * half;
            Vector3 p2 = center + right * half - up * half;
            Vector3 p3 = center - right * half - up * half;

            lr.SetPosition(0, p0);
            lr.SetPosition(1, p1);
            lr.SetPosition(2, p2);
            lr.SetPosition(3, p3);
            lr.SetPosition(4, p0);

            SetColor(color);
            if (!go.activeSelf) go.SetActive(true);
            // Re-enables the renderer after ClearAll turned it off.
            if (!lr.enabled) lr.enabled = true;
        }

        public static void Set(UnityEngine.Camera cam, Vector3 targetWorldPos, Color color, int pixels, int thicknessPx)
        {
            Set(-1, cam, targetWorldPos, color, pixels, thicknessPx);
        }

        /// <summary>
        /// Returns early only when both ids are tagged and differ. An untagged request always
        /// hides.
        /// </summary>
        public static void Hide(int requesterOwnerId)
        {
            Ensure();
            // someone else has the HUD right now? Don't hide on them
            if (requesterOwnerId != -1 && currentOwnerId != -1 && requesterOwnerId != currentOwnerId)
                return;

            lastSetTime = -999f;
            if (go != null && go.activeSelf) go.SetActive(false);
            if (requesterOwnerId == currentOwnerId || requesterOwnerId == -1) currentOwnerId = -1;
        }

        /// <summary>
        /// Hides and drops ownership regardless of owner.
        /// </summary>
        public static void Hide()
        {
            Ensure();
            lastSetTime = -999f;
            if (go != null && go.activeSelf) go.SetActive(false);
            currentOwnerId = -1;
        }

        public static void SetActive(bool on)
        {
            Ensure();
            if (!on) Hide();
            else
            {
                // Refreshes the timer without moving the square, so it reappears at its last
                // positions.
                lastSetTime = Time.time;
                if (go != null && !go.activeSelf) go.SetActive(true);
            }
        }

        /// <summary>
        /// Colors both the vertices and the material, since shaders differ in which one they use.
        /// </summary>
        private static void SetColor(Color c)
        {
            if (lr == null) return;
            lr.startColor = c;
            lr.endColor = c;
            if (mat != null)
            {
                mat.color = c;
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
            }
        }

        /// <summary>
        /// Also disables the renderer and swallows any exception.
        /// </summary>
        public static void ClearAll()
        {
            try
            {
                Ensure();
                lastSetTime = -999f;
                currentOwnerId = -1;
                if (go != null) go.SetActive(false);
                if (lr != null) lr.enabled = false;
            }
            catch { }
        }
    }
}
