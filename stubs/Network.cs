/*
 * Stand-in for the game's network: this side's session (ZNet) as a host that listens on a local
 * address and port or as a client that connects to one, each in its own process; the peer of each
 * connection (ZNetPeer) with its rpc channel (ZRpc), and the routed rpc registry that is told of
 * every peer (ZRoutedRpc). Frames travel over TCP as [int length][byte kind][body]; socket threads
 * only queue them, and ZNet's Update handles them on the main thread. The owner of a world object
 * sends it to the other side whenever its data or owner changes, and so does a side that has just
 * handed an object to the other. A routed call of an object's view runs on the side that the
 * caller names, most often the object's owner; the caller's pending object changes go first.
 * The host keeps its world uid in the folder it runs in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public sealed class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, object>> _handlers = new Dictionary<string, Action<ZRpc, object>>();
    internal Action<ZPackage> m_send;
    internal bool m_connected;

    public void Register<T>(string name, Action<ZRpc, T> handler) => _handlers[name] = (rpc, argument) => handler(rpc, (T)argument);

    /// <summary>Sends the call with its int or package argument; without a connection nothing runs.</summary>
    public void Invoke(string name, params object[] args)
    {
        if (!m_connected || m_send == null) return;
        var frame = new ZPackage();
        frame.Write(name);
        object argument = args.Length > 0 ? args[0] : null;
        if (argument is int number) { frame.Write(true); frame.Write(number); }
        else if (argument is ZPackage package) { frame.Write(false); frame.Write(package.GetArray()); }
        else throw new ArgumentException("The stand-in rpc carries one int or ZPackage argument.");
        m_send(frame);
    }

    public bool IsConnected() => m_connected;

    /// <summary>Runs this side's handler of a call the other side made; an unknown name is dropped.</summary>
    internal void Receive(ZPackage frame)
    {
        string name = frame.ReadString();
        object argument = frame.ReadBool() ? frame.ReadInt() : new ZPackage(frame.ReadByteArray());
        if (_handlers.TryGetValue(name, out var handler)) handler(this, argument);
    }
}

public sealed class ZNetPeer
{
    public ZRpc m_rpc = new ZRpc();
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID;
    internal bool m_ready;
    internal Stream m_stream;

    public bool IsReady() => m_ready;
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; private set; }
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();

    public ZRoutedRpc() { instance = this; }

    public void AddPeer(ZNetPeer peer)
    {
        _peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (_, call) => Run(peer.m_uid, call.ReadZDOID(), call.ReadString(), call.ReadLong()));
    }

    public void RemovePeer(ZNetPeer peer) => _peers.Remove(peer);

    /// <summary>Runs the call of the object's view on the target side: here at once, or on a connected peer.</summary>
    internal void InvokeRoutedRPC(long target, ZDOID id, string name, long argument)
    {
        if (target == ZNet.GetUID()) { Run(target, id, name, argument); return; }
        ZNetPeer peer = _peers.FirstOrDefault(candidate => candidate.m_uid == target);
        if (peer == null) return;
        ZNet.instance.SendChanges();
        var call = new ZPackage();
        call.Write(id);
        call.Write(name);
        call.Write(argument);
        peer.m_rpc.Invoke("RoutedRPC", call);
    }

    private static void Run(long sender, ZDOID id, string name, long argument)
    {
        ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(id)) : null;
        if (view) view.HandleRoutedRPC(sender, name, argument);
    }
}

public sealed class World
{
    public World(long uid) { m_uid = uid; }
    public long m_uid;

    /// <summary>The id saved under the name in "saves" of the folder this side runs in, made on its first use.</summary>
    internal static long SavedId(string name)
    {
        string path = Path.Combine(Environment.CurrentDirectory, "saves", name + ".id");
        if (File.Exists(path) && long.TryParse(File.ReadAllText(path), out long saved)) return saved;
        long made = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, made.ToString());
        return made;
    }
}

public class ZNet : MonoBehaviour
{
    private const byte Hello = 0, Rpc = 1, Object = 2, Destroyed = 3;
    public static ZNet instance { get; private set; }
    private static long _uid;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<(ZNetPeer Peer, byte Kind, byte[] Body)> _inbox = new ConcurrentQueue<(ZNetPeer, byte, byte[])>();
    private TcpListener _listener;
    private bool _server;
    private World _world;
    private ZDOID _sentCharacter;

    public static long GetUID() => _uid;
    public bool IsServer() => _server;
    public World GetWorld() => _world;
    public long GetWorldUID() => _world?.m_uid ?? 0L;
    public List<ZNetPeer> GetPeers() => _peers;
    public ZNetPeer GetPeer(long uid) => _peers.FirstOrDefault(peer => peer.m_uid == uid);
    public ZNetPeer GetServerPeer() => _server ? null : _peers.FirstOrDefault();

    private void Awake()
    {
        instance = this;
        _uid = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
        new ZDOMan(_uid);
        new ZRoutedRpc();
    }

    /// <summary>Hosts the world saved in this folder (a new one the first time) and takes clients on the given address and port.</summary>
    public void StartHost(string address, int port)
    {
        _server = true;
        _world = new World(World.SavedId("world"));
        _listener = new TcpListener(IPAddress.Parse(address), port);
        _listener.Start();
        new Thread(() =>
        {
            try { while (true) Attach(_listener.AcceptTcpClient()); }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>Connects to a host, trying again until it answers; the world is the host's.</summary>
    public void StartClient(string address, int port)
    {
        _server = false;
        new Thread(() =>
        {
            while (true)
            {
                var client = new TcpClient();
                try { client.Connect(IPAddress.Parse(address), port); Attach(client); return; }
                catch (SocketException) { client.Dispose(); Thread.Sleep(500); }
            }
        }) { IsBackground = true }.Start();
    }

    private void Attach(TcpClient client)
    {
        client.NoDelay = true;
        var peer = new ZNetPeer { m_stream = client.GetStream() };
        peer.m_rpc.m_send = frame => Send(peer, Rpc, frame);
        _inbox.Enqueue((peer, Hello, null));
        new Thread(() =>
        {
            var reader = new BinaryReader(peer.m_stream);
            try
            {
                while (true)
                {
                    int length = reader.ReadInt32();
                    byte kind = reader.ReadByte();
                    _inbox.Enqueue((peer, kind, reader.ReadBytes(length)));
                }
            }
            catch (Exception) { _inbox.Enqueue((peer, byte.MaxValue, null)); }
        }) { IsBackground = true }.Start();
    }

    private static void Send(ZNetPeer peer, byte kind, ZPackage body)
    {
        byte[] bytes = body.GetArray();
        var frame = new MemoryStream();
        var writer = new BinaryWriter(frame);
        writer.Write(bytes.Length);
        writer.Write(kind);
        writer.Write(bytes);
        lock (peer)
        {
            try { peer.m_stream.Write(frame.GetBuffer(), 0, (int)frame.Length); }
            catch (Exception) { peer.m_rpc.m_connected = false; }
        }
    }

    private void SendHello(ZNetPeer peer)
    {
        var hello = new ZPackage();
        hello.Write(_uid);
        hello.Write(GetWorldUID());
        hello.Write(Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "");
        hello.Write(Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None);
        Send(peer, Hello, hello);
    }

    private static void SendObject(ZNetPeer peer, ZDO zdo)
    {
        var body = new ZPackage();
        body.Write(zdo.m_uid);
        body.Write(zdo.GetOwner());
        body.Write(zdo.OwnerRevision);
        body.Write(zdo.DataRevision);
        var data = new ZPackage();
        zdo.Serialize(data);
        body.Write(data.GetArray());
        Send(peer, Object, body);
    }

    private void Update()
    {
        while (_inbox.TryDequeue(out var message)) Handle(message.Peer, message.Kind, message.Body);
        ZDOID character = Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
        if (character != _sentCharacter)
        {
            _sentCharacter = character;
            foreach (ZNetPeer peer in _peers) SendHello(peer);
        }
        SendChanges();
    }

    /// <summary>Sends the changed objects that this side owns or has handed to a peer, then the removed ones.</summary>
    internal void SendChanges()
    {
        ZDOMan objects = ZDOMan.instance;
        foreach (ZDO zdo in objects.Dirty.ToArray())
            foreach (ZNetPeer peer in _peers.Where(peer => peer.m_ready && (zdo.IsOwner() || zdo.GetOwner() == peer.m_uid))) SendObject(peer, zdo);
        objects.Dirty.Clear();
        foreach (ZDOID id in objects.Destroyed)
        {
            var body = new ZPackage();
            body.Write(id);
            foreach (ZNetPeer peer in _peers.Where(peer => peer.m_ready)) Send(peer, Destroyed, body);
        }
        objects.Destroyed.Clear();
    }

    private void Handle(ZNetPeer peer, byte kind, byte[] body)
    {
        if (kind == byte.MaxValue)
        {
            if (!_peers.Remove(peer)) return;
            peer.m_rpc.m_connected = false;
            ZRoutedRpc.instance.RemovePeer(peer);
            Console.WriteLine($"[ZNet] peer {peer.m_uid} left");
            return;
        }
        if (body == null)
        {
            // A new connection: greet the other side and wait for its greeting.
            peer.m_rpc.m_connected = true;
            SendHello(peer);
            return;
        }
        var package = new ZPackage(body);
        if (kind == Hello) ReceiveHello(peer, package);
        else if (kind == Rpc && peer.m_ready) peer.m_rpc.Receive(package);
        else if (kind == Object && peer.m_ready) ReceiveObject(peer, package);
        else if (kind == Destroyed && peer.m_ready)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(package.ReadZDOID());
            if (zdo != null && zdo.GetOwner() == peer.m_uid) ZDOMan.instance.DestroyZDO(zdo);
        }
    }

    private void ReceiveHello(ZNetPeer peer, ZPackage hello)
    {
        peer.m_uid = hello.ReadLong();
        long world = hello.ReadLong();
        peer.m_playerName = hello.ReadString();
        peer.m_characterID = hello.ReadZDOID();
        if (peer.m_ready) return;
        if (!_server) _world = new World(world);
        peer.m_ready = true;
        _peers.Add(peer);
        ZRoutedRpc.instance.AddPeer(peer);
        Console.WriteLine($"[ZNet] peer {peer.m_uid} ({peer.m_playerName}) connected");
        foreach (ZDO zdo in ZDOMan.instance.Objects.Where(zdo => zdo.IsOwner()).ToArray()) SendObject(peer, zdo);
    }

    /// <summary>Takes the other side's copy of an object when it is newer than this side's.</summary>
    private static void ReceiveObject(ZNetPeer peer, ZPackage body)
    {
        ZDOID id = body.ReadZDOID();
        long owner = body.ReadLong();
        ushort ownerRevision = body.ReadUShort();
        uint dataRevision = body.ReadUInt();
        byte[] data = body.ReadByteArray();
        ZDO zdo = ZDOMan.instance.GetOrAdd(id, out bool added);
        if (!added && ownerRevision <= zdo.OwnerRevision && dataRevision <= zdo.DataRevision) return;
        ZDOExtraData.Release(id);
        zdo.Deserialize(new ZPackage(data));
        zdo.SetOwnerInternal(owner, ownerRevision, dataRevision);
    }

    private void OnDestroy()
    {
        _listener?.Stop();
        foreach (ZNetPeer peer in _peers) peer.m_stream.Dispose();
    }
}
