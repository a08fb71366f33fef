/*
 * Lets the CraftFrom add-on, when installed, fill blueprint plan and store purchase chests with
 * missing materials from the player's inventory. Initialize looks up the CraftFrom API by
 * reflection, checks its contract version and method signatures, registers a container policy, and
 * keeps delegates to the deposit, trust, plain-item and handoff entry points. If any step fails,
 * the integration is switched off. Begin starts one deposit per container and tracks it in
 * PendingRequests until its completion callback, Cancel or Reset ends it. Shutdown tears down the
 * policy and every delegate.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Homestead
{
    internal static class CraftFromCompat
    {
        internal const string PluginGuid = "zenritor.CraftFrom";

        /// <summary>
        /// Tracks one deposit in progress. Finished is set by whichever comes first of completion,
        /// Cancel, Reset or a throwing request, and every later path checks it, so the caller's
        /// completion runs at most once and a late callback does nothing.
        /// </summary>
        private sealed class Pending
        {
            internal IDisposable Handle;
            internal bool Finished;
        }

        /// <summary>
        /// Delegate shapes mirror the reflected CraftFrom signatures; CreateDelegate throws if the
        /// parameter or return types differ, and that throw lands in Initialize's catch.
        /// </summary>
        private delegate IDisposable RegisterPolicy(
            string provider, string[] prefabs, Func<Container, long, bool> access);
        private delegate IDisposable RequestDeposit(
            Player player, Container destination,
            Func<KeyValuePair<string, int>[]> missing, Func<ItemDrop.ItemData, bool> filter,
            Func<bool> validate, Func<KeyValuePair<string, int>[], bool> deposit,
            Action rollback, Action<int, string> completed);

        private static RequestDeposit _request;
        private static Func<Container, bool> _blocked;
        private static Func<ItemDrop.ItemData, bool> _plainItem;
        private static Func<string, ZDO, ZNetPeer, ushort, byte[], bool> _acceptHandoff;
        private static IDisposable _policy;
        private static ManualLogSource _logger;
        /// <summary>
        /// Keyed by container, so each chest has at most one outstanding request; Begin refuses a
        /// second one through IsBusy.
        /// </summary>
        private static readonly Dictionary<Container, Pending> PendingRequests =
            new Dictionary<Container, Pending>();
        /// <summary>
        /// Holds a container only for the duration of the nested Interact call in ResumeOpen.
        /// </summary>
        private static readonly HashSet<Container> ResumingOpen = new HashSet<Container>();

        internal static bool IsInstalled { get; private set; }
        /// <summary>
        /// Both the deposit entry point and the registered policy are needed; a failed Initialize
        /// or Shutdown nulls them.
        /// </summary>
        internal static bool IsAvailable => _request != null && _policy != null;

        // A successful API call may legitimately commit zero items.
        internal static bool Succeeded(string status) => status == "committed" || status == "empty";

        internal static void Initialize(ManualLogSource logger)
        {
            _logger = logger;
            IsInstalled = Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo plugin);
            if (!IsInstalled) { return; }
            try
            {
                // Passing false means an absent type yields null instead of throwing; the null
                // then fails the contract check below and control reaches the catch.
                Type api = plugin.Instance.GetType().Assembly.GetType("CraftFrom.API", false);
                PropertyInfo contract = api?.GetProperty("MaterialContractVersion",
                    BindingFlags.Public | BindingFlags.Static);
                // Only contract version 1 is accepted. Any other value, or a missing or non-int
                // property, disables the integration.
                if (contract?.PropertyType != typeof(int) || (int)contract.GetValue(null) != 1)
                { throw new InvalidOperationException("unsupported material contract"); }
                MethodInfo register = api.GetMethod("RegisterContainerPolicy", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(string), typeof(string[]), typeof(Func<Container, long, bool>) }, null);
                MethodInfo request = api.GetMethod("RequestMaterialDeposit", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(Player), typeof(Container),
                        typeof(Func<KeyValuePair<string, int>[]>), typeof(Func<ItemDrop.ItemData, bool>),
                        typeof(Func<bool>), typeof(Func<KeyValuePair<string, int>[], bool>),
                        typeof(Action), typeof(Action<int, string>) }, null);
                if (register?.ReturnType != typeof(IDisposable))
                { throw new InvalidOperationException("material API signature mismatch"); }
                // The policy is registered before the remaining methods are validated, so a later
                // throw reaches the catch, which disposes it again. The access callback rechecks
                // IsAvailable, so every chest is denied once the integration is torn down.
                _policy = ((RegisterPolicy)register.CreateDelegate(typeof(RegisterPolicy)))(
                    HomesteadPlugin.PluginGuid,
                    new[]
                    {
                        "piece_chest_wood_blueprint",
                        "piece_chest_barrel_blueprint_store_price",
                        "piece_chest_blueprint_store_purchase",
                        "piece_chest_blackmetal_blueprint_store_payout"
                    },
                    (container, player) => IsAvailable && CanDeposit(container, player));
                if (request?.ReturnType != typeof(IDisposable))
                { throw new InvalidOperationException("material request contract is missing"); }
                MethodInfo blocked = api.GetMethod("IsMaterialTargetBlocked", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(Container) }, null);
                MethodInfo plainItem = api.GetMethod("IsPlainDepositItem", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(ItemDrop.ItemData) }, null);
                if (blocked?.ReturnType != typeof(bool) || plainItem?.ReturnType != typeof(bool))
                { throw new InvalidOperationException("material trust/item contract is missing"); }
                MethodInfo handoff = api.GetMethod("AcceptMaterialDestinationHandoff",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(string), typeof(ZDO), typeof(ZNetPeer), typeof(ushort), typeof(byte[]) }, null);
                if (handoff?.ReturnType != typeof(bool))
                { throw new InvalidOperationException("material handoff contract is missing"); }
                _acceptHandoff = (Func<string, ZDO, ZNetPeer, ushort, byte[], bool>)
                    handoff.CreateDelegate(typeof(Func<string, ZDO, ZNetPeer, ushort, byte[], bool>));
                _blocked = (Func<Container, bool>)blocked.CreateDelegate(typeof(Func<Container, bool>));
                _plainItem = (Func<ItemDrop.ItemData, bool>)plainItem.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>));
                _request = (RequestDeposit)request.CreateDelegate(typeof(RequestDeposit));
                if (_policy is null) { throw new InvalidOperationException("container policy registration rejected"); }
                logger.LogInfo("CraftFrom material integration enabled.");
            }
            catch (Exception ex)
            {
                // Clearing both fields makes IsAvailable false, so Begin refuses every request.
                _request = null;
                _policy?.Dispose();
                _policy = null;
                logger.LogWarning("CraftFrom automatic deposits disabled: " +
                    (ex.GetBaseException() ?? ex).Message);
            }
        }

        internal static bool CanDeposit(Container destination, long playerId)
        {
            if (ZoneBlueprintPurchaseHandoff.IsFrozen(destination)) { return false; }
            ZNetView view = destination ? destination.GetComponent<ZNetView>() : null;
            ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || playerId == 0L) { return false; }
            // Plan chests take materials until the plan is confirmed, and only once a blueprint
            // name has been set.
            if (zdo.GetPrefab() == ZoneBlueprintPlanChestPrefab.PrefabHash)
            {
                return !zdo.GetBool("hs_plan_confirmed") &&
                    !string.IsNullOrWhiteSpace(zdo.GetString("hs_blueprint_name"));
            }
            // Purchase chests take materials only in buy mode, before confirmation, from the
            // recorded buyer, and only once a listing is chosen. Every other prefab returns false
            // here, including the price and payout chests named in the policy.
            return zdo.GetPrefab() == ZoneBlueprintStoreChestPrefab.PurchasePrefabHash &&
                zdo.GetString("hs_store_mode") == "buy" &&
                !zdo.GetBool("hs_store_confirmed") &&
                zdo.GetLong("hs_store_buyer") == playerId &&
                !string.IsNullOrWhiteSpace(zdo.GetString("hs_store_listing"));
        }

        internal static bool IsBusy(Component target)
        {
            Container container = target ? target.GetComponent<Container>() : null;
            return container != null && (PendingRequests.ContainsKey(container) ||
                ZoneBlueprintPurchaseHandoff.IsFrozen(container));
        }

        internal static bool IsBlocked(Component target)
        {
            Container container = target ? target.GetComponent<Container>() : null;
            // Without the CraftFrom trust accessor, no chest is treated as blocked.
            if (container == null || _blocked is null) { return false; }
            try { return _blocked(container); }
            // If trust cannot be evaluated, a removed accessor disables the chest.
            catch { return true; }
        }

        internal static bool IsPlainItem(ItemDrop.ItemData item) => _plainItem?.Invoke(item) ?? false;

        /// <summary>
        /// If CraftFrom is not installed, the handoff is accepted outright. If it is installed but
        /// the integration failed, the handoff is refused.
        /// </summary>
        internal static bool AcceptHandoff(
            ZDO state, ZNetPeer peer, ushort generation, byte[] payload) =>
            !IsInstalled || (IsAvailable &&
             (_acceptHandoff?.Invoke(
                 HomesteadPlugin.PluginGuid, state, peer, generation, payload) ?? false));

        internal static bool Begin(Component target, Player player,
            Func<List<ZoneBlueprintRequirement>> missing, Func<bool> validate,
            Func<KeyValuePair<string, int>[], bool> deposit, Action rollback,
            Action<int, string> completed)
        {
            Container container = target ? target.GetComponent<Container>() : null;
            ZNetView view = container ? container.GetComponent<ZNetView>() : null;
            if (!IsAvailable || container == null || view == null || !view.IsValid() ||
                player == null || IsBusy(container)) { return false; }
            ZDOID id = view.GetZDO().m_uid;
            Pending pending = new Pending();
            // Added before calling CraftFrom because the completion callback may run synchronously
            // inside _request and must find this entry to remove it.
            PendingRequests.Add(container, pending);
            try
            {
                // Missing rows with a non-positive amount or a blank prefab name are dropped.
                // Quest items and equipped items are never offered. Validation fails once the
                // request is finished, if the player is no longer the local player, if the view
                // now holds a different ZDO id than at the start, or if CanDeposit or the caller's
                // check says no.
                IDisposable handle = _request(player, container, () =>
                    missing()
                        .Where(row => row.Amount > 0 && !string.IsNullOrWhiteSpace(row.PrefabName))
                        .Select(row => new KeyValuePair<string, int>(row.PrefabName, row.Amount))
                        .ToArray(),
                    item => item != null && !item.m_shared.m_questItem &&
                        !player.IsItemEquiped(item),
                    () => !pending.Finished && target != null && player != null &&
                        Player.m_localPlayer == player &&
                        view != null && view.IsValid() && view.GetZDO().m_uid == id &&
                        CanDeposit(container, player.GetPlayerID()) && validate(),
                    deposit, rollback, (amount, status) =>
                    {
                        // Completion is one-shot: a repeat call, or one arriving after Cancel or
                        // Reset, returns here without touching the dictionary.
                        if (pending.Finished) { return; }
                        pending.Finished = true;
                        PendingRequests.Remove(container);
                        pending.Handle = null;
                        // The caller's callback is skipped if the chest or the player was
                        // destroyed in the meantime.
                        if (target && player) { completed(amount, status); }
                    });
                // CraftFrom may reject or complete the request before returning.
                if (pending.Finished) { handle?.Dispose(); }
                else { pending.Handle = handle; }
                return true;
            }
            catch (Exception ex)
            {
                // Setting Finished makes any callback CraftFrom still holds do nothing.
                pending.Finished = true;
                PendingRequests.Remove(container);
                _logger?.LogWarning("CraftFrom deposit request failed: " + (ex.GetBaseException() ?? ex).Message);
                return false;
            }
        }

        internal static bool IsResumingOpen(Container container) => ResumingOpen.Contains(container);

        // Re-enter once after deposits so the vanilla open UI is not intercepted.
        internal static void ResumeOpen(Container container, Player player, bool alt)
        {
            // Busy or blocked chests are not reopened. While the container is in ResumingOpen,
            // IsResumingOpen returns true for it, so code that checks it can let this nested
            // Interact pass. The finally block removes it even if Interact throws.
            if (!container || player == null || IsBusy(container) || IsBlocked(container)) { return; }
            ResumingOpen.Add(container);
            try { container.Interact(player, false, alt); }
            finally { ResumingOpen.Remove(container); }
        }

        internal static void Cancel(Component target)
        {
            Container container = target ? target.GetComponent<Container>() : null;
            if (container == null || !PendingRequests.TryGetValue(container, out Pending pending)) { return; }
            PendingRequests.Remove(container);
            // Finished is set before Dispose, so a completion callback fired during disposal
            // returns early and never calls the caller's completed.
            pending.Finished = true;
            pending.Handle?.Dispose();
            pending.Handle = null;
        }

        internal static void Reset()
        {
            // Iterates over a copy, so the dictionary cannot change under the loop while handles
            // are disposed.
            foreach (Pending pending in PendingRequests.Values.ToArray())
            {
                pending.Finished = true;
                pending.Handle?.Dispose();
            }
            PendingRequests.Clear();
            ResumingOpen.Clear();
        }

        internal static void Shutdown()
        {
            // Once IsInstalled is false, AcceptHandoff accepts handoffs without consulting
            // CraftFrom.
            Reset();
            _policy?.Dispose();
            _policy = null;
            _request = null;
            _blocked = null;
            _plainItem = null;
            _acceptHandoff = null;
            IsInstalled = false;
        }
    }
}
