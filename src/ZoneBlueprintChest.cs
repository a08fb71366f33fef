/*
 * Harmony patches that hand vanilla container destruction, interaction, hover text, grid drawing
 * and Stack All over to a blueprint plan anchor or a blueprint store chest when the container's
 * game object carries one. Every patch checks for a plan anchor first and, if it finds one, deals
 * with it and stops; only then does it look for a store chest. A prefix that returns false skips
 * the vanilla method and sets its result itself. Returning true leaves vanilla behaviour in place
 * for ordinary containers.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Homestead.HomesteadPlugin;

namespace Homestead
{
    // WearNTear.Destroy is not guaranteed to pass through ZNetScene.Destroy; run cleanup on both paths.
    internal static class ZoneBlueprintStoreDestroyPatches
    {
        /// <summary>
        /// A plan anchor returns right after its own cleanup, so the store-chest steps never run
        /// for it. For a store chest, three steps run in order: release compatibility state, refund
        /// escrow, then delete the draft. Each step has its own try, so a throw in one does not
        /// skip the next. Errors are logged and not rethrown, so the vanilla destroy still goes
        /// ahead.
        /// </summary>
        private static void CleanupBeforeDestroy(GameObject go, string source)
        {
            // Unity's overloaded bool check also catches objects that are already destroyed, not
            // only real nulls.
            if (!go) return;

            var planAnchor = go.GetComponent<ZoneBlueprintPlanAnchor>();
            if (planAnchor != null)
            {
                try { planAnchor.HandleDestroyPrefix("PlanChest." + source + " prefix"); }
                catch (Exception ex) { HomesteadLogger.LogError($"Failed to clean up blueprint plan anchor before destruction ({source}): {ex}"); }
                return;
            }

            var chest = go.GetComponent<ZoneBlueprintStoreChest>();
            if (chest == null) return;
            try { chest.ReleaseAzuCraftyBoxesContainer("StoreChest." + source); }
            catch (Exception ex) { HomesteadLogger.LogWarning("Failed to release blueprint store compatibility state before destruction (" + source + "): " + ex.Message); }
            try { chest.RefundPurchaseDepositsBeforeDestroy(source); }
            catch (Exception ex) { HomesteadLogger.LogError($"Failed to refund blueprint store purchase escrow before destruction ({source}): {ex}"); }
            try { chest.CleanupOwnedDraftFile(source); }
            catch (Exception ex) { HomesteadLogger.LogWarning("Failed to clean up blueprint store draft before destruction (" + source + "): " + ex.Message); }
        }

        [HarmonyPatch(typeof(WearNTear), "Destroy")]
        private static class WearNTearDestroyPatch
        {
            private static void Prefix(WearNTear __instance)
            {
                CleanupBeforeDestroy(__instance.gameObject, "WearNTear.Destroy");
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Destroy")]
        private static class ZNetSceneDestroyPatch
        {
            private static void Prefix(GameObject go)
            {
                CleanupBeforeDestroy(go, "ZNetScene.Destroy");
            }
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class ZoneBlueprintStoreChestContainerPatch
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Hold interactions and non-player characters get the vanilla behaviour.
            if (hold || !(character is Player player)) return true;
            // A resumed open is let through to vanilla so it actually opens instead of starting
            // another pull.
            if (CraftFromCompat.IsResumingOpen(__instance)) return true;
            // While a pull is in progress, the press is reported as handled but nothing opens, so
            // repeated presses cannot stack pulls.
            if (CraftFromCompat.IsBusy(__instance)) { __result = true; return false; }
            // A blocked container is swallowed unless the pull-on-open path can actually run,
            // which needs CraftFrom to be available and the option enabled.
            if (CraftFromCompat.IsBlocked(__instance) && (!CraftFromCompat.IsAvailable || !BlueprintConfig.AzuCraftyBoxesPullOnOpen)) { __result = true; return false; }

            if (ZoneBlueprintPlanAnchor.TryGetAnchor(__instance, out var anchor))
            {
                // Holding the confirm hotkey while interacting confirms the plan instead of
                // opening the chest.
                if (BlueprintConfig.ChestConfirmHotkey.IsDown())
                {
                    ZoneBlueprintPlanAnchor.NoteConfirmInputFrame();
                    __result = anchor.TryConfirm(player);
                    return false;
                }

                if (BlueprintConfig.AzuCraftyBoxesPullOnOpen)
                {
                    if (CraftFromCompat.IsInstalled)
                    {
                        // Declared but locally unavailable is treated as not installed; avoid a doomed delayed resume path that can miss border updates.
                        if (!CraftFromCompat.IsAvailable) return true;
                        // The open is deferred. The callback asks CraftFromCompat to resume it
                        // only when the pull status succeeded, and a failed pull leaves the chest
                        // closed.
                        anchor.BeginCraftFromPull(player, "open", true, (_, status) =>
                        {
                            if (CraftFromCompat.Succeeded(status)) CraftFromCompat.ResumeOpen(__instance, player, alt);
                        });
                        __result = true;
                        return false;
                    }
                    else
                        anchor.TryPullAvailableMaterials(player, "open", true);
                }
                // This is reached when there was no pull or a synchronous pull; the anchor is
                // touched and then vanilla opens the chest.
                anchor.Touch();
                return true;
            }

            // Containers with neither component keep vanilla interaction.
            if (!__instance.TryGetComponent<ZoneBlueprintStoreChest>(out var chest)) return true;

            if (BlueprintConfig.ChestConfirmHotkey.IsDown())
            {
                __result = chest.TryConfirm(player);
                return false;
            }

            // A price chest never shows its inventory; the interaction opens the price editor
            // instead.
            if (chest.IsPriceChest())
            {
                ZoneBlueprintStorePriceEditorUi.Open(chest);
                chest.Touch();
                __result = true;
                return false;
            }

            // This mirrors the anchor pull logic, but only purchase chests pull materials on open.
            if (chest.IsPurchaseChest() && BlueprintConfig.AzuCraftyBoxesPullOnOpen)
            {
                if (CraftFromCompat.IsInstalled)
                {
                    // Declared but locally unavailable is treated as not installed; avoid a doomed delayed resume path that can miss border updates.
                    if (!CraftFromCompat.IsAvailable) return true;
                    chest.BeginCraftFromPull(player, "open", true, (_, status) =>
                    {
                        if (CraftFromCompat.Succeeded(status)) CraftFromCompat.ResumeOpen(__instance, player, alt);
                    });
                    __result = true;
                    return false;
                }
                else
                    chest.TryPullAvailableMaterials(player, "open", true);
            }
            chest.Touch();
            return true;
        }
    }

    [HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class ZoneBlueprintStoreChestHoverPatch
    {
        private const string MyLittleUiGuid = "shudnal.MyLittleUI";

        /// <summary>
        /// The prefix replaces the vanilla text outright for blueprint containers.
        /// </summary>
        private static bool Prefix(Container __instance, ref string __result)
        {
            if (!TryBuildHoverText(__instance, out var hoverText)) return true;
            __result = hoverText;
            return false;
        }

        /// <summary>
        /// The postfix runs last, after MyLittleUI, and writes the text again so that other
        /// postfixes which rewrite hover text cannot replace it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(MyLittleUiGuid)]
        private static void Postfix(Container __instance, ref string __result)
        {
            if (TryBuildHoverText(__instance, out var hoverText)) __result = hoverText;
        }

        private static bool TryBuildHoverText(Container container, out string hoverText)
        {
            // The out value is empty when false is returned, and callers then leave the result
            // untouched.
            hoverText = "";
            if (ZoneBlueprintPlanAnchor.TryGetAnchor(container, out var anchor))
            {
                hoverText = anchor.GetPlanHoverText();
                return true;
            }
            if (!container.TryGetComponent<ZoneBlueprintStoreChest>(out var chest)) return false;
            hoverText = chest.GetHoverText();
            return true;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class ZoneBlueprintStoreInventoryGridUpdateGuiPatch
    {
        private static void Postfix(InventoryGrid __instance)
        {
            // This runs for every grid update, before the filter below that keeps only the open
            // container's grid.
            ZoneBlueprintChestInventoryScroll.TryKeepContainerGridAtTop(__instance);

            var inventoryGui = InventoryGui.instance;
            // Only the grid of the currently open container gets an overlay; the player's own
            // inventory grid is skipped.
            if (inventoryGui == null || inventoryGui.m_containerGrid != __instance) return;
            if (ZoneBlueprintPlanAnchor.TryGetAnchor(inventoryGui.m_currentContainer, out var anchor))
            {
                anchor.DrawRequirementOverlay(__instance);
                return;
            }
            // Only purchase chests draw requirement overlays; other store chest kinds show the
            // plain grid.
            if (ZoneBlueprintStoreChestPatchHelper.TryGetPurchaseChest(inventoryGui.m_currentContainer, out var chest))
                chest.DrawRequirementOverlay(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnStackAll")]
    internal static class ZoneBlueprintStorePayoutInventoryStackAllPatch
    {
        /// <summary>
        /// This is the GUI Stack All button path. Payout chests reject deposits with a message,
        /// purchase chests accept only their purchase materials, plan anchors accept through their
        /// own logic, and anything else runs the vanilla code.
        /// </summary>
        private static bool Prefix(InventoryGui __instance)
        {
            // Without an inventory GUI or a local player there is nothing to redirect, so vanilla
            // runs.
            if (__instance == null) return true;
            var player = Player.m_localPlayer;
            if (player == null) return true;

            if (ZoneBlueprintPlanAnchor.TryGetAnchor(__instance.m_currentContainer, out var anchor))
            {
                // Vanilla Stack All sets InventoryGui.m_dragItem first. Release that local drag before taking the plan-anchor return path.
                __instance.SetupDragItem(null, null, 1);
                anchor.TryAcceptAllFromPlayer(player);
                return false;
            }
            if (!ZoneBlueprintStoreChestPatchHelper.TryGetStoreChest(__instance.m_currentContainer, out var chest)) return true;
            // Payout chests are withdrawal-only, so the deposit is blocked entirely rather than
            // passed to vanilla.
            if (chest.IsPayoutChest())
            {
                ZoneBlueprintStoreChestPatchHelper.MessagePayoutDepositBlocked();
                return false;
            }
            if (chest.IsPurchaseChest())
            {
                // Vanilla Stack All sets InventoryGui.m_dragItem first. Release that local drag before taking the purchase-material return path.
                __instance.SetupDragItem(null, null, 1);
                // Returning false after this keeps vanilla from moving any other items into the
                // chest.
                chest.TryAcceptAllPurchaseMaterialsFromPlayer(player);
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Container), "StackAll")]
    internal static class ZoneBlueprintStorePayoutContainerStackAllPatch
    {
        /// <summary>
        /// This is the direct Container.StackAll path. It routes the same way as the GUI patch,
        /// except that no drag item is released here.
        /// </summary>
        private static bool Prefix(Container __instance)
        {
            var player = Player.m_localPlayer;
            if (player == null) return true;

            if (ZoneBlueprintPlanAnchor.TryGetAnchor(__instance, out var anchor))
            {
                anchor.TryAcceptAllFromPlayer(player);
                return false;
            }
            if (!ZoneBlueprintStoreChestPatchHelper.TryGetStoreChest(__instance, out var chest)) return true;
            // Payout deposits are refused here too, so this path cannot be used to get around the
            // GUI block.
            if (chest.IsPayoutChest())
            {
                ZoneBlueprintStoreChestPatchHelper.MessagePayoutDepositBlocked();
                return false;
            }
            if (chest.IsPurchaseChest())
            {
                chest.TryAcceptAllPurchaseMaterialsFromPlayer(player);
                return false;
            }
            // Other store chest kinds fall through to vanilla stacking.
            return true;
        }
    }
}
