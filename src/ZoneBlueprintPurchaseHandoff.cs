/*
 * Moves ownership of a purchase chest from the buying client to the host so the host can confirm
 * the purchase. On the client, Begin freezes the chest and packs its serialized data into a
 * request tagged with a nonce, and Update resends that request every two seconds to a server that
 * has answered the hello probe. On the host, ReceiveRequest checks the buyer and the snapshot,
 * replaces its copy of the chest data, takes ownership and runs the confirm action; Complete then
 * caches the answer under the nonce and sends it. ReceiveResponse applies the returned owner and
 * generation, clears the request and unfreezes the chest. Harmony patches read the shared Frozen,
 * Applying and OwnerWrites sets to block owner changes, saves, loads, opens and destroys while a
 * handoff is in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Homestead;

[HarmonyPatch]
internal static class ZoneBlueprintPurchaseHandoff
{
    private const string RequestRpc = "zenritor.Homestead_PurchaseOwnerV1";
    private const string ResponseRpc = "zenritor.Homestead_PurchaseOwnerResultV1";
    private const string HelloRpc = "zenritor.Homestead_PurchaseOwnerHelloV1";
    private const string ReadyRpc = "zenritor.Homestead_PurchaseOwnerReadyV1";
    /// <summary>
    /// A snapshot may be at most 1 MiB. The host caches at most 1024 outcomes totalling at most 128
    /// MiB, and when the cache is full it rejects new requests before applying anything.
    /// </summary>
    private const int MaxSnapshotBytes = 1024 * 1024;
    private const int MaxResults = 1024;
    private const long MaxResultBytes = 128L * 1024 * 1024;

    /// <summary>
    /// Host-side record of the request being confirmed. It lets CanDeliverOutcome build and
    /// size-check the response while _preparing is set, and Complete reuses Packet when it is
    /// handed the same Result object.
    /// </summary>
    private sealed class Preparation
    {
        internal string Nonce = "";
        internal string Hash = "";
        internal ZDOID Chest;
        internal long Owner;
        internal ushort Generation;
        internal ZoneBlueprintStoreRpcEnvelope Result = null!;
        internal byte[] Packet = null!;
    }

    /// <summary>
    /// The single request in flight on the buyer's client. Packet is resent until a response with a
    /// matching Nonce, Hash and Chest arrives. Generation is the owner revision the client held
    /// when it froze the chest.
    /// </summary>
    private sealed class ClientRequest
    {
        internal string Nonce = "";
        internal string Hash = "";
        internal ZDOID Chest;
        internal ushort Generation;
        internal long World;
        internal float NextSend;
        internal byte[] Packet = Array.Empty<byte>();
    }

    /// <summary>
    /// Cached host answer for one nonce. A repeated request gets Packet back only when its hash,
    /// buyer, platform and chest all match.
    /// </summary>
    private sealed class Outcome
    {
        internal string Hash = "";
        internal long Buyer;
        internal string Platform = "";
        internal ZDOID Chest;
        internal long Owner;
        internal ushort Generation;
        internal byte[] Packet = Array.Empty<byte>();
    }

    /// <summary>
    /// Holds the peers whose RPC handlers are already registered, so Connected registers handlers
    /// only once per peer.
    /// </summary>
    private static readonly HashSet<ZNetPeer> Connections = new();
    /// <summary>
    /// Holds the servers that replied ready with protocol 1; Begin refuses to start without one.
    /// </summary>
    private static readonly HashSet<ZNetPeer> CapableServers = new();
    /// <summary>
    /// Stores the number of hellos sent to each peer and the earliest time the next one may be
    /// sent.
    /// </summary>
    private static readonly Dictionary<ZNetPeer, (int Attempts, float NextAttempt)> HelloAttempts = new();
    private static readonly Dictionary<string, Outcome> Outcomes = new(StringComparer.Ordinal);
    /// <summary>
    /// Frozen blocks changes to a chest. Applying lets the host's own Load, Save and IsOwner calls
    /// through during an apply. OwnerWrites lets this class's own SetOwner calls past the owner
    /// guard.
    /// </summary>
    private static readonly HashSet<ZDOID> Frozen = new();
    private static readonly HashSet<ZDOID> Applying = new();
    private static readonly HashSet<ZDOID> OwnerWrites = new();
    /// <summary>
    /// Reflected delegates to the non-public Container.Save and Container.Load, the m_lastRevision
    /// field and ZDO.IncreaseDataRevision.
    /// </summary>
    private static readonly Action<Container> Save = AccessTools.MethodDelegate<Action<Container>>(
        AccessTools.Method(typeof(Container), "Save", Type.EmptyTypes));
    private static readonly Func<Container, bool> Load = AccessTools.MethodDelegate<Func<Container, bool>>(
        AccessTools.Method(typeof(Container), "Load", Type.EmptyTypes));
    private static readonly AccessTools.FieldRef<Container, uint> LastRevision = AccessTools.FieldRefAccess<Container, uint>("m_lastRevision");
    private static readonly Action<ZDO> Dirty = AccessTools.MethodDelegate<Action<ZDO>>(
        AccessTools.Method(typeof(ZDO), "IncreaseDataRevision", Type.EmptyTypes));

    /// <summary>
    /// _world is the last world id seen, and a change in it triggers Reset. _resultBytes is the
    /// total size of the cached outcome packets. _processing allows only one request at a time.
    /// _preparing is set only while ReceiveRequest runs the confirm.
    /// </summary>
    private static ClientRequest? _client;
    private static long _world;
    private static long _resultBytes;
    private static bool _processing;
    private static Preparation? _preparing;

    internal static bool IsFrozen(Component? component)
    {
        // Returns false for a destroyed component, a missing view or an invalid view.
        var view = component ? component!.GetComponent<ZNetView>() : null;
        return view && view!.IsValid() && Frozen.Contains(view.GetZDO().m_uid);
    }

    internal static bool IsFrozen(ZDO? state)
    {
        return state is not null && Frozen.Contains(state.m_uid);
    }

    private static bool MayMutate(ZDO? state)
    {
        // A change is allowed when there is no ZDO, when the chest is not frozen, or when the host
        // is applying its own snapshot to the chest.
        return state is null || !Frozen.Contains(state.m_uid) || Applying.Contains(state.m_uid);
    }

    [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.AddPeer))]
    [HarmonyPostfix]
    private static void Connected(ZNetPeer peer)
    {
        // Update calls this every frame, and HashSet.Add returns false for a known peer, so
        // handlers are registered once per connection.
        if (!Connections.Add(peer)) return;
        ZoneBlueprintPurchaseDelivery.Register(peer);
        peer.m_rpc.Register<ZPackage>(RequestRpc, (_, packet) => ReceiveRequest(peer, packet));
        peer.m_rpc.Register<ZPackage>(ResponseRpc, (_, packet) => ReceiveResponse(peer, packet));
        // On the server, protocol 2 enables delivery and answers ready 2. Protocol 1 answers 1, or
        // 0 when CraftFromCompat is installed but unavailable.
        peer.m_rpc.Register<int>(HelloRpc, (_, protocol) =>
        {
            if (ZNet.instance && ZNet.instance.IsServer() && peer.IsReady() && protocol == 2)
            {
                ZoneBlueprintPurchaseDelivery.Enable(peer);
                peer.m_rpc.Invoke(ReadyRpc, 2);
            }

            if (ZNet.instance && ZNet.instance.IsServer() && peer.IsReady() && protocol == 1)
                peer.m_rpc.Invoke(ReadyRpc,
                    CraftFromCompat.IsInstalled && !CraftFromCompat.IsAvailable ? 0 : 1);
        });
        peer.m_rpc.Register<int>(ReadyRpc, (_, protocol) =>
        {
            // A client accepts ready replies only from its current, ready server peer.
            if (!ZNet.instance || ZNet.instance.IsServer() || peer != ZNet.instance.GetServerPeer()
                || !peer.IsReady())
                return;
            // Ready 2 enables delivery and ready 1 marks the server as capable. Any other value,
            // such as 0, withdraws capability.
            if (protocol == 2)
                ZoneBlueprintPurchaseDelivery.Enable(peer);
            else if (protocol == 1)
                CapableServers.Add(peer);
            else
                CapableServers.Remove(peer);
        });
    }

    [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RemovePeer))]
    [HarmonyPrefix]
    private static void Disconnected(ZNetPeer peer)
    {
        // Clears all per-peer state. Update also calls this for peers whose RPC connection has
        // dropped.
        ZoneBlueprintPurchaseDelivery.Disconnect(peer);
        Connections.Remove(peer);
        CapableServers.Remove(peer);
        HelloAttempts.Remove(peer);
    }

    /// <summary>
    /// Sends both hello versions at most once every 2 seconds, for up to 15 attempts per server.
    /// For example, after 15 unanswered attempts nothing more is sent until Begin calls this with
    /// restart true; the counter then resets and the next send records attempt 1.
    /// </summary>
    private static void ProbeCapability(ZNetPeer? server, bool restart = false)
    {
        if (server == null || !server.IsReady() || CapableServers.Contains(server)) return;
        // Registers the handlers first so that a ready reply to this hello can be received.
        Connected(server);
        HelloAttempts.TryGetValue(server, out var progress);
        if (restart && progress.Attempts >= 15) progress = default;
        if (progress.Attempts >= 15 || Time.realtimeSinceStartup < progress.NextAttempt) return;
        HelloAttempts[server] = (progress.Attempts + 1, Time.realtimeSinceStartup + 2f);
        server.m_rpc.Invoke(HelloRpc, 2);
        // An old v2 peer still knows only v1. It correctly ignores v2, so the
        // same bounded probe advertises the legacy pending-operation contract.
        server.m_rpc.Invoke(HelloRpc, 1);
    }

    internal static void Update()
    {
        if (!ZNet.instance || ZNet.instance.GetWorld() == null) return;
        var world = ZNet.instance.GetWorldUID();
        // Moving to a different world drops every request, freeze and cached outcome.
        if (_world != 0 && world != 0 && _world != world) Reset();
        if (world != 0) _world = world;
        foreach (var peer in ZNet.instance.GetPeers()) Connected(peer);
        // ToArray copies the list first, because Disconnected removes entries from Connections.
        foreach (var peer in Connections.Where(peer => !peer.m_rpc.IsConnected()).ToArray())
            Disconnected(peer);
        if (!ZNet.instance.IsServer()) ProbeCapability(ZNet.instance.GetServerPeer());
        // Resends only on a client, only in the world the request was made in, and only once
        // NextSend has passed. A new request has NextSend 0 and goes out immediately.
        if (_client == null || ZNet.instance.IsServer() || world != _client.World || Time.realtimeSinceStartup < _client.NextSend)
            return;
        var server = ZNet.instance.GetServerPeer();
        if (server == null || !server.IsReady()) return;
        _client.NextSend = Time.realtimeSinceStartup + 2f;
        server.m_rpc.Invoke(RequestRpc, new ZPackage(_client.Packet));
    }

    internal static bool Begin(ZoneBlueprintStoreChest chest, Player player)
    {
        // Without a confirmed capable server, restarts the probe and refuses; a later attempt can
        // succeed once the ready reply arrives.
        if (ZNet.instance && !ZNet.instance.IsServer())
        {
            var server = ZNet.instance.GetServerPeer();
            if (server == null || !CapableServers.Contains(server)) { ProbeCapability(server, true); return false; }
        }

        // Begin succeeds only on a client with no request already pending. The client must own the
        // chest ZDO and the player must be allowed to deposit. The chest must not be busy, blocked
        // or frozen, and its owner revision must still be able to grow.
        if (!ZNet.instance || ZNet.instance.IsServer() || chest == null || player == null || _client != null
            || CraftFromCompat.IsBusy(chest) || CraftFromCompat.IsBlocked(chest) || !chest.TryGetZdo(out var state) || !state.IsOwner()
            || state.OwnerRevision == ushort.MaxValue || IsFrozen(state)
            || !CraftFromCompat.CanDeposit(chest.GetComponent<Container>(), player.GetPlayerID())) return false;

        try
        {
            var container = chest.GetComponent<Container>();
            // The chest must be closed, not flagged as in use, and empty.
            if (container.IsInUse() || state.GetInt(ZDOVars.s_inUse, 0) != 0
                || container.GetInventory().NrOfItems() != 0) return false;

            // Flushes the container's inventory into its ZDO so the snapshot reflects the current
            // contents.
            Save(container);
            var payload = Snapshot(state);
            // An oversized snapshot is refused before anything is frozen.
            if (payload.Length > MaxSnapshotBytes) return false;
            var nonce = Guid.NewGuid().ToString("N");
            // Field order must match what ReceiveRequest reads: nonce, world, chest, player, owner
            // revision, data revision, position and then the length-prefixed payload, which comes
            // last.
            var package = new ZPackage(); package.Write(nonce); package.Write(ZNet.instance.GetWorldUID());
            package.Write(state.m_uid); package.Write(player.GetZDOID()); package.Write(state.OwnerRevision);
            package.Write(state.DataRevision); package.Write(state.GetPosition()); package.Write(payload);
            // Hash covers the exact packet bytes. The host hashes the same bytes, and the response
            // must echo this value to be accepted.
            _client = new ClientRequest { Nonce = nonce, Hash = Hash(package.GetArray()), Chest = state.m_uid,
                Generation = state.OwnerRevision, World = ZNet.instance.GetWorldUID(), Packet = package.GetArray() };
            Frozen.Add(state.m_uid);
            Update();
            return true;
        }
        catch (Exception error)
        {
            HomesteadPlugin.HomesteadLogger.LogWarning($"Could not prepare purchase ownership handoff: {error.GetBaseException().Message}");
            return false;
        }
    }

    internal static bool IsApplying(ZDO? state)
    {
        return state is not null && Applying.Contains(state.m_uid);
    }

    /// <summary>
    /// Runs on the host for each request. Every outcome after the buyer is identified is answered
    /// through Complete so the client can stop resending.
    /// </summary>
    private static void ReceiveRequest(ZNetPeer peer, ZPackage packet)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || !peer.IsReady()
            || packet.Size() > MaxSnapshotBytes + 512) return;
        string nonce = "", hash = Hash(packet.GetArray());
        var id = ZDOID.None;
        ZDO? state = null;
        long buyer = 0;
        byte[]? previous = null;
        // These flags record how far the apply got, so the catch and finally blocks undo only what
        // was actually done.
        var leaseInstalled = false;
        var applied = false;
        var processing = false;
        ushort generation = 0;
        ZoneBlueprintStoreRpcEnvelope? failure = null;
        try
        {
            nonce = packet.ReadString();
            var world = packet.ReadLong(); id = packet.ReadZDOID();
            var playerId = packet.ReadZDOID(); var expected = packet.ReadUShort();
            var dataRevision = packet.ReadUInt(); var position = packet.ReadVector3();
            var length = packet.ReadInt();
            // The payload must be exactly the remaining bytes. For example, a length of 1000 with
            // 1004 bytes left is dropped. The position is then rewound over the length so
            // ReadByteArray can read it again.
            if (length < 0 || length > MaxSnapshotBytes || packet.Size() - packet.GetPos() != length) return;
            packet.SetPos(packet.GetPos() - sizeof(int));
            var payload = packet.ReadByteArray();
            // The nonce must be 32 hex characters, matching Guid's "N" format used by Begin.
            if (nonce.Length != 32 || !nonce.All(Uri.IsHexDigit) || world != ZNet.instance.GetWorldUID()
                || payload.Length > MaxSnapshotBytes) return;
            // The buyer is taken from the sending peer's own living player ZDO, not from the
            // packet.
            var player = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (player == null || player.GetOwner() != peer.m_uid || player.GetBool(ZDOVars.s_dead)
                || player.GetPrefab() != Game.instance.m_playerPrefab.name.GetStableHashCode())
                return;
            buyer = player.GetLong(ZDOVars.s_playerID);
            if (buyer == 0) return;
            var platform = ZoneBlueprintStoreAccess.ResolveRequesterPlatformId(null, peer.m_uid, buyer);
            // A known nonce is never reprocessed. A matching repeat gets the cached bytes again; a
            // mismatching one gets nothing.
            if (Outcomes.TryGetValue(nonce, out var duplicate))
            {
                if (duplicate.Hash == hash && duplicate.Buyer == buyer && duplicate.Platform == platform
                    && duplicate.Chest == id)
                    peer.m_rpc.Invoke(ResponseRpc, new ZPackage(duplicate.Packet));
                return;
            }
            // A request that arrives while another is being processed is dropped, and the client's
            // two-second resend retries it.
            if (_processing) return;
            _processing = true;
            processing = true;

            state = ZDOMan.instance.GetZDO(id);
            // When the request's player id is not the peer's current character, nothing is
            // applied. If the chest still belongs to this buyer, the payload is checked as a
            // cancellation. Either way a failure flagged cancelledBeforeApply is returned with the
            // chest's current owner, so the client stops resending and unfreezes the chest.
            if (playerId != peer.m_characterID)
            {
                if (state is not null && state.GetPrefab() == ZoneBlueprintStoreChestPrefab.PurchasePrefabHash
                    && state.GetLong("hs_store_buyer", 0) == buyer
                    && ZoneBlueprintChestLifecycle.GetOwnerPlatformId(state) == platform)
                    ValidatePayload(state, payload, buyer, true);
                Complete(peer, nonce, hash, buyer, id, state?.GetOwner() ?? 0, state?.OwnerRevision ?? (ushort)0,
                    ZoneBlueprintStoreDtos.Fail("confirm", HomesteadLocalization.Text("hs_blueprint_confirmation_incomplete")), true);
                return;
            }
            // Authority checks require that the peer still owns the chest at the expected revision
            // and that the chest is not already frozen here. The cache must have room, the chest
            // must not have moved (squared 0.0001, so 0.01 units), and the player must be within
            // 16 units (squared 256). Any failed check throws into the generic failure answer.
            if (state is null || state.GetOwner() != peer.m_uid || state.OwnerRevision != expected
                || expected == ushort.MaxValue || Frozen.Contains(id) || Outcomes.Count >= MaxResults
                || _resultBytes >= MaxResultBytes
                || (state.GetPosition() - position).sqrMagnitude > .0001f
                || (player.GetPosition() - position).sqrMagnitude > 256f)
                throw new InvalidOperationException("Purchase handoff authority changed.");

            ValidatePayload(state, payload, buyer);
            // The old data is kept so it can be restored if a step fails before ownership is
            // taken.
            previous = Snapshot(state);
            // Frozen blocks other writers, while Applying lets this method's own Load, Save and
            // IsOwner calls through.
            Frozen.Add(id);
            leaseInstalled = true;
            Applying.Add(id);
            Replace(state, payload);
            // Re-serializing must reproduce the payload byte for byte, or the apply is undone.
            if (!Snapshot(state).SequenceEqual(payload))
                throw new InvalidOperationException("Purchase payload verification failed.");
            // The data revision never goes below the client's value. At uint.MaxValue it is
            // refused, since Dirty increments it next.
            state.DataRevision = Math.Max(state.DataRevision, dataRevision);
            if (state.DataRevision == uint.MaxValue) throw new InvalidOperationException("Purchase data revision is exhausted.");
            OwnerWrites.Add(id);
            // OwnerWrites lets SetOwner past the OwnerChange prefix while the chest is frozen.
            try { state.SetOwner(ZNet.GetUID()); } finally { OwnerWrites.Remove(id); }
            Dirty(state);
            // From this point the new data and ownership stand, and the catch block no longer
            // restores the old data.
            applied = true;
            generation = state.OwnerRevision;
            if (!CraftFromCompat.AcceptHandoff(state, peer, expected, payload)) throw new InvalidOperationException("Purchase ownership proof could not be reconciled.");
            var view = ZNetScene.instance.FindInstance(state);
            var container = view ? view!.GetComponent<Container>() : null;
            if (container)
            {
                // Flipping the top bit makes the stored revision differ from DataRevision so Load
                // does not see it as unchanged. Afterwards the stored revision must equal
                // DataRevision, or the refresh counts as failed.
                LastRevision(container!) = state.DataRevision ^ 0x80000000u;
                Load(container!);
                if (LastRevision(container!) != state.DataRevision) throw new InvalidOperationException("Purchase inventory refresh failed.");
            }

            // Listing and offer are read from the chest data that was just applied.
            var listing = state.GetString("hs_store_listing", "");
            var expectedOffer = state.GetString("hs_store_offer", "");
            var buyerName = peer.m_playerName;
            // While this is set, CanDeliverOutcome can build the final packet with the host as
            // owner and the new generation.
            _preparing = new Preparation { Nonce = nonce, Hash = hash, Chest = id,
                Owner = ZNet.GetUID(), Generation = generation };
            var result = ZoneBlueprintStorePurchaseAction.ExecuteConfirm(listing, buyer, buyerName,
                peer.m_uid, null, out failure, expectedOffer, id, player.GetPosition());
            // The client learns the host's uid as owner and generation expected + 1.
            Complete(peer, nonce, hash, buyer, id, ZNet.GetUID(), (ushort)(expected + 1),
                failure ?? ZoneBlueprintStoreDtos.Status("confirm", result.Success, result.Message));
            return;
        }
        catch (Exception error)
        {
            // A failure envelope from the confirm is reported with the host as owner. Otherwise
            // the old data is restored if ownership was not yet taken, and a generic failure
            // reports whoever owns the chest now.
            if (failure != null) Complete(peer, nonce, hash, buyer, id, ZNet.GetUID(), generation, failure);
            else
            {
                if (!applied && state != null && previous != null)
                {
                    try { Replace(state, previous); Dirty(state); }
                    catch (Exception restore) { HomesteadPlugin.HomesteadLogger.LogError($"Purchase handoff restore failed: {restore}"); }
                }
                // Without a parsed nonce and buyer no answer is sent; the error is only logged.
                if (nonce.Length == 32 && buyer != 0)
                    Complete(peer, nonce, hash, buyer, id, state?.GetOwner() ?? 0,
                        state?.OwnerRevision ?? (ushort)0,
                        ZoneBlueprintStoreDtos.Fail("confirm", HomesteadLocalization.Text("hs_blueprint_confirmation_incomplete")));
                HomesteadPlugin.HomesteadLogger.LogWarning($"Purchase handoff rejected: {error.GetBaseException().Message}");
            }
        }
        finally
        {
            // The freeze lasts only for this call on the host, and only when this call installed
            // it.
            if (leaseInstalled)
            {
                Applying.Remove(id);
                Frozen.Remove(id);
            }
            if (processing)
            {
                _processing = false;
                _preparing = null;
            }
        }
    }

    /// <summary>
    /// Prebuilds the response for the request being confirmed. It returns false outside
    /// ReceiveRequest, or when the packet exceeds 32 MiB or would not fit in the cache. Storing
    /// Result lets Complete recognize that object by reference and reuse Packet.
    /// </summary>
    internal static bool CanDeliverOutcome(ZoneBlueprintStoreRpcEnvelope result)
    {
        if (_preparing == null) return false;
        var packet = BuildResponse(_preparing.Nonce, _preparing.Hash, _preparing.Chest, _preparing.Owner,
            _preparing.Generation, result);
        if (packet.Length > 32 * 1024 * 1024 || Outcomes.Count >= MaxResults
            || _resultBytes + packet.Length > MaxResultBytes) return false;
        _preparing.Result = result;
        _preparing.Packet = packet;
        return true;
    }

    /// <summary>
    /// The first answer for a nonce is cached while within limits, and the cached bytes are what
    /// gets sent, so repeats receive identical packets. A full cache still sends the answer, but it
    /// cannot be replayed later.
    /// </summary>
    private static void Complete(ZNetPeer peer, string nonce, string hash, long buyer, ZDOID id,
        long owner, ushort generation, ZoneBlueprintStoreRpcEnvelope result, bool cancelledBeforeApply = false)
    {
        var prepared = _preparing != null && ReferenceEquals(_preparing.Result, result) && _preparing.Packet != null;
        var packet = prepared ? _preparing!.Packet
            : BuildResponse(nonce, hash, id, owner, generation, result, cancelledBeforeApply);
        if (!Outcomes.ContainsKey(nonce) && Outcomes.Count < MaxResults && _resultBytes + packet.Length <= MaxResultBytes)
        {
            Outcomes.Add(nonce, new Outcome
            {
                Hash = hash,
                Buyer = buyer,
                Platform = ZoneBlueprintStoreAccess.ResolveRequesterPlatformId(null, peer.m_uid, buyer),
                Chest = id,
                Owner = owner,
                Generation = generation,
                Packet = packet
            });
            _resultBytes += packet.Length;
        }
        peer.m_rpc.Invoke(ResponseRpc, new ZPackage(Outcomes.TryGetValue(nonce, out var record) ? record.Packet : packet));
    }

    /// <summary>
    /// Field order must match what ReceiveResponse reads.
    /// </summary>
    private static byte[] BuildResponse(string nonce, string hash, ZDOID id, long owner,
        ushort generation, ZoneBlueprintStoreRpcEnvelope result, bool cancelledBeforeApply = false)
    {
        var package = new ZPackage();
        package.Write(nonce); package.Write(hash); package.Write(id); package.Write(owner);
        package.Write(generation); package.Write(cancelledBeforeApply);
        package.Write(HomesteadYaml.Serialize(result));
        package.Write(result.BlueprintPayload ?? Array.Empty<byte>());
        return package.GetArray();
    }

    private static void ReceiveResponse(ZNetPeer peer, ZPackage packet)
    {
        // Only a client with a pending request accepts responses, and only from its ready server.
        if (!ZNet.instance || ZNet.instance.IsServer() || peer != ZNet.instance.GetServerPeer()
            || !peer.IsReady() || _client == null || packet.Size() > 32 * 1024 * 1024) return;
        try
        {
            var nonce = packet.ReadString(); var hash = packet.ReadString(); var id = packet.ReadZDOID();
            var owner = packet.ReadLong(); var generation = packet.ReadUShort(); var cancelledBeforeApply = packet.ReadBool();
            // The final host response is the sole client arbiter. Deliver its
            // owner/generation with the result rather than waiting for separate,
            // ordered state and result messages.
            if (nonce != _client.Nonce || hash != _client.Hash || id != _client.Chest) return;
            // A non-cancelled answer whose generation is older than the client's starting
            // generation is stale and ignored.
            if (!cancelledBeforeApply && generation < _client.Generation) return;
            var result = HomesteadYaml.Deserialize<ZoneBlueprintStoreRpcEnvelope>(packet.ReadString());
            result.BlueprintPayload = packet.ReadByteArray();
            var state = ZDOMan.instance.GetZDO(id);
            // Adopts the reported owner and generation when they are not older than the local
            // ones. OwnerWrites lets the write past the freeze.
            if (state != null && generation >= state.OwnerRevision && owner != 0)
            {
                OwnerWrites.Add(id);
                try { state.SetOwner(owner); state.OwnerRevision = generation; }
                finally { OwnerWrites.Remove(id); }
            }
            // A non-cancelled answer is not final while this client still owns the chest at a
            // generation other than its starting one; the request stays pending and keeps
            // resending.
            if (!cancelledBeforeApply && state != null && state.IsOwner()
                && generation != _client.Generation)
                return;
            // Final answer: clears the request, lifts the client's freeze and passes the result
            // on.
            _client = null;
            Frozen.Remove(id);
            ZoneBlueprintStoreRpcTransport.HandleResponse(result);
        }
        catch (Exception error)
        {
            HomesteadPlugin.HomesteadLogger.LogWarning($"Invalid purchase ownership result: {error.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Deserializes the snapshot into a throwaway ZDO with a random id, which is reset in finally.
    /// A cancellation checks only prefab, buyer and owner platform. A purchase must also be an
    /// unconfirmed, unused purchase chest with the same creator, unchanged store fields, mode "buy"
    /// and an empty inventory.
    /// </summary>
    private static void ValidatePayload(ZDO current, byte[] payload, long buyer, bool cancellation = false)
    {
        var staging = new ZDO { m_uid = new ZDOID(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0), uint.MaxValue) };
        staging.Init();
        try
        {
            staging.Deserialize(new ZPackage(payload));
            if (cancellation)
            {
                if (staging.GetPrefab() != current.GetPrefab()
                    || staging.GetLong("hs_store_buyer", 0) != buyer
                    || ZoneBlueprintChestLifecycle.GetOwnerPlatformId(staging)
                    != ZoneBlueprintChestLifecycle.GetOwnerPlatformId(current))
                    throw new InvalidOperationException("Purchase cancellation identity mismatch.");
                return;
            }
            if (current.GetPrefab() != ZoneBlueprintStoreChestPrefab.PurchasePrefabHash
                || staging.GetPrefab() != current.GetPrefab()
                || current.GetLong("hs_store_buyer", 0) != buyer || staging.GetLong("hs_store_buyer", 0) != buyer
                || current.GetBool("hs_store_confirmed") || staging.GetBool("hs_store_confirmed")
                || current.GetInt(ZDOVars.s_inUse) != 0 || staging.GetInt(ZDOVars.s_inUse) != 0
                || current.GetLong(ZDOVars.s_creator) != staging.GetLong(ZDOVars.s_creator))
                throw new InvalidOperationException("Purchase snapshot identity mismatch.");
            foreach (var key in new[] { "hs_store_mode", "hs_store_listing", "hs_store_offer",
                "hs_store_blueprint_name", "hs_store_blueprint_file", "hs_store_price_payload" })
                if (current.GetString(key, "") != staging.GetString(key, ""))
                    throw new InvalidOperationException("Purchase snapshot contract changed.");
            if (staging.GetString("hs_store_mode", "") != "buy"
                || ZoneBlueprintChestLifecycle.GetOwnerPlatformId(current)
                != ZoneBlueprintChestLifecycle.GetOwnerPlatformId(staging))
                throw new InvalidOperationException("Purchase snapshot buyer contract changed.");
            if (!HasEmptyPhysicalInventory(staging))
                throw new InvalidOperationException("Remove remaining items before confirming this purchase.");
        }
        finally { staging.Reset(); }
    }

    /// <summary>
    /// Serialized ZDO bytes. Begin sends them, and ReceiveRequest compares them byte for byte.
    /// </summary>
    private static byte[] Snapshot(ZDO state)
    {
        var package = new ZPackage();
        state.Serialize(package);
        return package.GetArray();
    }

    /// <summary>
    /// Counts as empty only when the blob is exactly the expected leading int followed by a zero
    /// ushort count, with no trailing bytes. A missing, empty or unreadable blob counts as not
    /// empty.
    /// </summary>
    private static bool HasEmptyPhysicalInventory(ZDO state)
    {
        var bytes = state.GetByteArray(ZDOVars.s_items);
        if (bytes == null || bytes.Length == 0) return false;
        try
        {
            var package = new ZPackage(bytes);
            return package.ReadInt() == 110 && package.ReadUShort() == 0
                && package.GetPos() == package.Size();
        }
        catch { return false; }
    }

    /// <summary>
    /// Base64 SHA-256 of the bytes, which ties responses and duplicate checks to the exact request.
    /// </summary>
    private static string Hash(byte[] data)
    {
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(data));
    }

    /// <summary>
    /// Removes every extra-data key of each type before deserializing, so values absent from the
    /// snapshot do not linger on the chest.
    /// </summary>
    private static void Replace(ZDO state, byte[] payload)
    {
        ZDOExtraData.GetData(state.m_uid, out var floats, out var vectors, out var quaternions,
            out var integers, out var longs, out var strings, out var byteArrays, out _);
        foreach (var key in SnapshotKeys(floats)) ZDOExtraData.RemoveFloat(state.m_uid, key);
        foreach (var key in SnapshotKeys(vectors)) ZDOExtraData.RemoveVec3(state.m_uid, key);
        foreach (var key in SnapshotKeys(quaternions)) ZDOExtraData.RemoveQuaternion(state.m_uid, key);
        foreach (var key in SnapshotKeys(integers)) ZDOExtraData.RemoveInt(state.m_uid, key);
        foreach (var key in SnapshotKeys(longs)) ZDOExtraData.RemoveLong(state.m_uid, key);
        foreach (var key in SnapshotKeys(strings)) ZDOExtraData.RemoveString(state.m_uid, key);
        foreach (var key in SnapshotKeys(byteArrays)) ZDOExtraData.RemoveByteArray(state.m_uid, key);
        state.Deserialize(new ZPackage(payload));
    }

    /// <summary>
    /// Copies the keys into an array so the removal loops do not iterate the collection they are
    /// changing.
    /// </summary>
    private static int[] SnapshotKeys<T>(FastIterableKeyValues<int, T> values)
    {
        if (values.Count == 0) return Array.Empty<int>();
        var keys = new int[values.Count];
        for (var index = 0; index < keys.Length; index++) keys[index] = values[index].Key;
        return keys;
    }

    /// <summary>
    /// Clears all shared state, including delivery peers. Update calls it when the world changes.
    /// </summary>
    internal static void Reset()
    {
        _client = null; Frozen.Clear(); Applying.Clear(); OwnerWrites.Clear(); Outcomes.Clear(); Connections.Clear();
        _resultBytes = 0; _world = 0; _processing = false; _preparing = null;
        CapableServers.Clear(); HelloAttempts.Clear(); ZoneBlueprintPurchaseDelivery.ResetPeers();
        ZoneBlueprintPurchaseDelivery.Reset();
        CraftFromCompat.Reset();
    }

    /// <summary>
    /// Blocks owner changes on frozen chests except this class's own writes.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner))] [HarmonyPrefix]
    private static bool OwnerChange(ZDO __instance) { return !Frozen.Contains(__instance.m_uid) || OwnerWrites.Contains(__instance.m_uid); }
    /// <summary>
    /// A frozen chest reports as not owned outside an apply, so code gated on IsOwner leaves it
    /// alone.
    /// </summary>
    [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.IsOwner))] [HarmonyPostfix]
    private static void OwnerView(ZNetView __instance, ref bool __result)
    {
        var state = __instance.GetZDO();
        if (__result && state != null && Frozen.Contains(state.m_uid) && !Applying.Contains(state.m_uid)) __result = false;
    }
    /// <summary>
    /// Load and Save on a frozen chest are skipped unless the host is applying its snapshot.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Load")] [HarmonyPrefix]
    private static bool LoadGuard(Container __instance) { return MayMutate(__instance.GetComponent<ZNetView>()?.GetZDO()); }
    [HarmonyPatch(typeof(Container), "Save")] [HarmonyPrefix]
    private static bool SaveGuard(Container __instance) { return MayMutate(__instance.GetComponent<ZNetView>()?.GetZDO()); }
    /// <summary>
    /// Open, stack and take-all requests are refused while the chest is frozen.
    /// </summary>
    [HarmonyPatch(typeof(Container), "RPC_RequestOpen")] [HarmonyPrefix]
    private static bool OpenGuard(Container __instance) { return !IsFrozen(__instance); }
    [HarmonyPatch(typeof(Container), "RPC_RequestStack")] [HarmonyPrefix]
    private static bool StackGuard(Container __instance) { return !IsFrozen(__instance); }
    [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")] [HarmonyPrefix]
    private static bool TakeGuard(Container __instance) { return !IsFrozen(__instance); }
    /// <summary>
    /// A null object passes through to the original Destroy; a frozen chest cannot be destroyed
    /// outside an apply.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy))] [HarmonyPrefix]
    private static bool DestroyGuard(GameObject go) { return !go || MayMutate(go.GetComponent<ZNetView>()?.GetZDO()); }
}
