/*
 * Stand-in for the game's network: this side's session (ZNet) with its peers, each peer's rpc
 * channel (ZRpc) and the routed rpc registry that is told of every peer (ZRoutedRpc).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, object>> _handlers = new Dictionary<string, Action<ZRpc, object>>();
    internal Action<string, object> m_send;
    internal bool m_connected;

    public void Register<T>(string name, Action<ZRpc, T> handler) => _handlers[name] = (rpc, argument) => handler(rpc, (T)argument);

    /// <summary>Sends the call to the other side; without a connection nothing runs.</summary>
    public void Invoke(string name, params object[] args)
    {
        if (m_connected && m_send != null) m_send(name, args.Length > 0 ? args[0] : null);
    }

    public bool IsConnected() => m_connected;

    /// <summary>Runs this side's handler of a call the other side made; an unknown name is dropped.</summary>
    internal void Receive(string name, object argument)
    {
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

    public bool IsReady() => m_ready;
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; private set; }
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();

    public ZRoutedRpc() { instance = this; }

    public void AddPeer(ZNetPeer peer) => _peers.Add(peer);
    public void RemovePeer(ZNetPeer peer) => _peers.Remove(peer);
}

public sealed class World
{
    public World(long uid, string name) { m_uid = uid; m_name = name; }
    public long m_uid;
    public string m_name;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    private static long _uid;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private bool _server;
    private World _world;

    public static long GetUID() => _uid;
    public bool IsServer() => _server;
    public World GetWorld() => _world;
    public long GetWorldUID() => _world?.m_uid ?? 0L;
    public List<ZNetPeer> GetPeers() => _peers;
    public ZNetPeer GetPeer(long uid) => _peers.FirstOrDefault(peer => peer.m_uid == uid);
    public ZNetPeer GetServerPeer() => _server ? null : _peers.FirstOrDefault();

    private void Awake() => instance = this;
}
