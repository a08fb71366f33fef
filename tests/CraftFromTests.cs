using System.Linq;
using UnityEngine;
using Xunit;

namespace Homestead.Tests
{
    public class CraftFromTests
    {
        // With the add-on installed, opening a plan chest defers the open: a press while the
        // deposit is pending is swallowed, and on the add-on's frame exactly the missing
        // materials move in and the chest opens.
        [Fact]
        public void OpenPullsTheMissingThroughTheAddOnThenOpens()
        {
            using var world = new TestWorld(craftFrom: true);
            Assert.True(CraftFromCompat.IsAvailable);
            Container chest = world.PlacePlan("hut", "wood_wall", "stone_floor");
            world.Give("Wood", 5); world.Give("Stone", 10);

            Assert.True(chest.Interact(world.Player, false, false));
            Assert.True(chest.Interact(world.Player, false, false));
            Assert.Null(InventoryGui.instance.m_currentContainer);
            Assert.Equal(0, chest.GetInventory().NrOfItems());

            Assert.True(TestWorld.RunUntil(() => InventoryGui.instance.m_currentContainer == chest, 5f));
            Assert.Equal(2, world.Count(chest.GetInventory(), "Wood"));
            Assert.Equal(6, world.Count(chest.GetInventory(), "Stone"));
            Assert.Equal(3, world.Count(world.Player.GetInventory(), "Wood"));
            Assert.Equal(4, world.Count(world.Player.GetInventory(), "Stone"));
        }

        // A purchase chest's open pays what the price still misses through the add-on.
        [Fact]
        public void PurchaseOpenPaysThroughTheAddOn()
        {
            using var world = new TestWorld(craftFrom: true);
            var (_, purchase, _) = StoreChestTests.OpenStore(world);
            world.Give("Wood", 10); world.Give("Stone", 10);
            Assert.True(purchase.Interact(world.Player, false, false));
            Assert.True(TestWorld.RunUntil(() => InventoryGui.instance.m_currentContainer == purchase, 5f));
            Assert.Equal(7, world.Count(world.Player.GetInventory(), "Wood"));
            Assert.Equal(8, world.Count(world.Player.GetInventory(), "Stone"));
            Assert.DoesNotContain("Missing", purchase.GetHoverText());
        }

        // Breaking a plan chest cancels its pending deposit and releases its preview before the
        // chest goes: owned by another side, the chest still stands after the destroy's prefix.
        [Fact]
        public void DestroyCancelsThePendingDepositAndReleasesThePreview()
        {
            using var world = new TestWorld(craftFrom: true);
            Container chest = world.PlacePlan("hut", "wood_wall");
            ZoneBlueprintPlanPreview preview = chest.GetComponentsInChildren<ZoneBlueprintPlanPreview>(true).Single();
            world.Give("Wood", 5);
            Assert.True(chest.Interact(world.Player, false, false));
            chest.GetComponent<ZNetView>().GetZDO().SetOwner(42L);
            chest.GetComponent<WearNTear>().Destroy();
            Assert.True(chest);
            Assert.False(preview);
            Assert.False(CraftFromCompat.IsBusy(chest));
        }

        // A full plan chest refuses the deposit: the add-on rolls it back and the player keeps it.
        [Fact]
        public void FullChestRefusesTheDeposit()
        {
            using var world = new TestWorld(craftFrom: true);
            Container chest = world.PlacePlan("hut", "wood_wall");
            ItemDrop.ItemData resin = ObjectDB.instance.GetItemPrefab("Resin").GetComponent<ItemDrop>().m_itemData.Clone();
            resin.m_stack = 500;
            chest.GetInventory().AddItem(resin);
            world.Give("Wood", 5);
            Assert.True(chest.Interact(world.Player, false, false));
            Assert.True(TestWorld.RunUntil(() => !CraftFromCompat.IsBusy(chest), 5f));
            Assert.Equal(5, world.Count(world.Player.GetInventory(), "Wood"));
            Assert.Equal(0, world.Count(chest.GetInventory(), "Wood"));
        }

        // A chest another player has open is not trusted: with pull-on-open off the press is
        // swallowed instead of opening it.
        [Fact]
        public void BlockedChestSwallowsThePress()
        {
            using var world = new TestWorld(craftFrom: true);
            world.Plugin.Config.Bind("Chests", "PullMaterialsOnOpen", true, "").Value = false;
            Container chest = world.PlacePlan("hut", "wood_wall");
            chest.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_inUse, 1);
            Assert.True(chest.Interact(world.Player, false, false));
            Assert.Null(InventoryGui.instance.m_currentContainer);
            chest.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_inUse, 0);
            Assert.True(chest.Interact(world.Player, false, false));
            Assert.Same(chest, InventoryGui.instance.m_currentContainer);
        }

        // Plan chests take deposits only before confirmation and with a name; purchase chests
        // only in buy mode, from their buyer, with a listing, before confirmation; price chests never.
        [Fact]
        public void CanDepositFollowsTheChestRules()
        {
            using var world = new TestWorld();
            long me = world.Player.GetPlayerID();
            Container plan = world.PlacePlan("hut", "wood_wall");
            ZDO planZdo = plan.GetComponent<ZNetView>().GetZDO();
            Assert.True(CraftFromCompat.CanDeposit(plan, me));
            Assert.False(CraftFromCompat.CanDeposit(plan, 0L));
            planZdo.Set("hs_blueprint_name", " ");
            Assert.False(CraftFromCompat.CanDeposit(plan, me));
            planZdo.Set("hs_blueprint_name", "hut");
            planZdo.Set("hs_plan_confirmed", true);
            Assert.False(CraftFromCompat.CanDeposit(plan, me));

            var (price, purchase, _) = StoreChestTests.OpenStore(world);
            ZDO zdo = purchase.GetComponent<ZNetView>().GetZDO();
            Assert.False(CraftFromCompat.CanDeposit(price, me));
            Assert.True(CraftFromCompat.CanDeposit(purchase, me));
            Assert.False(CraftFromCompat.CanDeposit(purchase, me + 1));
            zdo.Set("hs_store_mode", "sell");
            Assert.False(CraftFromCompat.CanDeposit(purchase, me));
            zdo.Set("hs_store_mode", "buy");
            zdo.Set("hs_store_confirmed", true);
            Assert.False(CraftFromCompat.CanDeposit(purchase, me));
        }
    }
}
