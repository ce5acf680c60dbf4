// Plain stand-in for the Unity engine, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static event Func<bool> wantsToQuit;

        /// <summary>
        /// Settable here and defaulting to a Data folder beside the running program, while Unity's
        /// dataPath is read-only.
        /// </summary>
        public static string dataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Data");

        // Host call: asks the wantsToQuit handlers; the quit goes on unless one returns false.
        public static bool Quit()
        {
            if (wantsToQuit == null) return true;
            foreach (Func<bool> handler in wantsToQuit.GetInvocationList())
                if (!handler()) return false;
            return true;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to the console, while Unity sends these to its own log, where warnings and errors
        /// are marked by log type rather than by a text prefix.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless the host sets them, while in Unity width and height are
        /// read-only and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    // A pinhole camera at its transform, looking down its forward axis.
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        // The host marks the main camera with the "MainCamera" tag on its GameObject.
        public static Camera main
        {
            get
            {
                foreach (GameObject g in Engine.objects)
                {
                    if (g.tag != "MainCamera" || !g.activeInHierarchy) continue;
                    Camera c = g.GetComponent<Camera>();
                    if (c != null && c.enabled) return c;
                }
                return null;
            }
        }

        private float HalfHeight => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        private float Aspect => (float)Screen.width / Screen.height;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformDirection(position - transform.position);
            float h = HalfHeight * p.z;
            return new Vector3(0.5f + 0.5f * p.x / (h * Aspect), 0.5f + 0.5f * p.y / h, p.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float h = HalfHeight * position.z;
            var local = new Vector3((position.x - 0.5f) * 2f * h * Aspect, (position.y - 0.5f) * 2f * h, position.z);
            return transform.position + transform.TransformDirection(local);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 far = ViewportToWorldPoint(new Vector3(pos.x / Screen.width, pos.y / Screen.height, 1f));
            // The ray starts at the camera's own position, while Unity starts a screen ray on the
            // camera's near clipping plane.
            return new Ray(transform.position, far - transform.position);
        }
    }

    // Values live for the process; there is no disk store to flush.
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static void SetString(string key, string value) => strings[key] = value;
        public static string GetString(string key, string defaultValue = "") => strings.TryGetValue(key, out string v) ? v : defaultValue;
        public static void Save() { }
    }

    // Bundle files cannot be read here: a file that exists loads as an empty bundle named after
    // the file, and the host puts assets in it with AddAsset.
    public class AssetBundle : Object
    {
        internal static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle[] GetAllLoadedAssetBundles() => loaded.ToArray();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var b = new AssetBundle { name = Path.GetFileName(path) };
            loaded.Add(b);
            return b;
        }

        // Host call; a GameObject put in a bundle becomes a prefab outside the scene.
        public void AddAsset(string assetName, Object asset)
        {
            assets[assetName] = asset;
            if (asset is GameObject g) g.MakeAsset();
        }

        // Matches the full asset name, or its file name with or without extension.
        public T LoadAsset<T>(string name) where T : Object
        {
            foreach (KeyValuePair<string, Object> a in assets)
            {
                if (!(a.Value is T t)) continue;
                if (Same(a.Key, name) || Same(Path.GetFileName(a.Key), name) || Same(Path.GetFileNameWithoutExtension(a.Key), name)) return t;
            }
            return null;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public string[] GetAllAssetNames() => new List<string>(assets.Keys).ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            loaded.Remove(this);
            if (unloadAllLoadedObjects)
                foreach (Object a in assets.Values) DestroyImmediate(a);
            assets.Clear();
            destroyed = true;
        }
    }

    // Gizmos draw in the editor only.
    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(1f, 1f, 1f, 1f);
    }

    /// <summary>
    /// Only two of Unity's flags are defined, with Unity's values.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1 }

    /// <summary>
    /// Unity also defines Cylinder as 2 and Plane as 4, and this stub has neither.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cube = 3, Quad = 5 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ContextMenuAttribute : Attribute
    {
        public readonly string menuItem;
        public ContextMenuAttribute(string itemName) { menuItem = itemName; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponentAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspectorAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min;
        public readonly float max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponentAttribute : Attribute
    {
        public readonly Type requiredType;
        public RequireComponentAttribute(Type requiredComponent) { requiredType = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeFieldAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }
}

namespace UnityEngine.Scripting
{
    public sealed class PreserveAttribute : Attribute { }
}
