using System.Linq;
using UnityEngine;
using Xunit;

namespace Homestead.Tests
{
    public class PlanChestTests
    {
        // A wall (2 wood) and a floor (6 stone): hover lists both, and without the CraftFrom
        // add-on opening the chest pulls only those from the player at once before it opens.
        [Fact]
        public void HoverListsMissingAndOpenPullsOnlyThem()
        {
            using var world = new TestWorld();
            Assert.False(CraftFromCompat.IsInstalled || CraftFromCompat.IsAvailable);
            Container chest = world.PlacePlan("hut", "wood_wall", "stone_floor");
            string hover = chest.GetHoverText();
            Assert.Contains("hut", hover);
            Assert.Contains("Wood x2", hover);
            Assert.Contains("Stone x6", hover);
            world.Give("Wood", 5); world.Give("Stone", 10); world.Give("Resin", 3);

            Assert.True(chest.Interact(world.Player, false, false));
            Assert.Same(chest, InventoryGui.instance.m_currentContainer);
            Assert.Equal(2, world.Count(chest.GetInventory(), "Wood"));
            Assert.Equal(6, world.Count(chest.GetInventory(), "Stone"));
            Assert.Equal(0, world.Count(chest.GetInventory(), "Resin"));
            Assert.Equal(3, world.Count(world.Player.GetInventory(), "Wood"));
        }

        // With pull-on-open off, the open chest's grid shows what is missing at its top row, and
        // Stack All takes only that.
        [Fact]
        public void OverlayShowsMissingAndStackAllTakesOnlyThem()
        {
            using var world = new TestWorld();
            world.Plugin.Config.Bind("Chests", "PullMaterialsOnOpen", true, "").Value = false;
            Container chest = world.PlacePlan("hut", "wood_wall", "stone_floor");
            world.Give("Wood", 5); world.Give("Stone", 10);
            chest.Interact(world.Player, false, false);
            InventoryGrid grid = InventoryGui.instance.m_containerGrid;
            grid.m_scrollbar.value = 0f;
            EngineLoop.Tick();
            Assert.Equal(new[] { "Wood x2", "Stone x6" }, grid.m_slotLabels.Values.ToArray());
            Assert.Equal(1f, grid.m_scrollbar.value);

            chest.StackAll();
            Assert.Equal(2, world.Count(chest.GetInventory(), "Wood"));
            Assert.Equal(6, world.Count(chest.GetInventory(), "Stone"));
            Assert.Equal(4, world.Count(world.Player.GetInventory(), "Stone"));
        }

        // With every material in, the hotkey confirm uses them, builds both pieces where the plan
        // puts them and marks the plan confirmed.
        [Fact]
        public void ConfirmBuildsThePieces()
        {
            using var world = new TestWorld();
            Container chest = world.PlacePlan("hut", "wood_wall", "stone_floor");
            world.Give("Wood", 2); world.Give("Stone", 6);
            chest.StackAll();
            Input.Press(KeyCode.G);
            try { Assert.True(chest.Interact(world.Player, false, false)); }
            finally { Input.Release(KeyCode.G); }
            ZDO plan = chest.GetComponent<ZNetView>().GetZDO();
            Assert.True(plan.GetBool("hs_plan_confirmed"));
            Assert.Equal(0, chest.GetInventory().NrOfItems());
            ZDO wall = ZDOMan.instance.Objects.Single(o => o.GetPrefab() == "wood_wall".GetStableHashCode());
            Assert.Equal(plan.GetPosition() + new Vector3(2, 0, 0), wall.GetPosition());
            Assert.Single(ZDOMan.instance.Objects, o => o.GetPrefab() == "stone_floor".GetStableHashCode());
            Assert.Empty(chest.GetComponentsInChildren<ZoneBlueprintPlanPreview>(true));
        }

        // One stone short: the confirm is refused with a message naming it, and nothing changes.
        [Fact]
        public void ConfirmWithAMaterialShortIsRefused()
        {
            using var world = new TestWorld();
            Container chest = world.PlacePlan("hut", "wood_wall", "stone_floor");
            world.Give("Wood", 2); world.Give("Stone", 5);
            chest.StackAll();
            Input.Press(KeyCode.G);
            try { Assert.False(chest.Interact(world.Player, false, false)); }
            finally { Input.Release(KeyCode.G); }
            Assert.Contains("Stone x1", world.Player.m_messages.Last());
            Assert.False(chest.GetComponent<ZNetView>().GetZDO().GetBool("hs_plan_confirmed"));
            Assert.Equal(7, chest.GetInventory().GetAllItems().Sum(item => item.m_stack));
            Assert.DoesNotContain(ZDOMan.instance.Objects, o => o.GetPrefab() == "wood_wall".GetStableHashCode());
        }
    }
}
