/*
 * Plain data bundle describing one guided-missile ammo type: launch and explosion sounds,
 * explosion effect, damage and radius against entities, blocks and vehicles, flight tuning, rack
 * and reload settings, and target-lock timings. Many settings sit beside a bool has-flag, which
 * lets a reader tell an unset value from a real zero. Some values, such as the damage and radius
 * figures, have no flag and are always taken as given. The struct holds no logic and, as a value
 * type, is copied on assignment.
 */
using UnityEngine;
using ElreTix;

namespace ElreTix
{
    public struct GuidedMissileAmmoFx
    {
        public ItemValue attackingItem;
        public string sndLaunch;
        public string sndExplode;
        public string fxExplode;
        public int particleIndex;
        public int entityDamage;
        public float entityRadius;
        public int blockDamage;
        public float blockRadius;
        public int blastPower;
        public float lifeTime;
        public int vehicleDamage;
        public float vehicleRadius;
        public float maxSpeed;
        public bool hasMaxSpeed;
        public float accel;
        public bool hasAccel;
        public float turnRate;
        public bool hasTurnRate;
        public float startSpeed;
        public bool hasStartSpeed;
        public float armingDelay;
        public bool hasArmingDelay;
        public float noTargetGravity;
        public bool hasNoTargetGravity;
        public float maxTravelDistance;
        public bool hasMaxTravelDistance;
        public float fallbackDistance;
        public bool hasFallbackDistance;
        /// <summary>
        /// Flag for lifeTime, which is declared far above rather than next to it.
        /// </summary>
        public bool hasLifeTime;
        public string weaponNode;
        public bool hasWeaponNode;
        public bool guided;
        public bool hasGuided;
        public string visualModel;
        public bool hasVisualModel;
        public float visualScale;
        public bool hasVisualScale;
        public int rackSize;
        public bool hasRackSize;
        public float reloadTime;
        public bool hasReloadTime;
        public string sndReload;
        public bool hasSndReload;
        public float lockRange;
        public bool hasLockRange;
        public float coneAngle;
        public bool hasConeAngle;
        public float acquireTime;
        public bool hasAcquireTime;
        public float loseTime;
        public bool hasLoseTime;
        public float lockConfirmTime;
        public bool hasLockConfirmTime;
        public bool alternateFire;
        public bool hasAlternateFire;
        /// <summary>
        /// Flag for sndLaunch, which is declared at the top of the struct.
        /// </summary>
        public bool hasSndLaunch;
    }
}
