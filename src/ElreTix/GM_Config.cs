/*
 * Builds a MissileConfig for a shooting entity in three layers: hard defaults, then GM_ properties
 * on the entity class, then, when the seat's VW_Seat entry names a guided missile weapon, that
 * seat's own keys. RefreshConfigAuto runs the first two layers through RefreshConfig and then the
 * seat layer, so seat values win. UpdateBeepAndLockSounds is a separate per-frame step whose state
 * lives in the caller's ref timer and flag. The class keeps no mutable state of its own;
 * everything flows through cfg and those refs.
 */
namespace ElreTix;

using HarmonyLib;
using System;
using System.Globalization;
using UnityEngine;

public static class GM_Config
{


    /// <summary>
    /// Seconds between lock-tone beeps at lock progress 0 and 1. The interval is interpolated
    /// between them, so lock01 = 0.5 gives 0.45 + (0.08 − 0.45) × 0.5 = 0.265 s.
    /// </summary>
    private const float BEEP_SLOW = 0.45f;
    private const float BEEP_FAST = 0.08f;

    /// <summary>
    /// Keys looked up in the entity class Properties.Values. A key that is missing or holds an
    /// empty string leaves the field at its fallback.
    /// </summary>
    private const string P_Enabled = "GM_Enabled";
    private const string P_Key = "GM_Key";
    private const string P_LockRange = "GM_LockRange";
    private const string P_ConeAngle = "GM_ConeAngle";
    private const string P_AcquireTime = "GM_AcquireTime";
    private const string P_LoseTime = "GM_LoseTime";
    private const string P_FallbackDistance = "GM_FallbackDistance";
    private const string P_RequireLockToFire = "GM_RequireLockToFire";
    private const string P_LockConfirmTime = "GM_LockConfirmTime";
    private const string P_MaxSpeed = "GM_MaxSpeed";
    private const string P_Accel = "GM_Accel";
    private const string P_TurnRate = "GM_TurnRate";
    private const string P_StartSpeed = "GM_StartSpeed";
    private const string P_LifeTime = "GM_LifeTime";
    private const string P_ArmingDelay = "GM_ArmingDelay";
    private const string P_HudEnabled = "GM_HudEnabled";
    private const string P_HudOffsetY = "GM_HudOffsetY";
    private const string P_HudPixels = "GM_HudPixels";
    private const string P_HudThicknessPx = "GM_HudThicknessPx";
    private const string P_SndBeep = "GM_SndBeep";
    private const string P_SndLocked = "GM_SndLocked";
    private const string P_SndUnlock = "GM_SndUnlock";
    private const string P_SndLaunch = "GM_SndLaunch";
    private const string P_SndReload = "GM_SndReload";
    private const string P_NoTargetGravity = "GM_NoTargetGravity";
    private const string P_WeaponNodePrefix = "GM_WeaponNodePrefix";
    private const string P_WeaponNode = "GM_WeaponNode";
    private const string P_WeaponMax = "GM_WeaponMax";
    private const string P_AmmoItem = "GM_AmmoItem";
    private const string P_RackSize = "GM_RackSize";
    private const string P_ReloadTime = "GM_ReloadTime";
    private const string P_MaxTravelDistance = "GM_MaxTravelDistance";
    private const string P_VisualModel = "GM_VisualModel";
    private const string P_AmmoSwitchReloadTime = "GM_AmmoSwitchReloadTime";
    private const string P_AmmoSwitchReloadSnd = "GM_AmmoSwitchReloadSnd";
    private const string P_AlternateFire = "GM_AlternateFire";

