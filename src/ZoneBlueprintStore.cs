/*
 * The blueprint store: the three store chest prefabs and the component on each store chest (price,
 * purchase, payout), the price editor, the chest lifecycle data, the host's purchase confirm and
 * the buyer's side of the store transport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Homestead
{
    /// <summary>
    /// Registers the three store chests, copies of the wood chest that carry the store chest
    /// component, with the game's scene as the scene wakes.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZoneBlueprintStoreChestPrefab
    {
        internal const string PriceName = "piece_chest_barrel_blueprint_store_price";
        internal const string PurchaseName = "piece_chest_blueprint_store_purchase";
        internal const string PayoutName = "piece_chest_blackmetal_blueprint_store_payout";
        internal static readonly int PricePrefabHash = PriceName.GetStableHashCode();
        internal static readonly int PurchasePrefabHash = PurchaseName.GetStableHashCode();
        internal static readonly int PayoutPrefabHash = PayoutName.GetStableHashCode();

        private static void Postfix(ZNetScene __instance)
        {
            GameObject source = __instance.GetPrefab("piece_chest_wood");
            if (!source) return;
            foreach (string name in new[] { PriceName, PurchaseName, PayoutName })
            {
                if (__instance.GetPrefab(name)) continue;
                GameObject prefab = UnityEngine.Object.Instantiate(source, source.transform.parent);
                prefab.name = name;
                prefab.AddComponent<ZoneBlueprintStoreChest>();
                __instance.AddPrefab(prefab);
            }
        }
    }

    internal static class ZoneBlueprintChestLifecycle
    {
        internal const string OwnerPlatformKey = "hs_owner_platform";

        /// <summary>The platform id of the player who placed the chest, as the chest recorded it.</summary>
        internal static string GetOwnerPlatformId(ZDO zdo) => zdo?.GetString(OwnerPlatformKey, "") ?? "";
    }

    internal static class ZoneBlueprintStoreChestPatchHelper
    {
        internal static bool TryGetStoreChest(Container container, out ZoneBlueprintStoreChest chest)
        {
            chest = container ? container.GetComponent<ZoneBlueprintStoreChest>() : null;
            return chest;
        }

        internal static bool TryGetPurchaseChest(Container container, out ZoneBlueprintStoreChest chest) =>
            TryGetStoreChest(container, out chest) && chest.IsPurchaseChest();

        internal static void MessagePayoutDepositBlocked()
        {
            if (Player.m_localPlayer) Player.m_localPlayer.Message(HomesteadLocalization.Text("hs_store_payout_deposit_blocked"));
        }
    }

    /// <summary>
    /// The price editor of a price chest. The stand-in game has no window toolkit, so the window
    /// is the console: Open lists the seller's blueprints and "hs_price <blueprint> <item>:<amount>..."
    /// sets the open chest's offer.
    /// </summary>
    internal static class ZoneBlueprintStorePriceEditorUi
    {
        private static ZoneBlueprintStoreChest _chest;

        internal static void Open(ZoneBlueprintStoreChest chest)
        {
            _chest = chest;
            if (!Terminal.commands.ContainsKey("hs_price"))
                new Terminal.ConsoleCommand("hs_price", "hs_price <blueprint> <item>:<amount>...: price the open price chest", args =>
                    args.Context.AddString(Save(args.Args.Skip(1).FirstOrDefault() ?? "", args.Args.Skip(2).ToArray())));
            string[] blueprints = Directory.Exists(ZoneBlueprintCommands.BlueprintFolder)
                ? Directory.GetFiles(ZoneBlueprintCommands.BlueprintFolder, "*.yaml").Select(Path.GetFileNameWithoutExtension).ToArray()
                : Array.Empty<string>();
            Terminal.instance.AddString("Price editor. Your blueprints: " + string.Join(", ", blueprints)
                + ". Set the price with: hs_price <blueprint> <item>:<amount>...");
        }

        private static string Save(string blueprint, string[] price)
        {
            if (!_chest || !_chest.IsPriceChest()) return "No price chest is open.";
            var amounts = new Dictionary<string, int>();
            foreach (string[] part in price.Select(item => item.Split(':')))
                if (part.Length != 2 || !int.TryParse(part[1], out int amount) || amount <= 0) return "Write the price as <item>:<amount>.";
                else amounts[part[0]] = amount;
            return _chest.TrySetOffer(blueprint, amounts, out string message) ? "Priced " + blueprint : message;
        }
    }

    /// <summary>
    /// A store chest. A price chest offers one of its owner's blueprints at a price; a purchase
    /// chest takes the listing of the nearest price chest and holds what its buyer pays until the
    /// purchase is confirmed; a payout chest receives the payments of its owner's listings.
    /// </summary>
    internal sealed class ZoneBlueprintStoreChest : MonoBehaviour
    {
        private const float ListingRange = 10f;
        private ZNetView _view;
        private Container _container;
        private GameObject _preview;
        private string _previewFile = "";

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _container = GetComponent<Container>();
            Player player = Player.m_localPlayer;
            if (!TryGetZdo(out ZDO zdo) || !_view.IsOwner() || !player || ZoneBlueprintChestLifecycle.GetOwnerPlatformId(zdo).Length != 0) return;
            zdo.Set(ZoneBlueprintChestLifecycle.OwnerPlatformKey, ZoneBlueprintStoreAccess.ResolveRequesterPlatformId(player, 0L, player.GetPlayerID()));
            if (IsPurchaseChest()) { zdo.Set("hs_store_mode", "buy"); zdo.Set("hs_store_buyer", player.GetPlayerID()); }
        }

        private void Update()
        {
            if (!TryGetZdo(out ZDO zdo)) return;
            if (IsPurchaseChest() && _view.IsOwner() && zdo.GetString("hs_store_listing").Length == 0) AdoptNearestListing(zdo);
            string file = zdo.GetString("hs_store_blueprint_file");
            if (file != _previewFile) ShowPreview(file);
        }

        /// <summary>
        /// The listed blueprint's ghost stands at the chest; it is made as a moving preview and
        /// locked once it stands there. A chest whose store copy is not on this side shows none.
        /// </summary>
        private void ShowPreview(string file)
        {
            if (_preview) Destroy(_preview);
            _previewFile = file;
            if (file.Length == 0 || !ZoneBlueprintStoreDraftRepository.TryLoadBlueprintFile(file, out ZoneBlueprintFile blueprint, out _)) return;
            _preview = ZoneBlueprintPlanPreview.CreateStorePreview(blueprint, "HomesteadStorePreview", true);
            _preview.transform.SetParent(transform, false);
            _preview.GetComponent<ZoneBlueprintPlanPreview>().LockStorePreview();
        }

        private void OnDestroy()
        {
            if (_preview) Destroy(_preview);
        }

        internal bool TryGetZdo(out ZDO zdo)
        {
            zdo = _view && _view.IsValid() ? _view.GetZDO() : null;
            return zdo != null;
        }

        private int Prefab => TryGetZdo(out ZDO zdo) ? zdo.GetPrefab() : 0;
        internal bool IsPriceChest() => Prefab == ZoneBlueprintStoreChestPrefab.PricePrefabHash;
        internal bool IsPurchaseChest() => Prefab == ZoneBlueprintStoreChestPrefab.PurchasePrefabHash;
        internal bool IsPayoutChest() => Prefab == ZoneBlueprintStoreChestPrefab.PayoutPrefabHash;

        internal static Dictionary<string, int> ReadAmounts(ZDO zdo, string key)
        {
            string yaml = zdo.GetString(key);
            return yaml.Length == 0 ? new Dictionary<string, int>() : HomesteadYaml.Deserialize<Dictionary<string, int>>(yaml) ?? new Dictionary<string, int>();
        }

        /// <summary>The price less what the buyer has paid; nothing once the purchase is confirmed.</summary>
        private List<ZoneBlueprintRequirement> Missing()
        {
            if (!TryGetZdo(out ZDO zdo) || zdo.GetBool("hs_store_confirmed")) return new List<ZoneBlueprintRequirement>();
            Dictionary<string, int> paid = ReadAmounts(zdo, "hs_store_paid");
            return ReadAmounts(zdo, "hs_store_price_payload").Select(price => new ZoneBlueprintRequirement { PrefabName = price.Key,
                Amount = price.Value - (paid.TryGetValue(price.Key, out int amount) ? amount : 0) }).Where(r => r.Amount > 0).ToList();
        }

        /// <summary>The seller's offer: the blueprint is copied to the store and the listing saved as a draft.</summary>
        internal bool TrySetOffer(string blueprint, Dictionary<string, int> price, out string message)
        {
            message = "";
            if (!TryGetZdo(out ZDO zdo) || !_view.IsOwner()) { message = "Only the chest's owner can price it."; return false; }
            if (price.Count == 0 || !ZoneBlueprintCommands.TryLoad(blueprint, out ZoneBlueprintFile file, out _)) { message = "No blueprint named " + blueprint + " or no price."; return false; }
            string listing = zdo.GetString("hs_store_listing");
            if (listing.Length == 0) listing = Guid.NewGuid().ToString("N");
            string priceYaml = HomesteadYaml.Serialize(price);
            string storedFile = listing + ".yaml", blueprintYaml = HomesteadYaml.Serialize(file);
            if (!ZoneBlueprintStoreDraftRepository.TrySaveDraft(listing, storedFile, file.Name, blueprintYaml, priceYaml, out message)) return false;
            zdo.Set("hs_store_listing", listing);
            zdo.Set("hs_store_offer", Guid.NewGuid().ToString("N"));
            zdo.Set("hs_store_blueprint_name", blueprint);
            zdo.Set("hs_store_blueprint_file", storedFile);
            zdo.Set("hs_store_price_payload", priceYaml);
            zdo.Set("hs_store_blueprint_payload", blueprintYaml);
            return true;
        }

        private void AdoptNearestListing(ZDO zdo)
        {
            ZDO price = ZDOMan.instance.Objects.Where(o => o.GetPrefab() == ZoneBlueprintStoreChestPrefab.PricePrefabHash
                    && o.GetString("hs_store_listing").Length != 0 && (o.GetPosition() - zdo.GetPosition()).sqrMagnitude <= ListingRange * ListingRange)
                .OrderBy(o => (o.GetPosition() - zdo.GetPosition()).sqrMagnitude).FirstOrDefault();
            if (price == null) return;
            foreach (string key in new[] { "hs_store_listing", "hs_store_offer", "hs_store_blueprint_name", "hs_store_blueprint_file", "hs_store_price_payload" })
                zdo.Set(key, price.GetString(key));
        }

        internal void ReleaseAzuCraftyBoxesContainer(string reason) => CraftFromCompat.Cancel(this);

        /// <summary>What an unconfirmed purchase holds goes back to its buyer, or drops at the chest.</summary>
        internal void RefundPurchaseDepositsBeforeDestroy(string source)
        {
            if (!IsPurchaseChest() || !TryGetZdo(out ZDO zdo) || !_view.IsOwner() || zdo.GetBool("hs_store_confirmed")) return;
            Dictionary<string, int> paid = ReadAmounts(zdo, "hs_store_paid");
            zdo.Set("hs_store_paid", "");
            Player buyer = Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == zdo.GetLong("hs_store_buyer") ? Player.m_localPlayer : null;
            foreach (var item in paid)
            {
                GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item.Key) : null;
                if (!prefab) continue;
                ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_stack = item.Value;
                if (buyer && buyer.GetInventory().AddItem(data)) continue;
                ItemDrop drop = UnityEngine.Object.Instantiate(prefab, transform.position, Quaternion.identity).GetComponent<ItemDrop>();
                drop.m_itemData.m_stack = data.m_stack;
            }
        }

        internal void CleanupOwnedDraftFile(string source)
        {
            if (IsPriceChest() && TryGetZdo(out ZDO zdo) && _view.IsOwner()) ZoneBlueprintStoreDraftRepository.DeleteDraft(zdo.GetString("hs_store_listing"));
        }

        /// <summary>On a client the host confirms through the hand-off; the host confirms at once.</summary>
        internal bool TryConfirm(Player player)
        {
            if (!IsPurchaseChest() || !TryGetZdo(out ZDO zdo)) return false;
            if (ZNet.instance && !ZNet.instance.IsServer()) return ZoneBlueprintPurchaseHandoff.Begin(this, player);
            ZoneBlueprintStorePurchaseCompleteResponse result = ZoneBlueprintStorePurchaseAction.ExecuteConfirm(zdo.GetString("hs_store_listing"),
                player.GetPlayerID(), player.GetPlayerName(), 0L, player, out ZoneBlueprintStoreRpcEnvelope failure,
                zdo.GetString("hs_store_offer"), zdo.m_uid, player.transform.position);
            ZoneBlueprintStoreRpcTransport.HandleResponse(failure ?? ZoneBlueprintStoreDtos.Status("confirm", result.Success, result.Message));
            return failure == null && result.Success;
        }

        internal void Touch()
        {
            if (_container.GetInventory().NrOfItems() != 0 && IsPurchaseChest()) TryAcceptAllPurchaseMaterialsFromPlayer(Player.m_localPlayer);
        }

        internal bool BeginCraftFromPull(Player player, string reason, bool open, Action<int, string> completed) =>
            CraftFromCompat.Begin(this, player, Missing, () => TryGetZdo(out ZDO zdo) && !zdo.GetBool("hs_store_confirmed"), Pay, () => { }, completed);

        internal void TryPullAvailableMaterials(Player player, string reason, bool open) => TryAcceptAllPurchaseMaterialsFromPlayer(player);

        /// <summary>Adds the materials to what is paid for the purchase.</summary>
        private bool Pay(KeyValuePair<string, int>[] items)
        {
            if (!TryGetZdo(out ZDO zdo) || !_view.IsOwner() || zdo.GetBool("hs_store_confirmed")) return false;
            Dictionary<string, int> paid = ReadAmounts(zdo, "hs_store_paid");
            foreach (var item in items) paid[item.Key] = (paid.TryGetValue(item.Key, out int held) ? held : 0) + item.Value;
            zdo.Set("hs_store_paid", HomesteadYaml.Serialize(paid));
            return true;
        }

        /// <summary>
        /// Takes from the buyer only what the price still misses, and from the chest's inventory
        /// what was put in by hand, so the chest stays empty and the payment is held apart.
        /// </summary>
        internal void TryAcceptAllPurchaseMaterialsFromPlayer(Player player)
        {
            if (!player || !TryGetZdo(out ZDO zdo) || !_view.IsOwner() || zdo.GetLong("hs_store_buyer") != player.GetPlayerID()) return;
            var payment = new List<KeyValuePair<string, int>>();
            foreach (ZoneBlueprintRequirement requirement in Missing())
            {
                int left = requirement.Amount;
                foreach (Inventory inventory in new[] { _container.GetInventory(), player.GetInventory() })
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
                    {
                        if (left <= 0 || !ZoneBlueprintPlanAnchor.CanTake(player, item, requirement.PrefabName)) continue;
                        int taken = Math.Min(left, item.m_stack);
                        inventory.RemoveItem(item, taken);
                        left -= taken;
                        payment.Add(new KeyValuePair<string, int>(requirement.PrefabName, taken));
                    }
            }
            if (payment.Count > 0) Pay(payment.ToArray());
        }

        internal string GetHoverText()
        {
            if (!TryGetZdo(out ZDO zdo)) return _container.m_name;
            string blueprint = zdo.GetString("hs_store_blueprint_name");
            var price = ReadAmounts(zdo, "hs_store_price_payload").Select(p => new ZoneBlueprintRequirement { PrefabName = p.Key, Amount = p.Value });
            if (IsPayoutChest()) return HomesteadLocalization.Text("hs_store_payout") + "\n[E] Open";
            if (blueprint.Length == 0) return HomesteadLocalization.Text(IsPriceChest() ? "hs_store_unpriced" : "hs_store_no_listing") + (IsPriceChest() ? "\n[E] Set price" : "");
            string text = blueprint + "\n" + HomesteadLocalization.Text("hs_store_price") + " " + ZoneBlueprintPlanAnchor.Describe(price);
            if (IsPriceChest()) return text + "\n[E] Set price";
            List<ZoneBlueprintRequirement> missing = Missing();
            return text + "\n" + (zdo.GetBool("hs_store_confirmed") ? HomesteadLocalization.Text("hs_store_purchase_confirmed")
                : missing.Count == 0 ? HomesteadLocalization.Text("hs_store_paid")
                : HomesteadLocalization.Text("hs_plan_missing") + " " + ZoneBlueprintPlanAnchor.Describe(missing))
                + $"\n[E] Open\n[{BlueprintConfig.ChestConfirmHotkey} + E] Confirm";
        }

        internal void DrawRequirementOverlay(InventoryGrid grid)
        {
            grid.m_slotLabels.Clear();
            int slot = _container.GetInventory().NrOfItems();
            foreach (ZoneBlueprintRequirement requirement in Missing()) grid.m_slotLabels[slot++] = requirement.PrefabName + " x" + requirement.Amount;
        }
    }

    internal static class ZoneBlueprintStorePurchaseAction
    {
        /// <summary>
        /// Confirms a paid purchase on the host: the listing and offer must be unchanged and the
        /// price paid in full. The payment moves to the seller's payout chest, the chest is marked
        /// confirmed and a paid receipt for the buyer is saved in the catalog.
        /// </summary>
        internal static ZoneBlueprintStorePurchaseCompleteResponse ExecuteConfirm(string listing, long buyer, string buyerName,
            long peerUid, Player player, out ZoneBlueprintStoreRpcEnvelope failure, string expectedOffer, ZDOID chest, Vector3 buyerPosition)
        {
            failure = null;
            var response = new ZoneBlueprintStorePurchaseCompleteResponse { World = ZNet.instance.GetWorldUID(), Buyer = buyer };
            ZDO purchase = ZDOMan.instance.GetZDO(chest);
            ZDO price = ZDOMan.instance.Objects.FirstOrDefault(o => o.GetPrefab() == ZoneBlueprintStoreChestPrefab.PricePrefabHash
                && listing.Length != 0 && o.GetString("hs_store_listing") == listing);
            string key = purchase == null || price == null || purchase.GetBool("hs_store_confirmed") || purchase.GetLong("hs_store_buyer") != buyer
                || purchase.GetString("hs_store_listing") != listing || price.GetString("hs_store_offer") != expectedOffer
                || purchase.GetString("hs_store_offer") != expectedOffer ? "hs_store_offer_changed" : "";
            Dictionary<string, int> paid = purchase == null ? null : ZoneBlueprintStoreChest.ReadAmounts(purchase, "hs_store_paid");
            if (key.Length == 0 && ZoneBlueprintStoreChest.ReadAmounts(price, "hs_store_price_payload")
                    .Any(item => !paid.TryGetValue(item.Key, out int amount) || amount < item.Value)) key = "hs_store_unpaid";
            ZDO payout = key.Length != 0 ? null : ZDOMan.instance.Objects.FirstOrDefault(o => o.GetPrefab() == ZoneBlueprintStoreChestPrefab.PayoutPrefabHash
                && ZoneBlueprintChestLifecycle.GetOwnerPlatformId(o) == ZoneBlueprintChestLifecycle.GetOwnerPlatformId(price));
            Container payoutChest = payout == null ? null : ZNetScene.instance.FindInstance(payout)?.GetComponent<Container>();
            if (key.Length == 0 && !payoutChest) key = "hs_store_no_payout";
            var receipt = new ZonePurchaseReceipt { Paid = true, World = response.World, Buyer = buyer,
                Platform = ZoneBlueprintStoreAccess.ResolveRequesterPlatformId(player, peerUid, buyer),
                BlueprintFile = price?.GetString("hs_store_blueprint_file") ?? "", ListingId = listing, OfferId = expectedOffer,
                Name = price?.GetString("hs_store_blueprint_name") ?? "" };
            var result = ZoneBlueprintStoreDtos.Status("confirm", true, HomesteadLocalization.Text("hs_store_purchase_confirmed"));
            // Only a buyer who can receive the bought blueprint is confirmed, and a hand-off from a
            // client must be able to answer, before anything changes.
            if (key.Length == 0 && !ZoneBlueprintPurchaseDelivery.CanRecover(peerUid)) key = "hs_blueprint_confirmation_incomplete";
            if (key.Length == 0 && peerUid != 0L && !ZoneBlueprintPurchaseHandoff.CanDeliverOutcome(result)) key = "hs_blueprint_confirmation_incomplete";
            // The listed blueprint travels with the price chest; the host keeps it for the receipt.
            string payload = price?.GetString("hs_store_blueprint_payload") ?? "";
            try { if (key.Length == 0 && payload.Length != 0) ZoneBlueprintStoreDraftRepository.SaveBlueprintFile(receipt.BlueprintFile, payload); }
            catch (Exception) { key = "hs_blueprint_confirmation_incomplete"; }
            ZoneBlueprintStoreCatalog catalog = key.Length == 0 ? ZoneBlueprintStoreDraftRepository.LoadCatalogForEdit() : null;
            catalog?.PendingDeliveries.Add(receipt);
            if (key.Length != 0 || !ZoneBlueprintStoreDraftRepository.TrySaveCatalogImmediate(catalog, out _))
            {
                failure = ZoneBlueprintStoreDtos.Fail("confirm", HomesteadLocalization.Text(key.Length != 0 ? key : "hs_blueprint_confirmation_incomplete"));
                response.Message = failure.Message;
                return response;
            }
            // A container saves its items only on its owner, so the host holds the payout chest first.
            payout.SetOwner(ZNet.GetUID());
            foreach (var item in paid)
            {
                ItemDrop.ItemData data = ObjectDB.instance.GetItemPrefab(item.Key).GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_stack = item.Value;
                payoutChest.GetInventory().AddItem(data);
            }
            purchase.Set("hs_store_paid", "");
            purchase.Set("hs_store_confirmed", true);
            HomesteadPlugin.HomesteadLogger.LogInfo($"{buyerName} bought {receipt.Name} (receipt {receipt.Id}).");
            response.Success = true;
            response.Message = result.Message;
            response.ReceiptId = receipt.Id;
            response.ListingId = listing;
            response.OfferId = expectedOffer;
            response.Name = receipt.Name;
            return response;
        }
    }

    internal static class ZoneBlueprintStoreRpcTransport
    {
        /// <summary>Tells the buyer how the confirm ended.</summary>
        internal static void HandleResponse(ZoneBlueprintStoreRpcEnvelope result)
        {
            if (Player.m_localPlayer) Player.m_localPlayer.Message(result.Message);
            // A bought blueprint waits as a paid receipt; polling starts over to fetch it.
            if (result.Success) ZoneBlueprintPurchaseDelivery.Reset();
        }

        /// <summary>
        /// Saves a delivered blueprint in the buyer's blueprints folder under its name and
        /// acknowledges it; what cannot be saved stays pending and is fetched again.
        /// </summary>
        internal static void HandlePurchasedBlueprint(ZoneBlueprintStorePurchaseCompleteResponse result)
        {
            if (Player.m_localPlayer && result.Message.Length != 0) Player.m_localPlayer.Message(result.Message);
            string name = Path.GetFileName(result.Name ?? "");
            try
            {
                if (!result.Success || name.Length == 0 || result.BlueprintPayload == null || result.BlueprintPayload.Length == 0
                    || HomesteadYaml.Deserialize<ZoneBlueprintFile>(System.Text.Encoding.UTF8.GetString(result.BlueprintPayload)) == null)
                    throw new InvalidDataException("The purchased blueprint arrived empty.");
                Directory.CreateDirectory(ZoneBlueprintCommands.BlueprintFolder);
                File.WriteAllBytes(Path.Combine(ZoneBlueprintCommands.BlueprintFolder, name + ".yaml"), result.BlueprintPayload);
            }
            catch (Exception ex)
            {
                HomesteadPlugin.HomesteadLogger.LogWarning("Could not save the purchased blueprint " + name + ": " + ex.Message);
                ZoneBlueprintPurchaseDelivery.ScheduleRetry(result.ReceiptId);
                return;
            }
            ZoneBlueprintPurchaseDelivery.Saved(result);
        }
    }
}
