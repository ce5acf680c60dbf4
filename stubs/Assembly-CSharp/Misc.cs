// Plain stand-in for the game, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public enum EAccessModifier
{
    Private,
    Protected,
    Public
}

public class PublicizedFromAttribute : Attribute
{
    public PublicizedFromAttribute(EAccessModifier _originalModifier)
    {
    }
}

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod
{
    public string Name;
    public string Path;
}

public static class ModManager
{
    private static readonly List<Mod> loaded = new List<Mod>();

    public static List<Mod> GetLoadedMods() => loaded;
}

// Named values (Values) and nested property sets by class name (Classes), as read from the XML.
public class DynamicProperties
{
    public Dictionary<string, string> Values = new Dictionary<string, string>();
    public Dictionary<string, DynamicProperties> Classes = new Dictionary<string, DynamicProperties>();

    public bool TryGetValue(string _name, out string _value) => Values.TryGetValue(_name, out _value);

    public string GetString(string _name) => this.GetString(_name, "");

    public float GetFloat(string _name) => Values.TryGetValue(_name, out string v) ? StringParsers.ParseFloat(v) : 0f;

    public void ParseFloat(string _name, ref float _value)
    {
        if (Values.TryGetValue(_name, out string v)) _value = StringParsers.ParseFloat(v);
    }

    public void ParseBool(string _name, ref bool _value)
    {
        if (Values.TryGetValue(_name, out string v)) _value = bool.Parse(v.Trim());
    }
}

// The two-argument form, kept apart so that DynamicProperties has one instance GetString.
public static class DynamicPropertiesExtensions
{
    public static string GetString(this DynamicProperties _props, string _name, string _default) => _props.Values.TryGetValue(_name, out string v) ? v : _default;
}

public static class StringParsers
{
    private static string Part(string _s, int _offset, int _count) => _count < 0 ? _s.Substring(_offset) : _s.Substring(_offset, _count);

    public static float ParseFloat(string _s, int _offset = 0, int _count = -1, NumberStyles _style = NumberStyles.Any)
    {
        return float.Parse(Part(_s, _offset, _count).Trim(), _style, CultureInfo.InvariantCulture);
    }

    public static int ParseSInt32(string _s, int _offset = 0, int _count = -1, NumberStyles _style = NumberStyles.Integer)
    {
        return int.Parse(Part(_s, _offset, _count).Trim(), _style, CultureInfo.InvariantCulture);
    }

    public static bool TryParseFloat(string _s, out float _result)
    {
        return float.TryParse(_s?.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out _result);
    }

    // "x,y,z", optionally in parentheses.
    public static Vector3 ParseVector3(string _s, int _offset = 0, int _count = -1)
    {
        string[] p = Part(_s, _offset, _count).Trim().Trim('(', ')').Split(',');
        return new Vector3(ParseFloat(p[0]), ParseFloat(p[1]), ParseFloat(p[2]));
    }

