/*
 * Exposes a rotor rpm reading and a flag saying whether it is usable.
 */
using UnityEngine;

namespace ElreTix
{
    public interface IRotorRpmProvider
    {
        float RotorRpm { get; }
        bool HasValidRpm { get; }
    }
}
