// Plain stand-in for the game, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public enum NetPackageDirection
{
    Both,
    ToServer,
    ToClient
}

// A real BinaryWriter over a MemoryStream.
public class PooledBinaryWriter : BinaryWriter
{
    public PooledBinaryWriter() : base(new MemoryStream())
    {
    }

    public byte[] ToArray()
    {
        Flush();
        return ((MemoryStream)BaseStream).ToArray();
    }
}

// A real BinaryReader over a MemoryStream.
public class PooledBinaryReader : BinaryReader
{
    public PooledBinaryReader(byte[] data) : base(new MemoryStream(data))
    {
    }
}

public abstract class NetPackage
{
    public ClientInfo Sender { get; set; }

    public virtual NetPackageDirection PackageDirection => NetPackageDirection.Both;

    // The header: the package's type name, read back by the connection to make the fresh instance.
    public virtual void write(PooledBinaryWriter _writer)
    {
        _writer.Write(GetType().AssemblyQualifiedName);
    }

    // The header is consumed by the connection before read is called.
    public virtual void read(PooledBinaryReader _reader)
    {
    }

    public abstract void ProcessPackage(World _world, GameManager _callbacks);

    public abstract int GetLength();
}

public static class NetPackageManager
{
    public static T GetPackage<T>() where T : NetPackage, new()
    {
        return new T();
    }
}

public class ClientInfo
{
    public int entityId = -1;

    // A package sent to this one client is queued like any other.
    public void SendPackage(NetPackage _package)
    {
        ConnectionManager.Instance.Enqueue(_package, ConnectionManager.Instance.LocalClient);
    }
}

public class SingletonMonoBehaviour<T> : MonoBehaviour where T : SingletonMonoBehaviour<T>
{
    public static T Instance { get; set; }

    protected virtual void Awake()
    {
        Instance = (T)this;
    }
}

// Sent packages are written, read back into a fresh instance and queued in Sent; the host
// delivers them with DeliverAll.
public class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    public bool IsServer = true;

    // Remote clients connected to this side (the host adds them).
    public List<ClientInfo> Clients = new List<ClientInfo>();

    // The client this side sends as; set by the host to the local player.
    public ClientInfo LocalClient = new ClientInfo();

    public readonly List<NetPackage> Sent = new List<NetPackage>();

    public void SendToServer(NetPackage _package, bool _flush = false)
    {
        Enqueue(_package, LocalClient);
    }

    public void SendPackage(NetPackage _package, bool _onlyClientsAttachedToEntity = false, int _attachedToEntityId = -1,
        int _allButEntityId = -1, int _nearEntityId = -1, Vector3? _nearPos = null, int _range = -1, bool _flag = false)
    {
        Enqueue(_package, LocalClient);
    }

    // The round trip: write with the header, read the header back, make a fresh package and read it.
    public NetPackage Enqueue(NetPackage _package, ClientInfo _sender)
    {
        var writer = new PooledBinaryWriter();
        _package.write(writer);
        var reader = new PooledBinaryReader(writer.ToArray());
        Type type = Type.GetType(reader.ReadString(), true);
        var fresh = (NetPackage)Activator.CreateInstance(type);
        fresh.read(reader);
        fresh.Sender = _sender;
        Sent.Add(fresh);
        return fresh;
    }

    // Delivers the packages queued so far on this side (those they send stay queued); returns how many.
    public int DeliverAll()
    {
        NetPackage[] queued = Sent.ToArray();
        Sent.Clear();
        foreach (NetPackage package in queued)
            package.ProcessPackage(GameManager.Instance?.World, GameManager.Instance);
        return queued.Length;
    }
}
