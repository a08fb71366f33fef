/*
 * Recovers paid blueprint purchases that were never delivered. On a client, Update polls the
 * server every eight seconds with a cursor receipt id. The server answers with the buyer's next
 * pending receipt after that cursor, packed with its blueprint file, and the client passes it to
 * the store transport. Once the file is stored, Saved acknowledges the receipt and the server
 * deletes it from the catalog. A hosting player calls Process directly without RPCs. The cursor
 * and timer are static and shared; Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Homestead
{
    internal static class ZoneBlueprintPurchaseDelivery
    {
        /// <summary>
        /// Both names are registered per peer in Register.
        /// </summary>
        private const string RequestRpc = "zenritor.Homestead_ClaimPurchaseV1";
        private const string ResultRpc = "zenritor.Homestead_ClaimPurchaseResultV1";
        private const float RetrySeconds = 8f;
        /// <summary>
        /// Time after which Update may poll. PositiveInfinity pauses polling until ScheduleRetry,
        /// Reset or a first Enable lowers it.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// Peers that enabled this protocol. A client sends only to a supported server, and a
        /// server answers only supported peers.
        /// </summary>
        private static readonly HashSet<ZNetPeer> Supported = new HashSet<ZNetPeer>();
        /// <summary>
        /// Server-side, per-peer earliest time for the next fetch request.
        /// </summary>
        private static readonly Dictionary<ZNetPeer, float> NextFetch = new Dictionary<ZNetPeer, float>();
        /// <summary>
        /// Last receipt id the client fetched from; an empty string asks for the first pending
        /// receipt.
        /// </summary>
        private static string _cursor = "";

        internal static void Register(ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(RequestRpc,
                (_, packet) => ReceiveRequest(peer, packet));
            peer.m_rpc.Register<ZPackage>(ResultRpc, (_, packet) =>
            {
                // Results are accepted only on a client, and only from its own server peer once
                // that peer is ready.
                if (!ZNet.instance || ZNet.instance.IsServer() || peer != ZNet.instance.GetServerPeer() ||
                    !peer.IsReady()) { return; }
                try
                {
                    // ReadEnvelope returns the YAML text and yields the binary blueprint
                    // separately; the blueprint is then attached to the deserialized result.
                    ZoneBlueprintStorePurchaseCompleteResponse result =
                        HomesteadYaml.Deserialize<ZoneBlueprintStorePurchaseCompleteResponse>(
                            ZoneBlueprintNetworkPayload.ReadEnvelope(packet, out byte[] payload));
                    result.BlueprintPayload = payload;
                    Receive(result);
                }
                catch (Exception ex) { Log(ex); }
            });
        }

        internal static void Enable(ZNetPeer peer)
        {
            // Only the first Enable for a peer resets the client's cursor, so polling restarts at
            // the next Update.
            if (Supported.Add(peer) && !ZNet.instance.IsServer()) { Reset(); }
        }

        /// <summary>
        /// A sender of 0 stands for the local host.
        /// </summary>
        internal static bool CanRecover(long sender) =>
            sender == 0L || Supported.Contains(ZNet.instance.GetPeer(sender));

        internal static void Disconnect(ZNetPeer peer)
        {
            Supported.Remove(peer);
            NextFetch.Remove(peer);
        }

        internal static void ResetPeers()
        {
            Supported.Clear();
            NextFetch.Clear();
        }

        // A local world or peer change must abandon the previous cursor rather than
        // skipping or importing that world's same-numbered receipt.
        internal static void Reset()
        {
            _cursor = "";
            _nextCheck = 0f;
        }

        internal static void Update()
        {
            if (Time.unscaledTime < _nextCheck || !Player.m_localPlayer || !ZNet.instance) { return; }
            _nextCheck = Time.unscaledTime + RetrySeconds;
            Send(_cursor, false);
        }

        internal static bool ForCurrentPlayer(ZoneBlueprintStorePurchaseCompleteResponse result) =>
            Player.m_localPlayer && ZNet.instance && result.Buyer != 0L && result.World != 0L &&
            result.World == ZNet.instance.GetWorldUID() &&
            result.Buyer == Player.m_localPlayer.GetPlayerID();

        internal static void Saved(ZoneBlueprintStorePurchaseCompleteResponse result)
        {
            // Moves the cursor to the saved receipt and acknowledges it. The poll eight seconds
            // later then asks for whatever follows it.
            if (!ForCurrentPlayer(result)) { return; }
            ScheduleRetry(result.ReceiptId);
            Send(result.ReceiptId, true);
        }

        // Also used when a recovered file cannot be personalized immediately: wait and
        // retry the same receipt instead of advancing the cursor past undelivered local
        // name/message state.
        internal static void ScheduleRetry(string receipt)
        {
            _cursor = receipt;
            _nextCheck = Time.unscaledTime + RetrySeconds;
        }

        private static void Send(string id, bool acknowledge)
        {
            if (!Player.m_localPlayer || !ZNet.instance) { return; }
            long world = ZNet.instance.GetWorldUID();
            if (world == 0L) { return; }
            try
            {
                // A hosting player reads the catalog in-process and receives the result without
                // networking.
                if (ZNet.instance.IsServer())
                {
                    Player player = Player.m_localPlayer;
                    ZoneBlueprintStorePurchaseCompleteResponse result = Process(
                        world, ZoneBlueprintStoreAccess.ResolveRequesterActor(
                            player, 0L, player.GetPlayerID()), id, acknowledge);
                    if (result != null) { Receive(result); }
                    return;
                }
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (server == null || !server.IsReady() || !Supported.Contains(server)) { return; }
                ZPackage packet = new ZPackage();
                packet.Write(world);
                packet.Write(id);
                packet.Write(acknowledge);
                server.m_rpc.Invoke(RequestRpc, packet);
            }
            catch (Exception ex) { Log(ex); }
        }

        private static void ReceiveRequest(ZNetPeer peer, ZPackage packet)
        {
            // Request packets over 64 bytes are dropped, and TryReserveIngress must succeed before
            // anything is read.
            if (!ZNet.instance || !ZNet.instance.IsServer() || !peer.IsReady() || !Supported.Contains(peer) ||
                packet.Size() > 64 || !ZoneBlueprintNetworkPayload.TryReserveIngress(peer.m_uid, out string failure)) { return; }
            try
            {
                long world = packet.ReadLong();
                string id = packet.ReadString();
                bool acknowledge = packet.ReadBool();
                // The packet must name this world and be fully consumed. An id must be a 32-digit
                // GUID in "N" format, except that a fetch may send an empty cursor; an
                // acknowledgement always needs a valid id.
                if (world == 0L || world != ZNet.instance.GetWorldUID() ||
                    packet.GetPos() != packet.Size() || ((id.Length != 0 || acknowledge) &&
                    !Guid.TryParseExact(id, "N", out _))) { return; }
                // The buyer comes from the peer's own player ZDO, which must be owned by that peer
                // and use the player prefab, never from the packet itself.
                ZDO player = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (player == null || player.GetOwner() != peer.m_uid ||
                    player.GetPrefab() != Game.instance.m_playerPrefab.name.GetStableHashCode()) { return; }
                long buyer = player.GetLong(ZDOVars.s_playerID);
                if (buyer == 0L) { return; }
                // Fetches are limited to one per four seconds per peer (8 × 0.5); acknowledgements
                // are not throttled.
                if (!acknowledge)
                {
                    if (NextFetch.TryGetValue(peer, out float next) && Time.unscaledTime < next) { return; }
                    NextFetch[peer] = Time.unscaledTime + RetrySeconds * .5f;
                }
                ZoneBlueprintStoreActor actor = ZoneBlueprintStoreAccess.ResolveRequesterActor(
                    null, peer.m_uid, buyer);
                ZoneBlueprintStorePurchaseCompleteResponse result = Process(world, actor, id, acknowledge);
                // Acknowledgements return null, so nothing is sent back.
                if (result == null) { return; }
                ZPackage envelope = new ZPackage();
                ZoneBlueprintNetworkPayload.WriteEnvelope(envelope,
                    HomesteadYaml.Serialize(result), result.BlueprintPayload);
                peer.m_rpc.Invoke(ResultRpc, envelope);
            }
            catch (Exception ex) { Log(ex); }
        }

        private static ZoneBlueprintStorePurchaseCompleteResponse Process(
            long world, ZoneBlueprintStoreActor buyer, string id, bool acknowledge)
        {
            if (!buyer.IsValid || string.IsNullOrEmpty(buyer.PlatformId)) { return null; }
            ZoneBlueprintStoreCatalog catalog = ZoneBlueprintStoreDraftRepository.LoadCatalogForEdit();
            // Only paid receipts matching this world, player id and platform id are visible, so a
            // request can neither fetch nor acknowledge another buyer's receipts.
            List<ZonePurchaseReceipt> owned = catalog.PendingDeliveries.Where(r =>
                r.Paid && r.World == world && r.Buyer == buyer.PlayerId &&
                r.Platform == buyer.PlatformId).ToList();
            int ackIndex = owned.FindIndex(r => r.Id == id);
            if (acknowledge)
            {
                // An unknown id removes nothing. A failed save throws, and both callers catch and
                // log it.
                if (ackIndex >= 0)
                {
                    catalog.PendingDeliveries.Remove(owned[ackIndex]);
                    if (!ZoneBlueprintStoreDraftRepository.TrySaveCatalogImmediate(
                            catalog, out string failure)) { throw new IOException(failure); }
                }
                return null;
            }
            ZoneBlueprintStorePurchaseCompleteResponse response =
                new ZoneBlueprintStorePurchaseCompleteResponse { World = world,
                    Buyer = buyer.PlayerId, QueryCursor = id };
            // With no receipts, the reply carries only the cursor, and Receive treats it as an
            // empty result.
            if (owned.Count == 0) { return response; }
            // Takes the receipt after the cursor, wrapping around. With three receipts and the
            // cursor at index 2, (2+1)%3 gives index 0. An acknowledged or empty cursor gives -1,
            // so index 0.
            ZonePurchaseReceipt pending = owned[(ackIndex + 1) % owned.Count];
            response.ReceiptId = pending.Id;
            if (!ZoneBlueprintStoreDraftRepository.TryLoadBlueprintFile(
                    pending.BlueprintFile, out ZoneBlueprintFile file, out string message) ||
                !ZoneBlueprintNetworkPayload.TryCreatePurchasePayload(
                    file, out byte[] payload, out message))
            {
                // A file that cannot be loaded or packed still returns its receipt id, with
                // Success false and the failure message.
                response.Message = message;
                return response;
            }
            response.Success = true;
            response.ListingId = pending.ListingId;
            response.OfferId = pending.OfferId;
            response.Name = pending.Name;
            response.Message = HomesteadLocalization.Text("hs_store_purchase_recovered");
            response.BlueprintPayload = payload;
            return response;
        }

        private static void Receive(ZoneBlueprintStorePurchaseCompleteResponse result)
        {
            if (!ForCurrentPlayer(result)) { return; }
            // Only a reply to the current cursor can pause polling; a reply to an older cursor
            // leaves the timer as it is.
            if (!result.Success && result.ReceiptId.Length == 0)
            {
                // Empty acknowledgements and transient failures must stop fast polling;
                // otherwise an unresolved receipt turns into rejected packet traffic.
                if (result.QueryCursor == _cursor) { _nextCheck = float.PositiveInfinity; }
                return;
            }
            // A receipt id that is not an "N" format GUID is ignored, and the cursor and timer
            // stay unchanged.
            if (!Guid.TryParseExact(result.ReceiptId, "N", out _)) { return; }
            // The cursor is set before the handoff. If the receipt is still pending, the next poll
            // returns the receipt after it; with a single receipt, (0+1)%1 is 0, so the same one
            // comes back.
            ScheduleRetry(result.ReceiptId);
            ZoneBlueprintStoreRpcTransport.HandlePurchasedBlueprint(result);
        }

        private static void Log(Exception ex) => HomesteadPlugin.HomesteadLogger.LogWarning(
            "Could not synchronize an outstanding blueprint purchase: " + ex.Message);
    }
}
