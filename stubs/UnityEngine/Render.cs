// Plain stand-in for the Unity engine, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        /// <summary>
        /// In this stub Find always returns a new shader carrying the given name and never null,
        /// unlike Unity, which returns null when no shader of that name is found.
        /// </summary>
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }

        // Each property name gets its own id, the same on every call.
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                id = ids.Count + 1;
                ids[name] = id;
            }
            return id;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in source.offsets) offsets[kv.Key] = kv.Value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        /// <summary>
        /// Here a property counts only once it has been set on this material or copied from
        /// another. Unity's HasProperty asks the shader, so there a shader property that was never
        /// set still reports true.
        /// </summary>
        public bool HasProperty(string name)
        {
            return floats.ContainsKey(name) || colors.ContainsKey(name) || offsets.ContainsKey(name);
        }

        public void SetFloat(string name, float value) => floats[name] = value;
        /// <summary>
        /// An unset float, colour or offset reads as the type's default here, while in Unity a
        /// material starts from its shader's default values.
        /// </summary>
        public float GetFloat(string name) => floats.GetValueOrDefault(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.GetValueOrDefault(name);
        public void SetTextureOffset(string name, Vector2 value) => offsets[name] = value;
        public Vector2 GetTextureOffset(string name) => offsets.GetValueOrDefault(name);
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public float GetFloat(int nameID) => floats.GetValueOrDefault(nameID);
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(int nameID) => colors.GetValueOrDefault(nameID);

        public void Clear()
        {
            floats.Clear();
            colors.Clear();
        }

        internal void CopyTo(MaterialPropertyBlock dest)
        {
            dest.Clear();
            foreach (var kv in floats) dest.floats[kv.Key] = kv.Value;
            foreach (var kv in colors) dest.colors[kv.Key] = kv.Value;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Object;
        // Each copy of a renderer gets its own property block and material.
        [NonSerialized] private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        [NonSerialized] private Material own;

        // The renderer's own material: a copy of the shared one, made on first use.
        public Material material
        {
            get
            {
                if (sharedMaterial != null && sharedMaterial != own) sharedMaterial = own = new Material(sharedMaterial);
                return sharedMaterial;
            }
            set => sharedMaterial = own = value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => block.CopyTo(properties);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) block.Clear();
            else properties.CopyTo(block);
        }
    }

    public class MeshFilter : Component { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class TrailRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public Color startColor, endColor;
        public bool useWorldSpace = true, loop;
        public int numCapVertices, numCornerVertices;
        private Vector3[] positions = new Vector3[0];

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];

        public void SetPositions(Vector3[] newPositions)
        {
            Array.Copy(newPositions, positions, Math.Min(newPositions.Length, positions.Length));
        }
    }

    public class Light : Behaviour
    {
        public float intensity = 1f, range = 10f;
    }

    // Layers and their states, as the host builds them.
    public class RuntimeAnimatorController : Object
    {
        public readonly List<string> layers = new List<string>();
        private readonly List<HashSet<int>> states = new List<HashSet<int>>();

        // Host side: adds a layer whose states hash as "<layer name>.<state name>".
        public void AddLayer(string layerName, params string[] stateNames)
        {
            var set = new HashSet<int>();
            foreach (string s in stateNames) set.Add(Animator.StringToHash(layerName + "." + s));
            layers.Add(layerName);
            states.Add(set);
        }

        internal bool HasState(int layer, int stateID) => layer >= 0 && layer < states.Count && states[layer].Contains(stateID);
    }

    // Keeps what was played, on which layer and at which normalized time; Update advances the
    // normalized time by deltaTime * speed (clips count as one second long).
    public class Animator : Behaviour
    {
        public float speed = 1f;
        public RuntimeAnimatorController runtimeAnimatorController;

        // Host side: the state last played and its time.
        public string stateName;
        public float normalizedTime;

        public int layerCount => runtimeAnimatorController != null ? runtimeAnimatorController.layers.Count : 0;
        public string GetLayerName(int layerIndex) => runtimeAnimatorController.layers[layerIndex];
        public bool HasState(int layerIndex, int stateID) => runtimeAnimatorController != null && runtimeAnimatorController.HasState(layerIndex, stateID);

        // FNV-1a over the characters.
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return (int)h;
        }

        /// <summary>
        /// The layer argument is ignored in this stub and the state is only recorded by name, while
        /// Unity plays the state on the given layer.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime)
        {
            this.stateName = stateName;
            this.normalizedTime = normalizedTime;
        }

        public void Update(float deltaTime)
        {
            normalizedTime += deltaTime * speed;
        }
    }
}
