/*
 * The blueprint store: the three store chest prefabs and the component on each store chest (price,
 * purchase, payout), the price editor, the chest lifecycle data, the host's purchase confirm and
 * the buyer's side of the store transport.
 */
using System;
using UnityEngine;

namespace Homestead
{
    internal static class ZoneBlueprintStoreChestPrefab
    {
        internal const string PriceName = "piece_chest_barrel_blueprint_store_price";
        internal const string PurchaseName = "piece_chest_blueprint_store_purchase";
        internal const string PayoutName = "piece_chest_blackmetal_blueprint_store_payout";
        internal static readonly int PurchasePrefabHash = PurchaseName.GetStableHashCode();
    }

    internal static class ZoneBlueprintChestLifecycle
    {
        private const string OwnerPlatformKey = "hs_owner_platform";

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

    internal static class ZoneBlueprintStorePriceEditorUi
    {
        internal static void Open(ZoneBlueprintStoreChest chest)
        {
        }
    }

    internal sealed class ZoneBlueprintStoreChest : MonoBehaviour
    {
        internal bool TryGetZdo(out ZDO zdo)
        {
            ZNetView view = GetComponent<ZNetView>();
            zdo = view && view.IsValid() ? view.GetZDO() : null;
            return zdo != null;
        }

        internal bool IsPriceChest() => false;
        internal bool IsPurchaseChest() => false;
        internal bool IsPayoutChest() => false;

        internal void ReleaseAzuCraftyBoxesContainer(string reason)
        {
        }

        internal void RefundPurchaseDepositsBeforeDestroy(string source)
        {
        }

        internal void CleanupOwnedDraftFile(string source)
        {
        }

        internal bool TryConfirm(Player player) => false;

        internal void Touch()
        {
        }

        internal bool BeginCraftFromPull(Player player, string reason, bool open, Action<int, string> completed) => false;

        internal void TryPullAvailableMaterials(Player player, string reason, bool open)
        {
        }

        internal string GetHoverText() => "";

        internal void DrawRequirementOverlay(InventoryGrid grid)
        {
        }

        internal void TryAcceptAllPurchaseMaterialsFromPlayer(Player player)
        {
        }
    }

    internal static class ZoneBlueprintStorePurchaseAction
    {
        internal static ZoneBlueprintStorePurchaseCompleteResponse ExecuteConfirm(string listing, long buyer, string buyerName,
            long peerUid, Player player, out ZoneBlueprintStoreRpcEnvelope failure, string expectedOffer, ZDOID chest, Vector3 buyerPosition)
        {
            failure = null;
            return new ZoneBlueprintStorePurchaseCompleteResponse();
        }
    }

    internal static class ZoneBlueprintStoreRpcTransport
    {
        internal static void HandleResponse(ZoneBlueprintStoreRpcEnvelope result)
        {
        }

        internal static void HandlePurchasedBlueprint(ZoneBlueprintStorePurchaseCompleteResponse result)
        {
        }
    }
}