    /// <summary>
    /// Refresh MissileConfig from entity properties.
    /// Individual properties override defaults.
    /// </summary>
    public static void RefreshConfig(Entity shooter, MissileConfig cfg)
    {
        // These fields, requireLockToFire among them, are reset on every refresh so that a value
        // from an earlier seat or entity does not carry over. Fields not reset here, such as
        // enabled, key, the HUD settings and the beep sounds, start from whatever cfg already holds.
        cfg.sndLaunch = "";
        cfg.sndReload = "";
        cfg.visualModel = "";
        cfg.visualScale = 0.25f;

        // Hard defaults
        cfg.maxSpeed = 180f;
        cfg.accel = 180f;
        cfg.turnRate = 420f;
        cfg.startSpeed = 70f;
        cfg.armingDelay = 0.20f;
        cfg.noTargetGravity = 25f;
        cfg.maxTravelDistance = 650f;
        cfg.fallbackDistance = 350f;
        cfg.lifeTime = 10f;
        cfg.guided = true;
        cfg.weaponNode = "";
        cfg.rackSize = 8;
        cfg.reloadTime = 3.5f;
        cfg.lockRange = 350f;
        cfg.coneAngle = 30f;
        cfg.acquireTime = 0.22f;
        cfg.loseTime = 0.35f;
        cfg.lockConfirmTime = 0f;
        cfg.alternateFire = false;
        cfg.requireLockToFire = false;

        // Entity properties (individual per-property, can be overridden by seat settings)
        cfg.enabled = GetBool(shooter, P_Enabled, cfg.enabled);
        // alternateFire was just reset to false, so it ends up as either the entity value or
        // false.
        cfg.alternateFire = GetBool(shooter, P_AlternateFire, cfg.alternateFire);
        // The current key is turned into a string only to serve as GetString's fallback. ParseKey
        // then reads it case-insensitively and keeps cfg.key if the text is not a KeyCode.
        cfg.key = ParseKey(GetString(shooter, P_Key, cfg.key.ToString()), cfg.key);

        // Each float falls back to the value already in cfg, which is the hard default set above.
        // A malformed number quietly keeps that default.
        cfg.lockRange = GetFloat(shooter, P_LockRange, cfg.lockRange);
        cfg.coneAngle = GetFloat(shooter, P_ConeAngle, cfg.coneAngle);
        cfg.acquireTime = GetFloat(shooter, P_AcquireTime, cfg.acquireTime);
        cfg.loseTime = GetFloat(shooter, P_LoseTime, cfg.loseTime);
        cfg.fallbackDistance = GetFloat(shooter, P_FallbackDistance, cfg.fallbackDistance);
        cfg.requireLockToFire = GetBool(shooter, P_RequireLockToFire, cfg.requireLockToFire);
        cfg.lockConfirmTime = GetFloat(shooter, P_LockConfirmTime, cfg.lockConfirmTime);

        cfg.maxSpeed = GetFloat(shooter, P_MaxSpeed, cfg.maxSpeed);
        cfg.accel = GetFloat(shooter, P_Accel, cfg.accel);
        cfg.turnRate = GetFloat(shooter, P_TurnRate, cfg.turnRate);
        cfg.startSpeed = GetFloat(shooter, P_StartSpeed, cfg.startSpeed);
        cfg.lifeTime = GetFloat(shooter, P_LifeTime, cfg.lifeTime);
        cfg.armingDelay = GetFloat(shooter, P_ArmingDelay, cfg.armingDelay);
        cfg.maxTravelDistance = GetFloat(shooter, P_MaxTravelDistance, cfg.maxTravelDistance);

        // HUD fields are not reset above, so without a property they keep whatever cfg held on
        // entry.
        cfg.hudEnabled = GetBool(shooter, P_HudEnabled, cfg.hudEnabled);
        cfg.hudOffsetY = GetFloat(shooter, P_HudOffsetY, cfg.hudOffsetY);
        cfg.hudPixels = GetInt(shooter, P_HudPixels, cfg.hudPixels);
        cfg.hudThicknessPx = GetInt(shooter, P_HudThicknessPx, cfg.hudThicknessPx);

        cfg.sndBeep = GetString(shooter, P_SndBeep, cfg.sndBeep);
        cfg.sndLocked = GetString(shooter, P_SndLocked, cfg.sndLocked);
        cfg.sndUnlock = GetString(shooter, P_SndUnlock, cfg.sndUnlock);
        cfg.sndLaunch = GetString(shooter, P_SndLaunch, cfg.sndLaunch);
        cfg.sndReload = GetString(shooter, P_SndReload, cfg.sndReload);

        cfg.noTargetGravity = GetFloat(shooter, P_NoTargetGravity, cfg.noTargetGravity);
        // weaponNodePrefix, weaponMax and ammoItem are also not reset. weaponMax is not clamped on
        // this path, while the seat path forces it to at least 1.
        cfg.weaponNodePrefix = GetString(shooter, P_WeaponNodePrefix, cfg.weaponNodePrefix);
        cfg.weaponNode = GetString(shooter, P_WeaponNode, cfg.weaponNode);
        cfg.weaponMax = GetInt(shooter, P_WeaponMax, cfg.weaponMax);
        cfg.ammoItem = GetString(shooter, P_AmmoItem, cfg.ammoItem);
        // Clamped so the rack holds at least one round and the reload time is never negative. For
        // example, "0" gives a rack of 1 and "-2" gives a reload of 0.
        cfg.rackSize = Mathf.Max(1, GetInt(shooter, P_RackSize, cfg.rackSize));
        cfg.reloadTime = Mathf.Max(0f, GetFloat(shooter, P_ReloadTime, cfg.reloadTime));
        cfg.visualModel = GetString(shooter, P_VisualModel, cfg.visualModel);
        cfg.ammoSwitchReloadTime = GetFloat(shooter, P_AmmoSwitchReloadTime, cfg.ammoSwitchReloadTime);
        cfg.ammoSwitchReloadSnd = GetString(shooter, P_AmmoSwitchReloadSnd, cfg.ammoSwitchReloadSnd);
    }

