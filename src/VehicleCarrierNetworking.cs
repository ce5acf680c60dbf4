/*
 * Four network packets carry vehicle-carrier commands and state between clients and the server.
 * The request and state-request packets travel to the server, and ProcessPackage passes them to
 * VehicleCarrier.Server_HandleRequest only when the local world is not remote. The notify and
 * state-sync packets travel to clients, and ProcessPackage passes them to Client_ApplyNotify or
 * Client_ApplyFullState only when the world is remote. Each packet is filled through its chainable
 * Setup. Its read must consume fields in exactly the order write emits them after base.write, and
 * GetLength counts the bytes of those fields.
 */
using System.Collections.Generic;
using UnityEngine;

public class NetPackageVehicleCarrierRequest : NetPackage
{
    private int carrierId;
    private int cargoId;
    private byte action;
    private bool keepInPlace;

    public override NetPackageDirection PackageDirection => NetPackageDirection.ToServer;
    /// <summary>
    /// Payload is two Int32 ids (4 + 4), one action byte and one bool byte, 10 bytes in all.
    /// </summary>
    public override int GetLength() => 4 + 4 + 1 + 1;

    /// <summary>
    /// Acts only where the world is not remote, that is on the server or host; a remote client
    /// ignores the package.
    /// </summary>
    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        if (_world == null) return;
        if (!_world.IsRemote())
            VehicleCarrier.Server_HandleRequest((VehicleCarrierAction)action, carrierId, cargoId, keepInPlace);
    }

    /// <summary>
    /// Field order must match write exactly: carrierId, cargoId, action, keepInPlace.
    /// </summary>
    public override void read(PooledBinaryReader _reader)
    {
        carrierId = _reader.ReadInt32();
        cargoId = _reader.ReadInt32();
        action = _reader.ReadByte();
        keepInPlace = _reader.ReadBoolean();
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(carrierId);
        _writer.Write(cargoId);
        _writer.Write(action);
        _writer.Write(keepInPlace);
    }

    /// <summary>
    /// The action travels as one byte, so a VehicleCarrierAction value survives the round trip only
    /// if it fits in 0..255. Returns this so the call can chain onto package creation.
    /// </summary>
    public NetPackageVehicleCarrierRequest Setup(VehicleCarrierAction a, int carrierId, int cargoId, bool keepInPlace)
    {
        action = (byte)a;
        this.carrierId = carrierId;
        this.cargoId = cargoId;
        this.keepInPlace = keepInPlace;
        return this;
    }
}

public class NetPackageVehicleCarrierNotify : NetPackage
{
    private int carrierId;
    private int cargoId;
    private byte action;
    private bool keepInPlace;
    private int seq;
    private Vector3 localOffset;
    private Quaternion localRot;

    public override NetPackageDirection PackageDirection => NetPackageDirection.ToClient;
    /// <summary>
    /// The 10 bytes of the request plus a 4-byte seq, 12 bytes for the three floats of localOffset
    /// and 16 for the four floats of localRot: 42 bytes.
    /// </summary>
    public override int GetLength() => 4 + 4 + 1 + 1 + 4 + 12 + 16;

    /// <summary>
    /// Applied only on a client whose world is remote. A dedicated server or a host drops it, so a
    /// host never applies its own notification through this path.
    /// </summary>
    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        if (_world == null) return;
        if (GameManager.IsDedicatedServer) return;
        if (!_world.IsRemote()) return;

        VehicleCarrier.Client_ApplyNotify((VehicleCarrierAction)action, carrierId, cargoId, keepInPlace, seq, localOffset, localRot);
    }

    public override void read(PooledBinaryReader _reader)
    {
        carrierId = _reader.ReadInt32();
        cargoId = _reader.ReadInt32();
        action = _reader.ReadByte();
        keepInPlace = _reader.ReadBoolean();
        seq = _reader.ReadInt32();
        localOffset = new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
        // The quaternion is rebuilt in x, y, z, w order to match write, and it is not normalized
        // here.
        localRot = new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(carrierId);
        _writer.Write(cargoId);
        _writer.Write(action);
        _writer.Write(keepInPlace);
        _writer.Write(seq);
        _writer.Write(localOffset.x);
        _writer.Write(localOffset.y);
        _writer.Write(localOffset.z);
        _writer.Write(localRot.x);
        _writer.Write(localRot.y);
        _writer.Write(localRot.z);
        _writer.Write(localRot.w);
    }

    public NetPackageVehicleCarrierNotify Setup(VehicleCarrierAction a, int carrierId, int cargoId, bool keepInPlace, int seq, Vector3 localOffset, Quaternion localRot)
    {
        action = (byte)a;
        this.carrierId = carrierId;
        this.cargoId = cargoId;
        this.keepInPlace = keepInPlace;
        this.seq = seq;
        this.localOffset = localOffset;
        this.localRot = localRot;
        return this;
    }
}

