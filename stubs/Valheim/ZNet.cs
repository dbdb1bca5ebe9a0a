// Stand-in for the game's network: the session (ZNet, ZNetPeer), the byte package (ZPackage) and the routed calls (ZRoutedRpc).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;

    public bool IsReady() => true;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private bool m_isServer = true;
    private ZNetPeer m_serverPeer;

    // The world hosted here: this process is the server, with the world data and the routed calls.
    private void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            ZDOMan.instance = null;
            ZRoutedRpc.instance = null;
        }
    }

    public bool IsServer() => m_isServer;

    public ZNetPeer GetServerPeer() => m_serverPeer;

    // For tests: this process acts as a client of a server with that uid.
    public void SetClientMode(long serverUid)
    {
        m_isServer = false;
        m_serverPeer = new ZNetPeer { m_uid = serverUid };
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int value) => m_writer.Write(value);

    public void Write(bool value) => m_writer.Write(value);

    public void Write(string value) => m_writer.Write(value ?? string.Empty);

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public int ReadInt() => m_reader.ReadInt32();

    public bool ReadBool() => m_reader.ReadBoolean();

    public string ReadString() => m_reader.ReadString();

    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());

    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public Quaternion ReadQuaternion() =>
        new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    // Every call that left this process: its target (0 = everybody) and method.
    public readonly List<(long target, string method)> m_sent = new List<(long target, string method)>();

    private readonly Dictionary<string, Action<long, object[]>> m_functions =
        new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name] = (sender, args) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, args) => f(sender, (T)args[0]);
    }

    // To the server.
    public void InvokeRoutedRPC(string method, params object[] args)
    {
        var peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        InvokeRoutedRPC(peer != null ? peer.m_uid : ZDOMan.GetSessionID(), method, args);
    }

    // To one peer, or to everybody with target 0. A hosted world delivers its own calls at once.
    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        long self = ZDOMan.GetSessionID();
        if (target != self)
        {
            m_sent.Add((target, method));
        }

        bool hosting = ZNet.instance != null && ZNet.instance.IsServer();
        if (hosting && (target == 0L || target == self))
        {
            Deliver(self, method, args);
        }
    }

    // Hands a call to the handlers here as if it came from that peer; a package arrives as a fresh copy.
    public void Deliver(long sender, string method, params object[] args)
    {
        if (!m_functions.TryGetValue(method, out var handler))
        {
            return;
        }

        var copy = new object[args.Length];
        for (int i = 0; i < args.Length; i++)
        {
            copy[i] = args[i] is ZPackage pkg ? new ZPackage(pkg.GetArray()) : args[i];
        }
        handler(sender, copy);
    }
}