    /// <summary>
    /// Call RefreshConfig first, then override with seat config if this is a GuidedMissile weapon.
    /// </summary>
    public static void RefreshConfigAuto(Entity shooter, MissileConfig cfg, int seatLocal)
    {
        // Runs first so the seat overrides applied next replace entity-level values, not the other
        // way round.
        RefreshConfig(shooter, cfg);

        VW_SeatConfig seatCfg;
        // Seat overrides are used only when the seat entry exists, parses, and its Weapon names a
        // guided missile. Otherwise the entity-level config stands as is.
        if (TryGetSeatConfig(shooter, seatLocal, out seatCfg) && IsGuidedMissileWeapon(seatCfg))
            ApplySeatConfigToMissileConfig(seatCfg, cfg);
    }

    /// <summary>
    /// Update lock-on beep/sound state. Call once per frame.
    /// </summary>
    public static void UpdateBeepAndLockSounds(Entity shooter, MissileConfig cfg,
        bool hasTarget, float lock01, bool lockConfirmed, ref float beepTimer, ref bool wasLocked)
    {
        // Returns before touching beepTimer or wasLocked, so a null shooter leaves both refs as
        // they were.
        if (shooter == null) return;

        // Beeps only while a target is tracked but not yet confirmed. In every other case the
        // timer is zeroed, so a new track starts a full interval before its first beep.
        if (hasTarget && !lockConfirmed)
        {
            // Clamp01 keeps the interval between 0.08 and 0.45 s even if lock01 falls outside
            // 0..1.
            float beepInterval = Mathf.Lerp(BEEP_SLOW, BEEP_FAST, Mathf.Clamp01(lock01));
            beepTimer += Time.deltaTime;
            if (beepTimer >= beepInterval)
            {
                // The timer is zeroed, not reduced by the interval, so any overshoot is dropped.
                // Each beep gap can therefore run up to one frame longer than nominal.
                beepTimer = 0f;
                if (!string.IsNullOrEmpty(cfg.sndBeep))
                {
                    // Every weapon sound played in this method is preceded by setting this shared
                    // static flag.
                    Patch_FlightGearSound.WeaponSoundPending = true;
                    shooter.PlayOneShot(cfg.sndBeep, true, false, false, null, 1f);
                }
            }
        }
        else
        {
            beepTimer = 0f;
        }

        // Edge detection against the previous frame: the locked sound plays once when confirmation
        // starts, and the unlock sound once when it ends.
        if (lockConfirmed && !wasLocked)
        {
            if (!string.IsNullOrEmpty(cfg.sndLocked))
            {
                Patch_FlightGearSound.WeaponSoundPending = true;
                shooter.PlayOneShot(cfg.sndLocked, true, false, false, null, 1f);
            }
        }
        else if (!lockConfirmed && wasLocked)
        {
            if (!string.IsNullOrEmpty(cfg.sndUnlock))
            {
                Patch_FlightGearSound.WeaponSoundPending = true;
                shooter.PlayOneShot(cfg.sndUnlock, true, false, false, null, 1f);
            }
        }
        // Stored after both comparisons so the next frame compares against this frame's state.
        wasLocked = lockConfirmed;
    }

