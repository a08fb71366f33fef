/*
 * The blueprint store's data: the YAML DTOs that travel between host and buyer, the catalog of
 * paid but undelivered receipts and its repository on disk, the requester's identity, and the
 * envelope that carries YAML text and blueprint bytes in one package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using YamlDotNet.Serialization;

namespace Homestead
{
    internal sealed class ZoneBlueprintStorePurchaseCompleteResponse
    {
        public long World { get; set; }
        public long Buyer { get; set; }
        public string QueryCursor { get; set; } = "";
        public string ReceiptId { get; set; } = "";
        public bool Success { get; set; }
        public string ListingId { get; set; } = "";
        public string OfferId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Message { get; set; } = "";
        // Travels beside the YAML in the envelope, never inside it.
        [YamlIgnore] public byte[] BlueprintPayload { get; set; }
    }

    /// <summary>
    /// A reply that carries only an action name, a success flag and a message;
    /// ZoneBlueprintStoreDtos.Fail and Status build it, and BlueprintPayload travels outside the
    /// YAML just as in the purchase response.
    /// </summary>
    internal sealed class ZoneBlueprintStoreRpcEnvelope
    {
        public string Action { get; set; } = "";
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        [YamlIgnore] public byte[] BlueprintPayload { get; set; }
    }

    internal static class ZoneBlueprintStoreDtos
    {
        internal static ZoneBlueprintStoreRpcEnvelope Fail(string action, string message) => Status(action, false, message);

        /// <summary>
        /// A null message is stored as "", so an envelope built here never carries a null Message.
        /// </summary>
        internal static ZoneBlueprintStoreRpcEnvelope Status(string action, bool success, string message) =>
            new ZoneBlueprintStoreRpcEnvelope { Action = action, Success = success, Message = message ?? "" };
    }

    internal sealed class ZonePurchaseReceipt
    {
        /// <summary>
        /// Each new receipt gets a fresh 32 hex digit id with no hyphens, since the "N" format
        /// drops them. A receipt read back from YAML takes its stored Id when the key is present,
        /// because the setter runs after this initializer.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public bool Paid { get; set; }
        public long World { get; set; }
        public long Buyer { get; set; }
        public string Platform { get; set; } = "";
        public string BlueprintFile { get; set; } = "";
        public string ListingId { get; set; } = "";
        public string OfferId { get; set; } = "";
        public string Name { get; set; } = "";
    }

    internal sealed class ZoneBlueprintStoreCatalog
    {
        /// <summary>
        /// The list starts empty, so a catalog made with new, including the fallback in
        /// LoadCatalogForEdit, can be added to at once.
        /// </summary>
        public List<ZonePurchaseReceipt> PendingDeliveries { get; set; } = new List<ZonePurchaseReceipt>();
    }

    /// <summary>
    /// Who asks: the player id and the platform id of the player's account. IsValid is false when
    /// either is unknown.
    /// </summary>
    internal readonly struct ZoneBlueprintStoreActor
    {
        /// <summary>
        /// A null platform id is kept as "", so IsValid treats it as unknown through its Length
        /// check.
        /// </summary>
        internal ZoneBlueprintStoreActor(long playerId, string platformId) { PlayerId = playerId; PlatformId = platformId ?? ""; }
        internal long PlayerId { get; }
        internal string PlatformId { get; }
        internal bool IsValid => PlayerId != 0L && PlatformId.Length != 0;
    }

    internal static class ZoneBlueprintStoreAccess
    {
        /// <summary>
        /// The actor is invalid whenever the platform lookup returns "", so a zero player id or a
        /// peer that is no longer connected both give IsValid false.
        /// </summary>
        internal static ZoneBlueprintStoreActor ResolveRequesterActor(Player player, long peerUid, long playerId) =>
            new ZoneBlueprintStoreActor(playerId, ResolveRequesterPlatformId(player, peerUid, playerId));

        /// <summary>
        /// The account of the local player (peer 0) or of a connected peer; "" when the peer is
        /// gone or the player id is unknown.
        /// </summary>
        internal static string ResolveRequesterPlatformId(Player player, long peerUid, long playerId)
        {
            // A zero player id means no player, and that check comes before any peer lookup.
            if (playerId == 0L) return "";
            // Peer 0 skips the lookup and counts as local. Any other peer must still be found
            // through ZNet.instance, and if ZNet.instance is missing the result is "".
            if (peerUid != 0L && (!ZNet.instance || ZNet.instance.GetPeer(peerUid) == null)) return "";
            // The platform id is built from the player id alone, so player 42 gives "Player_42".
            return "Player_" + playerId;
        }
    }

    internal static class ZoneBlueprintStoreDraftRepository
    {
        /// <summary>
        /// Everything the store writes sits under the config path, in Homestead/store, with drafts
        /// in a drafts subfolder.
        /// </summary>
        internal static string StoreFolder => Path.Combine(Paths.ConfigPath, "Homestead", "store");
        private static string CatalogPath => Path.Combine(StoreFolder, "catalog.yaml");

        /// <summary>The saved catalog, or an empty one when there is none yet.</summary>
        internal static ZoneBlueprintStoreCatalog LoadCatalogForEdit()
        {
            if (!File.Exists(CatalogPath)) return new ZoneBlueprintStoreCatalog();
            // If the file parses to null, an empty catalog is returned. Read and parse errors are
            // not caught here and reach the caller.
            return HomesteadYaml.Deserialize<ZoneBlueprintStoreCatalog>(File.ReadAllText(CatalogPath)) ?? new ZoneBlueprintStoreCatalog();
        }

        internal static bool TrySaveCatalogImmediate(ZoneBlueprintStoreCatalog catalog, out string failure)
        {
            try
            {
                Directory.CreateDirectory(StoreFolder);
                // The new YAML is written in full to catalog.yaml.tmp first, so the old catalog is
                // replaced only after serializing and writing have succeeded.
                string temporary = CatalogPath + ".tmp";
                File.WriteAllText(temporary, HomesteadYaml.Serialize(catalog));
                // The old file is deleted first because File.Move throws when the destination
                // already exists.
                if (File.Exists(CatalogPath)) File.Delete(CatalogPath);
                File.Move(temporary, CatalogPath);
                failure = "";
                return true;
            }
            catch (Exception ex)
            {
                // The failure text is set on both paths, so callers can show it without a null
                // check.
                failure = "Could not save the blueprint store catalog: " + ex.Message;
                return false;
            }
        }

        /// <summary>Copies the blueprint into the store and writes the listing's draft.</summary>
        internal static bool TrySaveDraft(string listing, string storedFile, string name, string blueprintYaml, string price, out string failure)
        {
            try
            {
                // The blueprint file is written before the draft, so if the draft write fails the
                // copied blueprint stays in the store.
                SaveBlueprintFile(storedFile, blueprintYaml);
                Directory.CreateDirectory(Path.Combine(StoreFolder, "drafts"));
                // The draft is a flat map of four strings, with the price kept as text just as it
                // was passed in.
                File.WriteAllText(DraftPath(listing), HomesteadYaml.Serialize(new Dictionary<string, string>
                    { ["Listing"] = listing, ["Blueprint"] = name, ["File"] = storedFile, ["Price"] = price }));
                failure = "";
                return true;
            }
            catch (Exception ex)
            {
                failure = "Could not save the store draft: " + ex.Message;
                return false;
            }
        }

        /// <summary>Writes a blueprint's YAML into the store under the stored file's name.</summary>
        internal static void SaveBlueprintFile(string storedFile, string blueprintYaml)
        {
            Directory.CreateDirectory(StoreFolder);
            // Path.GetFileName drops any folders, so "plans/house.yaml" is written as
            // store/house.yaml directly in the store folder.
            File.WriteAllText(Path.Combine(StoreFolder, Path.GetFileName(storedFile)), blueprintYaml);
        }

        internal static void DeleteDraft(string listing)
        {
            // An empty listing is skipped, since DraftPath("") would point at drafts/.yaml.
            if (listing.Length != 0 && File.Exists(DraftPath(listing))) File.Delete(DraftPath(listing));
        }

        /// <summary>
        /// Only the last path segment of the listing is used, so listing "a/b" maps to
        /// drafts/b.yaml.
        /// </summary>
        internal static string DraftPath(string listing) => Path.Combine(StoreFolder, "drafts", Path.GetFileName(listing) + ".yaml");

        internal static bool TryLoadBlueprintFile(string file, out ZoneBlueprintFile blueprint, out string message)
        {
            blueprint = null;
            // A null or blank name yields an empty path, which is then reported as a missing file.
            // Otherwise the name is looked up directly in the store folder, as SaveBlueprintFile
            // writes it.
            string path = string.IsNullOrWhiteSpace(file) ? "" : Path.Combine(StoreFolder, Path.GetFileName(file));
            if (path.Length == 0 || !File.Exists(path)) { message = "The purchased blueprint file is missing."; return false; }
            try { blueprint = HomesteadYaml.Deserialize<ZoneBlueprintFile>(File.ReadAllText(path)); }
            catch (Exception ex) { message = "The purchased blueprint file is unreadable: " + ex.Message; return false; }
            message = "";
            // If the YAML parses to null, this returns false with an empty message.
            return blueprint != null;
        }
    }

    internal static class ZoneBlueprintNetworkPayload
    {
        /// <summary>
        /// 16 MiB, that is 16,777,216 bytes, counted on the UTF-8 bytes of the serialized blueprint
        /// rather than its characters.
        /// </summary>
        private const int MaxPayloadBytes = 16 * 1024 * 1024;
        private const int IngressRequests = 16;
        private const float IngressWindowSeconds = 8f;
        /// <summary>
        /// Holds, per peer uid, the start time and count of that peer's current request window. It
        /// is static, so every call shares it.
        /// </summary>
        private static readonly Dictionary<long, (float Start, int Count)> Ingress = new Dictionary<long, (float, int)>();

        internal static void WriteEnvelope(ZPackage envelope, string yaml, byte[] payload)
        {
            // The YAML string must come before the bytes, because ReadEnvelope reads in the same
            // order. A null payload is written as an empty array.
            envelope.Write(yaml);
            envelope.Write(payload ?? Array.Empty<byte>());
        }

        internal static string ReadEnvelope(ZPackage packet, out byte[] payload)
        {
            string yaml = packet.ReadString();
            payload = packet.ReadByteArray();
            return yaml;
        }

        internal static bool TryCreatePurchasePayload(ZoneBlueprintFile file, out byte[] payload, out string message)
        {
            payload = file == null ? null : Encoding.UTF8.GetBytes(HomesteadYaml.Serialize(file));
            // A null file gives "empty". Otherwise the size is checked, so a payload of exactly
            // 16,777,216 bytes passes and one byte more fails. Success means the message is "".
            message = payload == null ? "The purchased blueprint is empty." : payload.Length > MaxPayloadBytes ? "The purchased blueprint is too large to send." : "";
            return message.Length == 0;
        }

        /// <summary>At most 16 requests per peer in any 8 second window.</summary>
        internal static bool TryReserveIngress(long peerUid, out string failure)
        {
            // Unscaled time keeps the window length independent of the game's time scale.
            float now = UnityEngine.Time.unscaledTime;
            // A window starts at the first request after the previous one expired. For example, a
            // first request at t=3 opens (3, 0), and a request at t=11 or later opens a new one.
            if (!Ingress.TryGetValue(peerUid, out var window) || now - window.Start >= IngressWindowSeconds) window = (now, 0);
            // Rejected requests do not raise the count. Because the window is fixed rather than
            // sliding, 16 requests just before it ends and 16 just after can arrive close
            // together.
            if (window.Count >= IngressRequests) { failure = "Too many requests from this peer."; return false; }
            Ingress[peerUid] = (window.Start, window.Count + 1);
            failure = "";
            return true;
        }
    }
}
