/*
 * Defines byte-coded carrier action codes and a cargo entry holding an id plus a local offset and
 * rotation.
 */
using UnityEngine;

public enum VehicleCarrierAction : byte
{
    Attach = 1,
    Release = 2,
    ReleaseLast = 3,
    StateRequest = 10
}

public struct VehicleCarrierStateEntry
{
    public int cargoId;
    public Vector3 localOffset;
    public Quaternion localRot;
}