    public static bool TryParseVector3(string _s, out Vector3 _result)
    {
        _result = Vector3.zero;
        try
        {
            _result = ParseVector3(_s);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

public static class EnumUtils
{
    public static bool TryParse<T>(string _name, out T _result, bool _ignoreCase = false) where T : struct
    {
        return Enum.TryParse(_name, _ignoreCase, out _result);
    }
}

// Written to the console and kept in Lines.
public static class Log
{
    public static readonly List<string> Lines = new List<string>();

    private static void Write(string _kind, string _text)
    {
        string line = _kind + " " + _text;
        Lines.Add(line);
        Console.WriteLine(line);
    }

    public static void Out(string _text) => Write("INF", _text);

    public static void Warning(string _text) => Write("WRN", _text);

    public static void Error(string _text) => Write("ERR", _text);
}

public enum EnumGamePrefs
{
    OptionsUiScale,
    OptionsScreenBoundsValue,
    Language = 215
}

public static class GamePrefs
{
    private static readonly Dictionary<EnumGamePrefs, object> values = new Dictionary<EnumGamePrefs, object>
    {
        { EnumGamePrefs.OptionsUiScale, 1f },
        { EnumGamePrefs.OptionsScreenBoundsValue, 1f },
        { EnumGamePrefs.Language, "english" }
    };

    public static float GetFloat(EnumGamePrefs _pref) => Convert.ToSingle(values[_pref], CultureInfo.InvariantCulture);

    public static string GetString(EnumGamePrefs _pref) => Convert.ToString(values[_pref], CultureInfo.InvariantCulture);

    // Host: sets a preference.
    public static void Set(EnumGamePrefs _pref, object _value)
    {
        values[_pref] = _value;
    }
}

// Player preferences kept in memory.
public static class SdPlayerPrefs
{
    private static readonly Dictionary<string, object> values = new Dictionary<string, object>();

    public static float GetFloat(string _key, float _default) => values.TryGetValue(_key, out object v) && v is float f ? f : _default;

    public static int GetInt(string _key, int _default) => values.TryGetValue(_key, out object v) && v is int i ? i : _default;

    public static string GetString(string _key, string _default) => values.TryGetValue(_key, out object v) && v is string s ? s : _default;

    public static void SetFloat(string _key, float _value) => values[_key] = _value;

    public static void SetInt(string _key, int _value) => values[_key] = _value;

    public static void SetString(string _key, string _value) => values[_key] = _value;

    public static void DeleteKey(string _key) => values.Remove(_key);

    // Nothing to write: the store is in memory.
    public static void Save()
    {
    }
}

public struct ExplosionData
{
    public int BlastPower;
    public float BlockDamage;
    public float BlockRadius;
    public float EntityDamage;
    public int EntityRadius;
    public int ParticleIndex;
    public bool IgnoreHeatMap;
    public string BlockTags;
}

// Particle effects by name: loaded names are available; each spawn makes an object and is recorded.
public class ParticleEffect
{
    private static readonly HashSet<string> loaded = new HashSet<string>();
    public static readonly List<ParticleEffect> Spawned = new List<ParticleEffect>();

    public string debugName;
    public Vector3 pos;
    public float lightValue;
    public Color color;
    public string soundName;
    public Transform parentTransform;
    public float scale = 1f;

    public ParticleEffect(string _name, Vector3 _pos, float _lightValue, Color _color, string _soundName, Transform _parentTransform, bool _flag)
    {
        debugName = _name;
        pos = _pos;
        lightValue = _lightValue;
        color = _color;
        soundName = _soundName;
        parentTransform = _parentTransform;
    }

    public ParticleEffect(string _name, Vector3 _pos, float _lightValue, Color _color, string _soundName, Transform _parentTransform, bool _flag,
        float _scale, string _extra) : this(_name, _pos, _lightValue, _color, _soundName, _parentTransform, _flag)
    {
        scale = _scale;
    }

    public static bool IsAvailable(string _name) => loaded.Contains(_name);

    public static void LoadAsset(string _name)
    {
        loaded.Add(_name);
    }

    /// <summary>
    /// Makes an empty GameObject named after the effect at pos minus Origin.position and records
    /// the effect, rather than spawning a particle system. _entityId, highPriority and
    /// renderDetached are ignored.
    /// </summary>
    public static Transform SpawnParticleEffect(ParticleEffect _pe, int _entityId, bool highPriority = false, bool renderDetached = false)
    {
        var go = new GameObject(_pe.debugName);
        if (_pe.parentTransform != null) go.transform.SetParent(_pe.parentTransform, false);
        go.transform.position = _pe.pos - Origin.position;
        Spawned.Add(_pe);
        return go.transform;
    }
}

// Destroys its object once life seconds have passed since the last Restart.
public class TemporaryObject : MonoBehaviour
{
    public float life = 1f;
    private float startTime;

    private void Awake()
    {
        Restart();
    }

    public void Restart()
    {
        startTime = Time.time;
    }

    private void Update()
    {
        if (Time.time - startTime >= life) Destroy(gameObject);
    }
}

public static class GameObjectExtensions
{
    public static T GetOrAddComponent<T>(this GameObject _go) where T : Component
    {
        T c = _go.GetComponent<T>();
        return c != null ? c : _go.AddComponent<T>();
    }
}

// Windows opened by name are recorded.
public class GUIWindowManager
{
    public readonly List<string> Opened = new List<string>();

    /// <summary>
    /// Only records the window group's name. No window is shown, and _modal is ignored.
    /// </summary>
    public void Open(string _windowGroup, bool _modal)
    {
        Opened.Add(_windowGroup);
    }
}

public class XUiC_LootWindow
{
    public string WindowGroup = "looting";
    public string lootListName;
    public ITileEntityLootable TileEntity;

    /// <summary>
    /// _flag is ignored. Only the loot list name and the tile entity are stored, and no window is
    /// filled.
    /// </summary>
    public void SetTileEntityChest(string _lootListName, ITileEntityLootable _te, bool _flag)
    {
        lootListName = _lootListName;
        TileEntity = _te;
    }
}

public class XUi
{
    private readonly List<object> windows = new List<object>();

    public ITileEntityLootable LootContainer;

    public T GetWindowByType<T>() where T : class, new()
    {
        foreach (object w in windows)
            if (w is T t) return t;
        var nw = new T();
        windows.Add(nw);
        return nw;
    }
}

// One UI per local player.
public class LocalPlayerUI
{
    private static readonly Dictionary<EntityPlayerLocal, LocalPlayerUI> uis = new Dictionary<EntityPlayerLocal, LocalPlayerUI>();

    public XUi xui = new XUi();
    public GUIWindowManager windowManager = new GUIWindowManager();

    public static LocalPlayerUI GetUIForPlayer(EntityPlayerLocal _player)
    {
        if (_player == null) return null;
        if (!uis.TryGetValue(_player, out LocalPlayerUI ui)) uis[_player] = ui = new LocalPlayerUI();
        return ui;
    }
}

namespace Audio
{
    // A playing sound; Stop ends it.
    public class Handle
    {
        public int entityId;
        public string soundName;
        public bool loop;
        public bool stopped;

        /// <summary>
        /// Only sets the stopped flag, since no audio is playing. _entityId is ignored.
        /// </summary>
        public void Stop(int _entityId)
        {
            stopped = true;
        }
    }

    public static class Manager
    {
        public static readonly List<Handle> Played = new List<Handle>();

        /// <summary>
        /// Returns and records a handle without playing any sound. _volume is ignored, and a null
        /// entity gives entityId -1.
        /// </summary>
        public static Handle Play(Entity _entity, string _soundName, float _volume, bool _loop)
        {
            var h = new Handle { entityId = _entity != null ? _entity.entityId : -1, soundName = _soundName, loop = _loop };
            Played.Add(h);
            return h;
        }
    }
}
