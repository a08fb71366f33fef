/*
 * Stand-in for the CraftFrom add-on, an optional BepInEx plug-in that moves materials between the
 * player and chests, written from Homestead's calls alone (CraftFromCompat). Its API keeps the
 * container policies other plug-ins register, runs each material deposit on the add-on's next
 * frame (taking from the player what the chest still misses), tells whether a chest is trusted as
 * a target, which items are plain stacks, and accepts a chest handed to a new owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace CraftFrom
{
    [BepInPlugin("zenritor.CraftFrom", "CraftFrom", "1.0.0")]
    public sealed class CraftFromPlugin : BaseUnityPlugin
    {
        private void Update() => API.RunDeposits();
    }

    public static class API
    {
        private sealed class Handle : IDisposable
        {
            private Action _release;
            internal Handle(Action release) { _release = release; }
            public void Dispose() { _release?.Invoke(); _release = null; }
        }

        private sealed class Policy
        {
            internal string Provider;
            internal int[] Prefabs;
            internal Func<Container, long, bool> Access;
        }

        private sealed class Deposit
        {
            internal Player Player;
            internal Container Destination;
            internal Func<KeyValuePair<string, int>[]> Missing;
            internal Func<ItemDrop.ItemData, bool> Filter;
            internal Func<bool> Validate;
            internal Func<KeyValuePair<string, int>[], bool> Commit;
            internal Action Rollback;
            internal Action<int, string> Completed;
        }

        private static readonly List<Policy> Policies = new List<Policy>();
        private static readonly List<Deposit> Queued = new List<Deposit>();
        /// <summary>The owner of each chest deposited into, at the deposit or its last accepted hand-off.</summary>
        private static readonly Dictionary<ZDOID, long> Destinations = new Dictionary<ZDOID, long>();

        public static int MaterialContractVersion => 1;

        /// <summary>Deposits into the prefabs go through the access check until the handle is disposed.</summary>
        public static IDisposable RegisterContainerPolicy(string provider, string[] prefabs, Func<Container, long, bool> access)
        {
            var policy = new Policy { Provider = provider, Prefabs = prefabs.Select(prefab => prefab.GetStableHashCode()).ToArray(), Access = access };
            Policies.Add(policy);
            return new Handle(() => Policies.Remove(policy));
        }

        /// <summary>Queues a deposit for the next frame; disposing the handle before then cancels it.</summary>
        public static IDisposable RequestMaterialDeposit(Player player, Container destination,
            Func<KeyValuePair<string, int>[]> missing, Func<ItemDrop.ItemData, bool> filter, Func<bool> validate,
            Func<KeyValuePair<string, int>[], bool> deposit, Action rollback, Action<int, string> completed)
        {
            var request = new Deposit { Player = player, Destination = destination, Missing = missing, Filter = filter,
                Validate = validate, Commit = deposit, Rollback = rollback, Completed = completed };
            Queued.Add(request);
            return new Handle(() => Queued.Remove(request));
        }

        /// <summary>
        /// A chest under a policy is not trusted while another player has it open, or once its owner
        /// is no longer the one it had at the last deposit or accepted hand-off.
        /// </summary>
        public static bool IsMaterialTargetBlocked(Container container)
        {
            ZDO zdo = ZdoOf(container);
            if (zdo == null || PolicyOf(zdo) == null) return false;
            return zdo.GetInt(ZDOVars.s_inUse) != 0 && !container.IsInUse() ||
                Destinations.TryGetValue(zdo.m_uid, out long owner) && owner != zdo.GetOwner();
        }

        public static bool IsPlainDepositItem(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab && item.m_shared.m_maxStackSize > 1;

        /// <summary>Accepts a chest of the provider's policy handed to its new owner, who is trusted from then on.</summary>
        public static bool AcceptMaterialDestinationHandoff(string provider, ZDO state, ZNetPeer peer, ushort generation, byte[] payload)
        {
            Policy policy = state == null ? null : PolicyOf(state);
            if (policy == null || policy.Provider != provider) return false;
            if (Destinations.ContainsKey(state.m_uid)) Destinations[state.m_uid] = state.GetOwner();
            return true;
        }

        internal static void RunDeposits()
        {
            foreach (Deposit request in Queued.ToArray())
            {
                Queued.Remove(request);
                Run(request);
            }
        }

        private static void Run(Deposit request)
        {
            ZDO zdo = ZdoOf(request.Destination);
            Policy policy = zdo == null ? null : PolicyOf(zdo);
            if (!request.Player || policy == null || !policy.Access(request.Destination, request.Player.GetPlayerID()) ||
                IsMaterialTargetBlocked(request.Destination) || !request.Validate())
            { request.Completed(0, "denied"); return; }
            Inventory inventory = request.Player.GetInventory();
            var taken = new List<KeyValuePair<ItemDrop.ItemData, int>>();
            foreach (KeyValuePair<string, int> row in request.Missing())
            {
                int left = row.Value;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (left <= 0 || !IsPlainDepositItem(item) || item.m_dropPrefab.name != row.Key || !request.Filter(item)) continue;
                    int amount = Math.Min(left, item.m_stack);
                    taken.Add(new KeyValuePair<ItemDrop.ItemData, int>(item, amount));
                    left -= amount;
                }
            }
            if (taken.Count == 0) { request.Completed(0, "empty"); return; }
            KeyValuePair<string, int>[] items = taken.GroupBy(take => take.Key.m_dropPrefab.name)
                .Select(group => new KeyValuePair<string, int>(group.Key, group.Sum(take => take.Value))).ToArray();
            foreach (var take in taken) inventory.RemoveItem(take.Key, take.Value);
            if (!request.Commit(items))
            {
                foreach (var take in taken)
                {
                    ItemDrop.ItemData back = take.Key.Clone();
                    back.m_stack = take.Value;
                    inventory.AddItem(back);
                }
                request.Rollback();
                request.Completed(0, "refused");
                return;
            }
            Destinations[zdo.m_uid] = zdo.GetOwner();
            request.Completed(items.Sum(item => item.Value), "committed");
        }

        private static ZDO ZdoOf(Container container)
        {
            ZNetView view = container ? container.GetComponent<ZNetView>() : null;
            return view && view.IsValid() ? view.GetZDO() : null;
        }

        private static Policy PolicyOf(ZDO zdo) => Policies.FirstOrDefault(policy => policy.Prefabs.Contains(zdo.GetPrefab()));
    }
}
