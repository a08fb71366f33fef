/*
 * Blueprint plans: the blueprint file, the plan chest prefab and the anchor on each plan chest,
 * the requirements a plan still misses, the console command that sets a plan, the grid scroll
 * helper, and the visuals and ghost materials of a blueprint's pieces.
 */
using System;
using System.Collections.Generic;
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

    internal static class ZoneBlueprintPlanChestPrefab
    {
        internal const string Name = "piece_chest_wood_blueprint";
        internal static readonly int PrefabHash = Name.GetStableHashCode();
    }

    internal static class ZoneBlueprintCommands
    {
        internal sealed class BlueprintLoadEntry
        {
            internal ZoneBlueprintFile.Entry Entry;
            internal GameObject Prefab;
        }
    }

    internal static class ZoneBlueprintChestInventoryScroll
    {
        internal static void TryKeepContainerGridAtTop(InventoryGrid grid)
        {
        }
    }

    internal sealed class ZoneBlueprintPlanAnchor : MonoBehaviour
    {
        internal static bool TryGetAnchor(Container container, out ZoneBlueprintPlanAnchor anchor)
        {
            anchor = container ? container.GetComponent<ZoneBlueprintPlanAnchor>() : null;
            return anchor;
        }

        internal static void NoteConfirmInputFrame()
        {
        }

        internal void HandleDestroyPrefix(string reason)
        {
        }

        internal bool TryConfirm(Player player) => false;

        internal bool BeginCraftFromPull(Player player, string reason, bool open, Action<int, string> completed) => false;

        internal void TryPullAvailableMaterials(Player player, string reason, bool open)
        {
        }

        internal void Touch()
        {
        }

        internal string GetPlanHoverText() => "";

        internal void DrawRequirementOverlay(InventoryGrid grid)
        {
        }

        internal void TryAcceptAllFromPlayer(Player player)
        {
        }
    }

    internal static class ZoneBlueprintVisuals
    {
        internal static GameObject CreateEntryVisual(ZoneBlueprintFile.Entry entry, GameObject prefab, Transform parent) => null;

        internal static GameObject CreateBlueprintVisualRoot(ZoneBlueprintFile blueprint, string objectName) => new GameObject(objectName);
    }

    internal static class ZoneBlueprintGhostOwner
    {
        internal static Material CreateGhostMaterial(Material source, Color color) => null;

        internal static void CopyGhostAlbedo(Material source, Material ghost)
        {
        }
    }

    internal static class ZoneTransformPayload
    {
        internal static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
