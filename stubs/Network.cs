// Stand-in for the game's networking: packages, RPC over an in-memory socket pair in one
// process, peers, and ZNet's connect flow for a server and a client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new MemoryStream())
    {
    }

    public ZPackage(byte[] data) : this(new MemoryStream(data))
    {
    }

    private ZPackage(MemoryStream stream)
    {
        m_stream = stream;
        m_writer = new BinaryWriter(stream);
        m_reader = new BinaryReader(stream);
    }

    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();

    public byte[] GetArray() => m_stream.ToArray();
}

public interface ISocket
{
    string GetHostName();
}

public class MemorySocket : ISocket
{
    private readonly string m_hostName;

    public MemorySocket(string hostName)
    {
        m_hostName = hostName;
    }

    public string GetHostName() => m_hostName;
}

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    private ZRpc m_remote;

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    /// <summary>Joins two ends; what one end invokes reaches the handlers of the other.</summary>
    public static void Link(ZRpc a, ZRpc b)
    {
        a.m_remote = b;
        b.m_remote = a;
    }

    public ISocket GetSocket() => m_socket;

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        m_functions[name] = f;
    }

    /// <summary>Packages travel as bytes, so the other end reads its own copy.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (m_remote.m_functions.TryGetValue(method, out Delegate function))
        {
            object[] args = parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p).Prepend(m_remote).ToArray();
            function.DynamicInvoke(args);
        }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;

    public ZNetPeer(ZRpc rpc)
    {
        m_rpc = rpc;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer;
    public bool m_dedicated;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;

    /// <summary>
    /// Host call: the client connects to the server. Both sides see the new connection, the
    /// client first, and the server answers with its peer info. Returns the server's peer for the
    /// client.
    /// </summary>
    public static ZNetPeer Connect(ZNet server, ZNet client)
    {
        var serverEnd = new ZRpc(new MemorySocket(client.name));
        var clientEnd = new ZRpc(new MemorySocket(server.name));
        ZRpc.Link(serverEnd, clientEnd);
        var serverPeer = new ZNetPeer(serverEnd);
        client.OnNewConnection(new ZNetPeer(clientEnd));
        server.OnNewConnection(serverPeer);
        return serverPeer;
    }

    private void OnNewConnection(ZNetPeer peer)
    {
        if (IsServer())
        {
            SendPeerInfo(peer.m_rpc);
        }
    }

    private void SendPeerInfo(ZRpc rpc, string password = "")
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(name);
        pkg.Write(password);
        rpc.Invoke("PeerInfo", pkg);
    }
}
