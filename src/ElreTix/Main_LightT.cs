/*
 * Fills Main_Light from the attached Light when unassigned and stores the last awakened instance
 * in static Instance.
 */
using UnityEngine;

namespace ElreTix
{
    [RequireComponent(typeof(Light))]
    public class Main_LightT : MonoBehaviour
    {
        public Light Main_Light;
        public static Main_LightT Instance;

        void Awake()
        {
            if (Main_Light == null)
            {
                Main_Light = GetComponent<Light>();
            }
            Instance = this;
        }
    }
}
