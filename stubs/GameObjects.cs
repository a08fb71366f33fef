/*
 * Stand-in for the game's objects: items and inventories, characters and the player, containers
 * that keep their inventory in their world object, build pieces with their costs, the inventory
 * screen and grid, the prefab scene (ZNetScene), the network view that ties a game object to its
 * world object and runs its routed calls, and the game with its player prefab. A chest is opened,
 * stacked into and emptied by its owner's side, which first hands it to an asking side. Nothing
 * is drawn: the inventory screen prints what it shows whenever that changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Imitates the game's items, inventories, players, containers, build pieces, inventory screen,
/// prefab scene and network views so that the code using them can run without the game. Each
/// container keeps its inventory in its world object and reloads it whenever that object's data
/// revision changes. Requests to open, stack into or empty a chest go to the chest's owner, which
/// hands ownership to the asking side before answering. Saving keeps only each item's prefab name
/// and stack, so anything else set on an item is lost when it is reloaded.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var clone = (ItemData)MemberwiseClone();
            return clone;
        }

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 50;
            public bool m_questItem;
        }
    }
}

/// <summary>The item prefabs of the game, by name.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;
    public Action m_onChanged;

    public Inventory(string name, int width, int height) { m_width = width; m_height = height; }

    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int CountItems(string prefabName) =>
        m_inventory.Where(item => item.m_dropPrefab && item.m_dropPrefab.name == prefabName).Sum(item => item.m_stack);

    /// <summary>Fills stacks of the same item first, then free slots; false when it does not all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(stack => SameItem(stack, item)))
        {
            int moved = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        while (left > 0 && m_inventory.Count < m_width * m_height)
        {
            ItemDrop.ItemData slot = item.Clone();
            slot.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            m_inventory.Add(slot);
            left -= slot.m_stack;
        }
        bool all = left == 0;
        item.m_stack = left;
        Changed();
        return all;
    }

    /// <summary>Removes up to amount of the given stack.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    private static bool SameItem(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_dropPrefab == b.m_dropPrefab && a.m_shared.m_name == b.m_shared.m_name;

    private void Changed() => m_onChanged?.Invoke();

    /// <summary>Version 110, the item count, then each item's prefab name and stack.</summary>
    public void Save(ZPackage package)
    {
        package.Write(110);
        package.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            package.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            package.Write(item.m_stack);
        }
    }

    public void Load(ZPackage package)
    {
        m_inventory.Clear();
        if (package.ReadInt() != 110) return;
        int count = package.ReadUShort();
        for (int i = 0; i < count; i++)
        {
            string name = package.ReadString();
            int stack = package.ReadInt();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (!prefab) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    protected readonly HashSet<ItemDrop.ItemData> m_equipped = new HashSet<ItemDrop.ItemData>();

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => m_equipped.Contains(item);
    public void EquipItem(ItemDrop.ItemData item) => m_equipped.Add(item);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public readonly List<string> m_messages = new List<string>();

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
    }

    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public string GetPlayerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName") : "";

    /// <summary>The message in the middle of the player's screen; the stand-in logs it.</summary>
    public void Message(string text)
    {
        m_messages.Add(text);
        Console.WriteLine("[Message] " + text);
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

/// <summary>A build piece with its cost.</summary>
public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = Array.Empty<Requirement>();

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class WearNTear : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>The piece breaks; its owner removes it from the world.</summary>
    public void Destroy()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_inUse;
    private bool m_loading;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height) { m_onChanged = OnContainerChanged };
        if (!m_nview || !m_nview.IsValid()) return;
        Load();
        m_nview.Register("RequestOpen", RPC_RequestOpen);
        m_nview.Register("OpenRespons", RPC_OpenRespons);
        m_nview.Register("RequestStack", RPC_RequestStack);
        m_nview.Register("StackResponse", RPC_StackResponse);
        m_nview.Register("RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register("TakeAllRespons", RPC_TakeAllRespons);
    }

    private void Update()
    {
        if (m_nview && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        if (!m_nview.IsValid() || m_inUse == inUse) return;
        m_inUse = inUse;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    public string GetHoverText() => m_name + (m_inventory.NrOfItems() == 0 ? " (empty)" : "") + "\n[E] Open";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }

    /// <summary>
    /// The owner answers an asking side when no one else has the chest open, and first hands the
    /// chest to it when it is another side.
    /// </summary>
    private void Grant(long uid, string response)
    {
        // Unlike the game, which checks the player's access and answers a refused request with a
        // denied response, this stub checks no access and sends nothing when it refuses, so the
        // asking side gets no reply at all.
        if (!m_nview.IsValid() || !m_nview.GetZDO().IsOwner() || m_inUse && uid != ZNet.GetUID()) return;
        if (uid != ZNet.GetUID()) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, response, 1L);
    }

    private void RPC_RequestOpen(long uid, long playerID) => Grant(uid, "OpenRespons");
    private void RPC_RequestStack(long uid, long playerID) => Grant(uid, "StackResponse");
    private void RPC_RequestTakeAll(long uid, long playerID) => Grant(uid, "TakeAllRespons");

    /// <summary>
    /// The granted argument is ignored here, so any response that arrives opens the chest, whereas
    /// the game opens it only when access was granted.
    /// </summary>
    private void RPC_OpenRespons(long uid, long granted)
    {
        SetInUse(true);
        if (InventoryGui.instance) InventoryGui.instance.Show(this);
    }

    /// <summary>Moves the player's items into stacks of the same item that the chest holds.</summary>
    public void StackAll() => m_nview.InvokeRPC("RequestStack", Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L);

    /// <summary>Moves everything in the chest to the player.</summary>
    public bool TakeAll(Humanoid character)
    {
        m_nview.InvokeRPC("RequestTakeAll", character is Player player ? player.GetPlayerID() : 0L);
        return true;
    }

    private void RPC_StackResponse(long uid, long granted)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToArray())
        {
            if (player.IsItemEquiped(item) || !m_inventory.GetAllItems().Any(held => held.m_dropPrefab == item.m_dropPrefab)) continue;
            ItemDrop.ItemData moving = item.Clone();
            m_inventory.AddItem(moving);
            player.GetInventory().RemoveItem(item, item.m_stack - moving.m_stack);
        }
    }

    private void RPC_TakeAllRespons(long uid, long granted)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            ItemDrop.ItemData moving = item.Clone();
            player.GetInventory().AddItem(moving);
            m_inventory.RemoveItem(item, item.m_stack - moving.m_stack);
        }
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview && m_nview.IsValid() && m_nview.IsOwner()) Save();
    }

    private void Save()
    {
        var package = new ZPackage();
        m_inventory.Save(package);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, package.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    /// <summary>Reloads the inventory only when the world object changed since the last load.</summary>
    private bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_lastRevision == zdo.DataRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] items = zdo.GetByteArray(ZDOVars.s_items);
        if (items == null) return false;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(items)); }
        finally { m_loading = false; }
        return true;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public UnityEngine.UI.Scrollbar m_scrollbar;

    /// <summary>The text drawn over each grid slot, by slot index.</summary>
    public readonly Dictionary<int, string> m_slotLabels = new Dictionary<int, string>();

    /// <summary>
    /// Empty in this stub, while the game's grid redraws its slots from the inventory; here the
    /// slot labels show up only in what InventoryGui prints.
    /// </summary>
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    public InventoryGrid m_containerGrid;
    public InventoryGrid m_playerGrid;
    public Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private string m_shown = "";

    private void Awake()
    {
        instance = this;
        m_containerGrid = gameObject.AddComponent<InventoryGrid>();
        m_containerGrid.m_scrollbar = gameObject.AddComponent<UnityEngine.UI.Scrollbar>();
        m_playerGrid = gameObject.AddComponent<InventoryGrid>();
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        m_playerGrid.m_inventory = player.GetInventory();
        m_playerGrid.UpdateGui(player, m_dragItem);
        string screen = "[Inventory] Player: " + Describe(m_playerGrid);
        if (m_currentContainer)
        {
            m_containerGrid.m_inventory = m_currentContainer.GetInventory();
            m_containerGrid.UpdateGui(player, m_dragItem);
            screen += "\n[Inventory] " + m_currentContainer.name.Replace("(Clone)", "") + ": " + Describe(m_containerGrid);
        }
        if (screen != m_shown) Console.WriteLine(m_shown = screen);
    }

    /// <summary>The grid's items, then the labels drawn over its slots.</summary>
    private static string Describe(InventoryGrid grid)
    {
        string items = string.Join(", ", grid.m_inventory.GetAllItems().Select(item => item.m_dropPrefab.name + " x" + item.m_stack));
        string labels = string.Join(", ", grid.m_slotLabels.Select(label => $"slot {label.Key}: {label.Value}"));
        return (items.Length == 0 ? "(empty)" : items) + (labels.Length == 0 ? "" : " | labels: " + labels);
    }

    public void Show(Container container)
    {
        m_currentContainer = container;
        Update();
    }

    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_dragItem = null;
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount) => m_dragItem = item;

    /// <summary>The Stack All button.</summary>
    public void OnStackAll()
    {
        SetupDragItem(null, null, 1);
        if (m_currentContainer) m_currentContainer.StackAll();
    }
}

/// <summary>
/// The game's prefabs by name hash and the live game object of each world object.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    /// <summary>Removes the object; its owner also removes its world object.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Each frame, world objects without a game object get one from their prefab.</summary>
    private void Update()
    {
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.Objects.ToArray())
        {
            if (m_instances.ContainsKey(zdo)) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab) continue;
            ZNetView.m_initZDO = zdo;
            try { Instantiate(prefab, zdo.GetPosition(), Quaternion.identity); }
            finally { ZNetView.m_initZDO = null; }
        }
        foreach (var pair in m_instances.Where(pair => ZDOMan.instance.GetZDO(pair.Key.m_uid) == null).ToArray())
        {
            m_instances.Remove(pair.Key);
            UnityEngine.Object.Destroy(pair.Value.gameObject);
        }
    }
}

public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    private ZDO m_zdo;
    private Dictionary<string, Action<long, long>> m_functions;

    private void Awake()
    {
        m_functions = new Dictionary<string, Action<long, long>>();
        string prefab = gameObject.name.Replace("(Clone)", "");
        m_zdo = m_initZDO ?? ZDOMan.instance?.CreateNewZDO(transform.position, prefab.GetStableHashCode());
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    /// <summary>A call of this object by name, run with the calling side's uid and one argument.</summary>
    public void Register(string name, Action<long, long> handler) => m_functions[name] = handler;

    /// <summary>Runs the call on the object's owner.</summary>
    public void InvokeRPC(string name, long argument) => InvokeRPC(IsValid() ? m_zdo.GetOwner() : 0L, name, argument);

    public void InvokeRPC(long target, string name, long argument)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(target, m_zdo.m_uid, name, argument);
    }

    internal void HandleRoutedRPC(long sender, string name, long argument)
    {
        if (m_functions.TryGetValue(name, out Action<long, long> handler)) handler(sender, argument);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    public GameObject m_playerPrefab;

    private void Awake() => instance = this;

    /// <summary>Creates this side's player with the given name and the player id its profile keeps.</summary>
    public Player SpawnPlayer(Vector3 position, string playerName)
    {
        Player player = Instantiate(m_playerPrefab, position, Quaternion.identity).GetComponent<Player>();
        ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_playerID, World.SavedId("player_" + playerName));
        zdo.Set("playerName", playerName);
        Player.m_localPlayer = player;
        return player;
    }
}