    // ---- seat config helpers --------------------------------------------

    private static bool TryGetSeatConfig(Entity shooter, int seatLocal, out VW_SeatConfig seatCfg)
    {
        seatCfg = null;
        // Any missing link in the chain (shooter, class, properties or values) means there is no
        // seat config.
        if (shooter?.EntityClass?.Properties?.Values == null) return false;
        // The key comes from the seat index; seatLocal 2 looks up "VW_Seat2".
        string seatKey = $"VW_Seat{seatLocal}";
        string raw;
        if (!shooter.EntityClass.Properties.Values.TryGetValue(seatKey, out raw)
            || string.IsNullOrEmpty(raw)) return false;
        // A parse that returns null also counts as no seat config.
        seatCfg = VW_SeatConfig.Parse(raw);
        return seatCfg != null;
    }

    private static bool IsGuidedMissileWeapon(VW_SeatConfig seatCfg)
    {
        if (seatCfg == null) return false;
        // Trimmed and lower-cased before comparing, so " GM " and "GuidedMissile" both match.
        string w = seatCfg.GetString("Weapon", "").Trim();
        if (string.IsNullOrEmpty(w)) return false;
        w = w.ToLowerInvariant();
        return w == "guidedmissile" || w == "gm";
    }

    private static void ApplySeatConfigToMissileConfig(VW_SeatConfig seatCfg, MissileConfig cfg)
    {
        if (seatCfg == null || cfg == null) return;

        // Targeting
        cfg.enabled = seatCfg.GetBool("Enabled", cfg.enabled);
        // Unlike the entity path, keys here are read through the seat config's own GetKey, with
        // the current key as fallback.
        cfg.key = seatCfg.GetKey("Key", cfg.key);
        cfg.lockRange = seatCfg.GetFloat("LockRange", cfg.lockRange);
        cfg.coneAngle = seatCfg.GetFloat("ConeAngle", cfg.coneAngle);
        cfg.acquireTime = seatCfg.GetFloat("AcquireTime", cfg.acquireTime);
        cfg.loseTime = seatCfg.GetFloat("LoseTime", cfg.loseTime);
        cfg.fallbackDistance = seatCfg.GetFloat("FallbackDistance", cfg.fallbackDistance);
        cfg.lockConfirmTime = seatCfg.GetFloat("LockConfirmTime", cfg.lockConfirmTime);
        cfg.requireLockToFire = seatCfg.GetBool("RequireLockToFire", cfg.requireLockToFire);

        // HUD
        cfg.hudEnabled = seatCfg.GetBool("HudEnabled", cfg.hudEnabled);
        cfg.hudPixels = seatCfg.GetInt("HudPixels", cfg.hudPixels);
        cfg.hudOffsetY = seatCfg.GetFloat("HudOffsetY", cfg.hudOffsetY);
        cfg.hudThicknessPx = seatCfg.GetInt("HudThicknessPx", cfg.hudThicknessPx);

        // Rack-slot
        cfg.weaponNodePrefix = seatCfg.GetString("WeaponNodePrefix", cfg.weaponNodePrefix);
        cfg.weaponNode = seatCfg.GetString("WeaponNode", cfg.weaponNode);
        // Clamped to at least 1, so "WeaponMax=0" becomes 1.
        cfg.weaponMax = Mathf.Max(1, seatCfg.GetInt("WeaponMax", cfg.weaponMax));

        // Sounds
        cfg.sndBeep = seatCfg.GetString("SndBeep", cfg.sndBeep);
        cfg.sndLocked = seatCfg.GetString("SndLocked", cfg.sndLocked);
        cfg.sndUnlock = seatCfg.GetString("SndUnlock", cfg.sndUnlock);
        cfg.sndLaunch = seatCfg.GetString("SndLaunch", cfg.sndLaunch);
        cfg.sndReload = seatCfg.GetString("SndReload", cfg.sndReload);

        // Rack
        cfg.rackSize = Mathf.Max(1, seatCfg.GetInt("RackSize", cfg.rackSize));
        cfg.reloadTime = Mathf.Max(0f, seatCfg.GetFloat("ReloadTime", cfg.reloadTime));

        // Flight
        cfg.maxSpeed = seatCfg.GetFloat("MaxSpeed", cfg.maxSpeed);
        cfg.accel = seatCfg.GetFloat("Accel", cfg.accel);
        cfg.turnRate = seatCfg.GetFloat("TurnRate", cfg.turnRate);
        cfg.startSpeed = seatCfg.GetFloat("StartSpeed", cfg.startSpeed);
        cfg.armingDelay = seatCfg.GetFloat("ArmingDelay", cfg.armingDelay);
        cfg.noTargetGravity = seatCfg.GetFloat("NoTargetGravity", cfg.noTargetGravity);
        // guided can be changed only here; RefreshConfig always sets it to true.
        cfg.guided = seatCfg.GetBool("Guided", cfg.guided);

        // Ammo — parse "AmmoItems" as comma-separated list; fall back to "AmmoItem"
        string ammoItemsRaw = seatCfg.GetString("AmmoItems", "");
        if (!string.IsNullOrEmpty(ammoItemsRaw))
        {
            // Comma, semicolon and pipe all separate items. Empty entries are removed before
            // trimming, so "A, ,B" still yields three entries, the middle one an empty string.
            string[] parts = ammoItemsRaw.Split(new char[]{',', ';', '|'}, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();
            // Replaces any list cfg held before.
            cfg.ammoItems = parts;
            // Set initial selected
            if (cfg.ammoItems.Length > 0 && Array.IndexOf(cfg.ammoItems, cfg.ammoItem) < 0)
                cfg.ammoItem = cfg.ammoItems[0];
        }
        else
        {
            // Clearing the list here means a seat without AmmoItems drops any list left on cfg by
            // an earlier refresh. The single AmmoItem key, when set, replaces the current item.
            cfg.ammoItems = null;
            // Without AmmoItem the item stays as RefreshConfig left it: the entity's GM_AmmoItem,
            // or the value cfg already held.
            cfg.ammoItem = seatCfg.GetString("AmmoItem", cfg.ammoItem);
        }
        // The ammo-switch key and sound are not reset in RefreshConfig, so without these seat keys
        // they keep earlier values.
        cfg.ammoSwitchKey = seatCfg.GetKey("AmmoSwitchKey", cfg.ammoSwitchKey);
        cfg.ammoSwitchSnd = seatCfg.GetString("AmmoSwitchSnd", cfg.ammoSwitchSnd);
        cfg.ammoSwitchReloadTime = seatCfg.GetFloat("AmmoSwitchReloadTime", cfg.ammoSwitchReloadTime);
        cfg.ammoSwitchReloadSnd = seatCfg.GetString("AmmoSwitchReloadSnd", cfg.ammoSwitchReloadSnd);

        // Visual model: support both "VisualModel" and "MissileVisual" seat config keys
        string missileVisual = seatCfg.GetString("VisualModel", "");
        // Precedence is VisualModel, then MissileVisual, then the existing cfg.visualModel, which
        // is the entity's GM_VisualModel or empty.
        if (string.IsNullOrEmpty(missileVisual)) missileVisual = seatCfg.GetString("MissileVisual", cfg.visualModel);
        cfg.visualModel = missileVisual;
        // The scale can be set only here; RefreshConfig resets it to 0.25 on each refresh.
        float visualScale = seatCfg.GetFloat("VisualScale", cfg.visualScale);
        // A zero or negative scale becomes 0.001, so a value of 0 or -1 gives a tiny but positive
        // scale.
        if (visualScale <= 0f) visualScale = 0.001f;
        cfg.visualScale = visualScale;

        cfg.alternateFire = seatCfg.GetBool("AlternateFire", cfg.alternateFire);
    }

    // ---- property getters -----------------------------------------------

    private static bool TryGetEntityClassProp(Entity e, string key, out string value)
    {
        // value is null whenever false is returned.
        value = null;
        if (e == null) return false;
        // Any exception while reading the class or its properties is swallowed and treated as the
        // key being absent.
        try
        {
            var ec = e.EntityClass;
            if (ec == null) return false;
            var props = ec.Properties;
            if (props == null || props.Values == null) return false;
            string v;
            // An empty string counts as absent, so an entity property can never set a string field
            // to empty.
            if (props.Values.TryGetValue(key, out v) && !string.IsNullOrEmpty(v))
            {
                value = v;
                return true;
            }
        }
        catch { }
        return false;
    }

    private static bool GetBool(Entity e, string key, bool def)
    {
        string v;
        if (!TryGetEntityClassProp(e, key, out v)) return def;
        // bool.TryParse accepts "true" or "false" in any case. Failing that, an integer is read as
        // nonzero means true: "1" gives true, "0" gives false, and "yes" keeps the default.
        bool b; if (bool.TryParse(v, out b)) return b;
        int i; if (int.TryParse(v, out i)) return i != 0;
        return def;
    }

    private static float GetFloat(Entity e, string key, float def)
    {
        string v;
        if (!TryGetEntityClassProp(e, key, out v)) return def;
        // Parsed with the invariant culture, so "0.5" works in any locale, while "0,5" fails and
        // keeps the default.
        float f; if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return f;
        return def;
    }

    private static int GetInt(Entity e, string key, int def)
    {
        string v;
        if (!TryGetEntityClassProp(e, key, out v)) return def;
        // int.TryParse uses the current culture. If it fails, the text is read as an invariant
        // float and rounded: "2.6" gives 3, and "2.5" gives 2 because Mathf.RoundToInt rounds
        // halves to even.
        int i; if (int.TryParse(v, out i)) return i;
        float f; if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return Mathf.RoundToInt(f);
        return def;
    }

    private static string GetString(Entity e, string key, string def)
    {
        string v;
        // Returns the raw property text as is, with no trimming.
        return TryGetEntityClassProp(e, key, out v) ? v : def;
    }

    private static KeyCode ParseKey(string s, KeyCode def)
    {
        if (string.IsNullOrEmpty(s)) return def;
        KeyCode kc;
        // Case-insensitive, so "f" gives KeyCode.F. Enum.TryParse also accepts numeric text, which
        // converts to that underlying value.
        return Enum.TryParse<KeyCode>(s, true, out kc) ? kc : def;
    }
}
