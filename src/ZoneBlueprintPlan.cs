/*
 * Blueprint plans: the blueprint file, the plan chest prefab and the anchor on each plan chest,
 * the requirements a plan still misses, the console command that sets a plan, the grid scroll
 * helper, and the visuals and ghost materials of a blueprint's pieces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Homestead
{
    /// <summary>
    /// A blueprint: its name and its pieces, each a prefab name and a place relative to the plan.
    /// </summary>
    internal sealed class ZoneBlueprintFile
    {
        public string Name { get; set; } = "";
        public List<Entry> Pieces { get; set; } = new List<Entry>();

        internal sealed class Entry
        {
            public string Prefab { get; set; } = "";
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
            public float Rotation { get; set; }
        }
    }

    internal sealed class ZoneBlueprintRequirement
    {
        internal string PrefabName;
        internal int Amount;
    }

    /// <summary>
    /// Registers the plan chest, a copy of the wood chest that carries the plan anchor, with the
    /// game's scene as the scene wakes.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZoneBlueprintPlanChestPrefab
    {
        internal const string Name = "piece_chest_wood_blueprint";
        internal static readonly int PrefabHash = Name.GetStableHashCode();

        private static void Postfix(ZNetScene __instance)
        {
            GameObject source = __instance.GetPrefab("piece_chest_wood");
            if (!source || __instance.GetPrefab(Name)) return;
            GameObject prefab = UnityEngine.Object.Instantiate(source, source.transform.parent);
            prefab.name = Name;
            prefab.AddComponent<ZoneBlueprintPlanAnchor>();
            __instance.AddPrefab(prefab);
        }
    }

    /// <summary>
    /// The console command that sets a plan: "hs_plan <blueprint>" loads the blueprint from the
    /// blueprints folder and places a plan chest for it where the player stands.
    /// </summary>
    internal static class ZoneBlueprintCommands
    {
        internal sealed class BlueprintLoadEntry
        {
            internal ZoneBlueprintFile.Entry Entry;
            internal GameObject Prefab;
        }

        internal static string BlueprintFolder => Path.Combine(Paths.ConfigPath, "Homestead", "blueprints");

        internal static void Register()
        {
            new Terminal.ConsoleCommand("hs_plan", "hs_plan <blueprint>: place a plan chest for the blueprint here", args =>
            {
                if (args.Args.Length < 2) { args.Context.AddString("Usage: hs_plan <blueprint>"); return; }
                args.Context.AddString(SetPlan(args.Args[1]));
            });
        }

        /// <summary>The blueprint of the name, each piece with its prefab (null when the game has none).</summary>
        internal static bool TryLoad(string name, out ZoneBlueprintFile file, out List<BlueprintLoadEntry> entries)
        {
            file = null;
            entries = null;
            string path = Path.Combine(BlueprintFolder, Path.GetFileName(name) + ".yaml");
            if (!File.Exists(path)) return false;
            try { file = HomesteadYaml.Deserialize<ZoneBlueprintFile>(File.ReadAllText(path)); }
            catch (Exception ex) { HomesteadPlugin.HomesteadLogger.LogWarning($"Could not read blueprint {name}: {ex.Message}"); }
            if (file == null) return false;
            entries = file.Pieces.Select(piece => new BlueprintLoadEntry { Entry = piece,
                Prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(piece.Prefab) : null }).ToList();
            return true;
        }

        private static string SetPlan(string name)
        {
            Player player = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(ZoneBlueprintPlanChestPrefab.Name) : null;
            if (!player || !prefab) return "No player or plan chest to place.";
            if (!TryLoad(name, out ZoneBlueprintFile file, out _)) return "No blueprint named " + name + ".";
            Vector3 place = player.transform.position;
            GameObject placement = ZoneBlueprintPlanPreview.CreatePlacementPreview(file, name);
            placement.transform.position = place;
            GameObject chest = UnityEngine.Object.Instantiate(prefab, place, Quaternion.identity);
            chest.GetComponent<ZNetView>().GetZDO().Set("hs_blueprint_name", name);
            // The chest's own plan preview takes over where the placement preview showed the plan.
            chest.GetComponent<ZoneBlueprintPlanAnchor>().Touch();
            UnityEngine.Object.Destroy(placement);
            return "Plan set: " + name;
        }
    }

    internal static class ZoneBlueprintChestInventoryScroll
    {
        /// <summary>The open plan or purchase chest's grid stays scrolled to its top row.</summary>
        internal static bool TryKeepContainerGridAtTop(InventoryGrid grid)
        {
            InventoryGui gui = InventoryGui.instance;
            if (!grid || !grid.m_scrollbar || !gui || gui.m_containerGrid != grid) return false;
            if (!ZoneBlueprintPlanAnchor.TryGetAnchor(gui.m_currentContainer, out _)
                && !ZoneBlueprintStoreChestPatchHelper.TryGetPurchaseChest(gui.m_currentContainer, out _)) return false;
            grid.m_scrollbar.value = 1f;
            return true;
        }
    }

    /// <summary>
    /// The plan on a plan chest: the blueprint named in "hs_blueprint_name", the materials its
    /// pieces still miss, its preview, and the confirm that builds the pieces.
    /// </summary>
    internal sealed class ZoneBlueprintPlanAnchor : MonoBehaviour
    {
        private static readonly Color PendingColor = new Color(0.4f, 0.7f, 1f, 0.5f);
        private static readonly Color ReadyColor = new Color(0.4f, 1f, 0.5f, 0.5f);
        private static float _confirmInput = -1f;
        private float _confirmedInput = -2f;
        private ZNetView _view;
        private Container _container;
        private string _planName = "";
        private List<ZoneBlueprintCommands.BlueprintLoadEntry> _entries;
        private ZoneBlueprintPlanPreview _preview;
        private HashSet<int> _ready = new HashSet<int>();

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _container = GetComponent<Container>();
        }

        private void Update() => Touch();

        internal static bool TryGetAnchor(Container container, out ZoneBlueprintPlanAnchor anchor)
        {
            anchor = container ? container.GetComponent<ZoneBlueprintPlanAnchor>() : null;
            return anchor;
        }

        private ZDO Zdo => _view && _view.IsValid() ? _view.GetZDO() : null;
        private bool Confirmed => Zdo?.GetBool("hs_plan_confirmed") ?? true;

        private bool EnsurePlan()
        {
            string name = Zdo?.GetString("hs_blueprint_name") ?? "";
            if (name != _planName)
            {
                _planName = name;
                _entries = null;
                DestroyPreview();
                if (name.Length > 0) ZoneBlueprintCommands.TryLoad(name, out _, out _entries);
            }
            return _entries != null;
        }

        private static IEnumerable<(string Prefab, int Amount)> Cost(ZoneBlueprintCommands.BlueprintLoadEntry entry)
        {
            Piece piece = entry.Prefab ? entry.Prefab.GetComponent<Piece>() : null;
            return piece ? piece.m_resources.Where(r => r.m_resItem).Select(r => (r.m_resItem.gameObject.name, r.m_amount))
                : Enumerable.Empty<(string, int)>();
        }

        /// <summary>What the pieces cost, less what the chest already holds.</summary>
        private List<ZoneBlueprintRequirement> Requirements()
        {
            if (!EnsurePlan()) return new List<ZoneBlueprintRequirement>();
            return _entries.SelectMany(Cost).GroupBy(cost => cost.Prefab)
                .Select(group => new ZoneBlueprintRequirement { PrefabName = group.Key,
                    Amount = group.Sum(cost => cost.Amount) - _container.GetInventory().CountItems(group.Key) })
                .Where(requirement => requirement.Amount > 0).ToList();
        }

        /// <summary>The pieces, in order, whose whole cost the chest's materials still cover.</summary>
        private HashSet<int> ReadyPieces()
        {
            var held = new Dictionary<string, int>();
            var ready = new HashSet<int>();
            for (int i = 0; i < _entries.Count; i++)
            {
                var cost = Cost(_entries[i]).ToList();
                foreach (var item in cost.Where(item => !held.ContainsKey(item.Prefab)))
                    held[item.Prefab] = _container.GetInventory().CountItems(item.Prefab);
                if (cost.Any(item => held[item.Prefab] < item.Amount)) continue;
                foreach (var item in cost) held[item.Prefab] -= item.Amount;
                ready.Add(i);
            }
            return ready;
        }

        internal static void NoteConfirmInputFrame() => _confirmInput = Time.realtimeSinceStartup;

        internal bool TryConfirm(Player player)
        {
            // One press confirms once.
            if (_confirmedInput == _confirmInput) return true;
            _confirmedInput = _confirmInput;
            if (!EnsurePlan() || Confirmed || !_view.IsOwner()) return false;
            List<ZoneBlueprintRequirement> missing = Requirements();
            if (missing.Count > 0)
            {
                player.Message(HomesteadLocalization.Text("hs_plan_missing") + " " + Describe(missing));
                return false;
            }
            Inventory inventory = _container.GetInventory();
            foreach (var cost in _entries.SelectMany(Cost))
            {
                int left = cost.Amount;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(item => item.m_dropPrefab && item.m_dropPrefab.name == cost.Prefab).ToList())
                {
                    int taken = Math.Min(left, item.m_stack);
                    inventory.RemoveItem(item, taken);
                    left -= taken;
                }
            }
            foreach (var entry in _entries.Where(entry => entry.Prefab))
                UnityEngine.Object.Instantiate(entry.Prefab, transform.position + new Vector3(entry.Entry.X, entry.Entry.Y, entry.Entry.Z),
                    Quaternion.Euler(0f, entry.Entry.Rotation, 0f));
            Zdo.Set("hs_plan_confirmed", true);
            DestroyPreview();
            player.Message(HomesteadLocalization.Text("hs_plan_built"));
            return true;
        }

        internal bool BeginCraftFromPull(Player player, string reason, bool open, Action<int, string> completed) =>
            CraftFromCompat.Begin(this, player, Requirements, () => !Confirmed, Accept, Touch, completed);

        /// <summary>Takes the given materials into the chest when all of them fit.</summary>
        private bool Accept(KeyValuePair<string, int>[] items)
        {
            if (!ObjectDB.instance || !_view.IsOwner()) return false;
            var stacks = items.Select(item => (Prefab: ObjectDB.instance.GetItemPrefab(item.Key), item.Value)).ToList();
            if (stacks.Any(stack => !stack.Prefab)) return false;
            Inventory inventory = _container.GetInventory();
            var before = new ZPackage();
            inventory.Save(before);
            bool fits = true;
            foreach (var stack in stacks)
            {
                ItemDrop.ItemData data = stack.Prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_stack = stack.Value;
                fits &= inventory.AddItem(data);
            }
            // What did not all fit comes out again, and the refusal has CraftFrom roll the deposit back.
            if (!fits) { inventory.Load(new ZPackage(before.GetArray())); return false; }
            Touch();
            return true;
        }

        internal void TryPullAvailableMaterials(Player player, string reason, bool open) => TryAcceptAllFromPlayer(player);

        /// <summary>Moves from the player only what the plan still needs, up to the amount needed.</summary>
        internal void TryAcceptAllFromPlayer(Player player)
        {
            if (!player || Confirmed || !_view.IsOwner()) return;
            foreach (ZoneBlueprintRequirement requirement in Requirements())
            {
                int left = requirement.Amount;
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToList())
                {
                    if (left <= 0) break;
                    if (!CanTake(player, item, requirement.PrefabName)) continue;
                    ItemDrop.ItemData moving = item.Clone();
                    moving.m_stack = Math.Min(left, item.m_stack);
                    int wanted = moving.m_stack;
                    _container.GetInventory().AddItem(moving);
                    player.GetInventory().RemoveItem(item, wanted - moving.m_stack);
                    left -= wanted - moving.m_stack;
                }
            }
            Touch();
        }

        /// <summary>
        /// Whether a chest may take the item as the named material: no quest or equipped items,
        /// and only plain items while CraftFrom is available.
        /// </summary>
        internal static bool CanTake(Player player, ItemDrop.ItemData item, string prefabName) =>
            item.m_dropPrefab && item.m_dropPrefab.name == prefabName && !item.m_shared.m_questItem
            && !player.IsItemEquiped(item) && (!CraftFromCompat.IsAvailable || CraftFromCompat.IsPlainItem(item));

        /// <summary>Keeps the preview in step with the plan and the chest's materials.</summary>
        internal void Touch()
        {
            if (!EnsurePlan()) return;
            if (Confirmed) { DestroyPreview(); return; }
            // The mesh-merge setting changed: the preview is built again under the new setting.
            if (_preview && !_preview.SettingsMatch) DestroyPreview();
            HashSet<int> ready = ReadyPieces();
            if (!_preview)
            {
                var root = new GameObject("HomesteadPlanPreview");
                root.transform.SetParent(transform, false);
                _preview = root.AddComponent<ZoneBlueprintPlanPreview>();
                _preview.Initialize(_entries, new HashSet<int>(ready), PendingColor);
            }
            else if (!ready.SetEquals(_ready)) _preview.SetReady(new HashSet<int>(ready));
            else return;
            _ready = ready;
            _preview.SetColor(ready.Count == _entries.Count ? ReadyColor : PendingColor);
        }

        internal string GetPlanHoverText()
        {
            if (!EnsurePlan()) return _container.m_name + "\n" + HomesteadLocalization.Text("hs_plan_unset");
            List<ZoneBlueprintRequirement> missing = Requirements();
            string state = Confirmed ? HomesteadLocalization.Text("hs_plan_built")
                : missing.Count == 0 ? HomesteadLocalization.Text("hs_plan_ready")
                : HomesteadLocalization.Text("hs_plan_missing") + " " + Describe(missing);
            return $"{_planName}\n{state}\n[E] Open\n[{BlueprintConfig.ChestConfirmHotkey} + E] Confirm";
        }

        internal static string Describe(IEnumerable<ZoneBlueprintRequirement> requirements) =>
            string.Join(", ", requirements.Select(requirement => requirement.PrefabName + " x" + requirement.Amount));

        /// <summary>Labels the free slots of the open chest's grid with what is still missing.</summary>
        internal void DrawRequirementOverlay(InventoryGrid grid)
        {
            grid.m_slotLabels.Clear();
            int slot = _container.GetInventory().NrOfItems();
            foreach (ZoneBlueprintRequirement requirement in Requirements())
                grid.m_slotLabels[slot++] = requirement.PrefabName + " x" + requirement.Amount;
        }

        internal void HandleDestroyPrefix(string reason)
        {
            CraftFromCompat.Cancel(this);
            DestroyPreview();
        }

        private void DestroyPreview()
        {
            if (_preview) UnityEngine.Object.Destroy(_preview.gameObject);
            _preview = null;
            _ready = new HashSet<int>();
        }
    }

    /// <summary>The looks of blueprint pieces: copies of their prefabs' meshes and renderers only.</summary>
    internal static class ZoneBlueprintVisuals
    {
        /// <summary>
        /// The piece's meshes and renderers, without colliders or game logic, placed where the
        /// piece goes under the parent; null when the prefab is missing.
        /// </summary>
        internal static GameObject CreateEntryVisual(ZoneBlueprintFile.Entry entry, GameObject prefab, Transform parent)
        {
            if (!prefab) return null;
            var visual = new GameObject(prefab.name);
            visual.transform.SetParent(parent, false);
            visual.transform.localPosition = new Vector3(entry.X, entry.Y, entry.Z);
            visual.transform.localRotation = Quaternion.Euler(0f, entry.Rotation, 0f);
            foreach (MeshRenderer source in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!source.TryGetComponent(out MeshFilter filter)) continue;
                GameObject part = visual;
                if (source.gameObject != prefab)
                {
                    part = new GameObject(source.name);
                    part.transform.SetParent(visual.transform, false);
                    part.transform.localPosition = source.transform.localPosition;
                    part.transform.localRotation = source.transform.localRotation;
                    part.transform.localScale = source.transform.localScale;
                }
                part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = source.sharedMaterials;
            }
            return visual;
        }

        /// <summary>One root with a direct child per piece, in the file's order; a missing prefab leaves an empty child.</summary>
        internal static GameObject CreateBlueprintVisualRoot(ZoneBlueprintFile blueprint, string objectName)
        {
            var root = new GameObject(objectName);
            foreach (ZoneBlueprintFile.Entry entry in blueprint.Pieces)
            {
                GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(entry.Prefab) : null;
                if (CreateEntryVisual(entry, prefab, root.transform)) continue;
                new GameObject(entry.Prefab).transform.SetParent(root.transform, false);
            }
            return root;
        }
    }

    internal static class ZoneBlueprintGhostOwner
    {
        /// <summary>A transparent copy of the source material (or a plain one) in the ghost colour.</summary>
        internal static Material CreateGhostMaterial(Material source, Color color)
        {
            Material ghost = source ? new Material(source) : new Material(Shader.Find("Standard"));
            ghost.name = "HomesteadGhost_" + (source ? source.name : "Plain");
            ghost.color = color;
            // The standard shader's transparent mode, drawn in the transparent queue.
            ghost.SetFloat("_Mode", 3f);
            ghost.renderQueue = 3000;
            return ghost;
        }

        internal static void CopyGhostAlbedo(Material source, Material ghost)
        {
            ghost.mainTexture = source.mainTexture;
        }
    }

    internal static class ZoneTransformPayload
    {
        internal static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