public class NetPackageVehicleCarrierStateRequest : NetPackage
{
    private int carrierId;

    public override NetPackageDirection PackageDirection => NetPackageDirection.ToServer;
    public override int GetLength() => 4;

    /// <summary>
    /// Reuses the general server handler with the StateRequest action. cargoId 0 and keepInPlace
    /// false are fixed arguments, because this packet carries only a carrier id.
    /// </summary>
    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        if (_world == null) return;
        if (!_world.IsRemote())
            VehicleCarrier.Server_HandleRequest(VehicleCarrierAction.StateRequest, carrierId, 0, false);
    }

    public override void read(PooledBinaryReader _reader)
    {
        carrierId = _reader.ReadInt32();
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(carrierId);
    }

    public NetPackageVehicleCarrierStateRequest Setup(int carrierId)
    {
        this.carrierId = carrierId;
        return this;
    }
}

public class NetPackageVehicleCarrierStateSync : NetPackage
{
    private int carrierId;
    private int seq;
    private List<VehicleCarrierStateEntry> entries;

    public override NetPackageDirection PackageDirection => NetPackageDirection.ToClient;

    /// <summary>
    /// The header is carrierId, seq and a 2-byte count (10 bytes), plus 32 bytes per entry
    /// (cargoId, three offset floats, four rotation floats). Three entries give 10 + 96 = 106.
    /// </summary>
    public override int GetLength()
    {
        int n = entries != null ? entries.Count : 0;
        return 4 + 4 + 2 + n * (4 + 12 + 16);
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        if (_world == null) return;
        // Only a client whose world is remote applies the snapshot; unlike the notify packet there
        // is no separate dedicated-server check.
        if (!_world.IsRemote()) return;
        VehicleCarrier.Client_ApplyFullState(carrierId, seq, entries);
    }

    public override void read(PooledBinaryReader _reader)
    {
        carrierId = _reader.ReadInt32();
        seq = _reader.ReadInt32();
        // The count is a ushort, so a snapshot holds at most 65535 entries, and the list is
        // preallocated to that count.
        ushort n = _reader.ReadUInt16();
        entries = new List<VehicleCarrierStateEntry>(n);
        for (int i = 0; i < n; i++)
        {
            var e = new VehicleCarrierStateEntry();
            e.cargoId = _reader.ReadInt32();
            e.localOffset = new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
            e.localRot = new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
            entries.Add(e);
        }
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(carrierId);
        _writer.Write(seq);

        // A null list is written as zero entries. A list longer than 65535 has its count cast down
        // to the low 16 bits, and only that many entries are written.
        ushort n = (ushort)(entries != null ? entries.Count : 0);
        _writer.Write(n);

        for (int i = 0; i < n; i++)
        {
            var e = entries[i];
            _writer.Write(e.cargoId);
            _writer.Write(e.localOffset.x);
            _writer.Write(e.localOffset.y);
            _writer.Write(e.localOffset.z);
            _writer.Write(e.localRot.x);
            _writer.Write(e.localRot.y);
            _writer.Write(e.localRot.z);
            _writer.Write(e.localRot.w);
        }
    }

    /// <summary>
    /// The list is stored by reference, so any change made to it before write appears in the sent
    /// packet.
    /// </summary>
    public NetPackageVehicleCarrierStateSync Setup(int carrierId, int seq, List<VehicleCarrierStateEntry> entries)
    {
        this.carrierId = carrierId;
        this.seq = seq;
        this.entries = entries;
        return this;
    }
}
