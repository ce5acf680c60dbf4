/*
 * Plain settings object for the missile feature, holding only public mutable fields with default
 * values and no logic. Every new instance starts from these defaults until its fields are
 * assigned.
 */
using UnityEngine;

namespace ElreTix
{
    public class MissileConfig
    {
        public bool enabled = true;

        public KeyCode key = KeyCode.G;
        public float lockRange = 350f;
        public float coneAngle = 30f;
        public float acquireTime = 0.22f;
        public float loseTime = 0.35f;
        /// <summary>
        /// Defaults to the same 350 as lockRange.
        /// </summary>
        public float fallbackDistance = 350f;

        public bool hudEnabled = true;
        public float hudOffsetY = 1.0f;
        public int hudPixels = 40;
        public int hudThicknessPx = 3;

        public string sndBeep = "misc/locking";
        public string sndLocked = "misc/locking";
        public string sndUnlock = "misc/unlocking";
        /// <summary>
        /// Empty by default, unlike the lock and unlock sound entries above.
        /// </summary>
        public string sndLaunch = "";
        public string sndReload = "";

        public string weaponNodePrefix = "weapon";
        public int weaponMax = 2;
        /// <summary>
        /// Empty by default, while weaponNodePrefix and weaponMax carry non-empty defaults.
        /// </summary>
        public string weaponNode = "";

        public float noTargetGravity = 25f;
        public float maxSpeed = 180f;
        public float accel = 180f;
        public float turnRate = 420f;
        public float startSpeed = 70f;

        public float lifeTime = 10.0f;
        public float armingDelay = 0.20f;

        public float maxTravelDistance = 650f;
        public bool guided = true;

        public string ammoItem = "Zenvovan_MissileAmmo";

        /// <summary>
        /// Off by default, with a lockConfirmTime of 0.
        /// </summary>
        public bool requireLockToFire = false;
        public float lockConfirmTime = 0.0f;

        /// <summary>
        /// Null by default, separate from the single ammoItem name above.
        /// </summary>
        public string[] ammoItems = null;
        public KeyCode ammoSwitchKey = KeyCode.None;
        public string ammoSwitchSnd = "";
        /// <summary>
        /// Negative by default, unlike reloadTime's 3.5.
        /// </summary>
        public float ammoSwitchReloadTime = -1f;
        public string ammoSwitchReloadSnd = "";

        public int rackSize = 8;
        public float reloadTime = 3.5f;

        public string visualModel = "";
        public float visualScale = 0.25f;
        public bool alternateFire = false;
    }
}
