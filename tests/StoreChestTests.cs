/*
 * Exercises the blueprint store's three chests on one host: the price chest lists a saved
 * blueprint, the purchase chest takes payment through Stack All, and a confirm moves that payment
 * to the payout chest and records a receipt. OpenStore builds the shared setup that most tests
 * start from, and Confirm performs the hotkey confirm that other test classes also call. Each test
 * makes its own TestWorld and disposes of it, so drafts, receipts and placed chests come from that
 * test alone.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Homestead.Tests
{
    public class StoreChestTests
    {
        /// <summary>
        /// Prefab names for TestWorld.Place; OpenStore puts the price chest at x 5, payout at x 6
        /// and purchase at x 8.
        /// </summary>
        private const string Price = "piece_chest_barrel_blueprint_store_price";
        private const string Purchase = "piece_chest_blueprint_store_purchase";
        private const string Payout = "piece_chest_blackmetal_blueprint_store_payout";

        // The seller prices "hut" at 3 wood and 2 stone through the price chest's editor; a
        // purchase chest beside it takes that listing.
        internal static (Container price, Container purchase, Container payout) OpenStore(TestWorld world)
        {
            TestWorld.SaveBlueprint("hut", "wood_wall");
            Container price = TestWorld.Place(Price, new Vector3(5, 0, 0));
            Container payout = TestWorld.Place(Payout, new Vector3(6, 0, 0));
            // Interacting with the price chest succeeds yet leaves no inventory window open, and
            // the hs_price command that follows sets the listing on it.
            Assert.True(price.Interact(world.Player, false, false));
            Assert.Null(InventoryGui.instance.m_currentContainer);
            Assert.True(Terminal.instance.TryRunCommand("hs_price hut Wood:3 Stone:2"));
            Container purchase = TestWorld.Place(Purchase, new Vector3(8, 0, 0));
            // One engine tick after placing the purchase chest gives it time to take the listing
            // before a test reads its offer or hover text.
            EngineLoop.Tick();
            return (price, purchase, payout);
        }

        internal static bool Confirm(TestWorld world, Container chest)
        {
            // Holding G during Interact makes the interaction a confirm; the finally block
            // releases the key even when Interact throws, so later tests do not see it still held.
            Input.Press(KeyCode.G);
            try { return chest.Interact(world.Player, false, false); }
            finally { Input.Release(KeyCode.G); }
        }

        // The price is saved as a draft and on the chest; the purchase chest's hover shows the
        // listing, its price and what is missing.
        [Fact]
        public void PricedListingReachesThePurchaseChest()
        {
            using var world = new TestWorld();
            var (price, purchase, _) = OpenStore(world);
            ZDO zdo = price.GetComponent<ZNetView>().GetZDO();
            // The draft file is found through the listing id stored on the price chest, and
            // destroying that chest below must remove the file.
            string draft = ZoneBlueprintStoreDraftRepository.DraftPath(zdo.GetString("hs_store_listing"));
            Assert.True(File.Exists(draft));
            Assert.Equal(zdo.GetString("hs_store_offer"), purchase.GetComponent<ZNetView>().GetZDO().GetString("hs_store_offer"));
            // With a price of 3 wood and 2 stone, paying 1 wood leaves Wood 3-1 = 2 and Stone 2
            // missing, as the hover checks.
            world.Give("Wood", 1);
            purchase.StackAll();
            string hover = purchase.GetHoverText();
            Assert.Contains("hut", hover);
            Assert.Contains("Wood x3, Stone x2", hover);
            Assert.Contains("Missing: Wood x2, Stone x2", hover);

            ZNetScene.instance.Destroy(price.gameObject);
            Assert.False(File.Exists(draft));
        }

        // Stack All takes exactly the price and holds it apart; confirm moves it to the payout
        // chest and saves a paid receipt for the buyer. The confirmed chest then takes nothing.
        [Fact]
        public void ConfirmPaysTheSellerAndSavesAReceipt()
        {
            using var world = new TestWorld();
            var (_, purchase, payout) = OpenStore(world);
            world.Give("Wood", 10); world.Give("Stone", 10);
            // From 10 wood and 10 stone, Stack All takes exactly 3 and 2, leaving 7 and 8; the
            // chest's grid stays empty because the payment is held apart from it.
            purchase.StackAll();
            Assert.Equal(7, world.Count(world.Player.GetInventory(), "Wood"));
            Assert.Equal(8, world.Count(world.Player.GetInventory(), "Stone"));
            Assert.Equal(0, purchase.GetInventory().NrOfItems());

            Assert.True(Confirm(world, purchase));
            Assert.True(purchase.GetComponent<ZNetView>().GetZDO().GetBool("hs_store_confirmed"));
            Assert.Equal(3, world.Count(payout.GetInventory(), "Wood"));
            Assert.Equal(2, world.Count(payout.GetInventory(), "Stone"));
            // Exactly one receipt is pending, and it is marked paid for this player and for "hut".
            ZonePurchaseReceipt receipt = Assert.Single(ZoneBlueprintStoreDraftRepository.LoadCatalogForEdit().PendingDeliveries);
            Assert.True(receipt.Paid);
            Assert.Equal(world.Player.GetPlayerID(), receipt.Buyer);
            Assert.Equal("hut", receipt.Name);
            Assert.Contains("The blueprint is bought.", world.Player.m_messages);
            // Once the chest is confirmed, opening it and using Stack All again take nothing, so
            // the player still has 7 wood.
            purchase.Interact(world.Player, false, false);
            purchase.StackAll();
            Assert.Equal(7, world.Count(world.Player.GetInventory(), "Wood"));
        }

        // One stone short: the confirm is refused and nothing moves.
        [Fact]
        public void ConfirmOneItemShortIsRefused()
        {
            using var world = new TestWorld();
            var (_, purchase, payout) = OpenStore(world);
            // 3 wood and 1 stone against a price of 2 stone is one short, so the confirm returns
            // false and neither the payout chest nor the catalog changes.
            world.Give("Wood", 3); world.Give("Stone", 1);
            purchase.StackAll();
            Assert.False(Confirm(world, purchase));
            Assert.Contains("The price is not paid in full.", world.Player.m_messages);
            Assert.Equal(0, payout.GetInventory().NrOfItems());
            Assert.False(purchase.GetComponent<ZNetView>().GetZDO().GetBool("hs_store_confirmed"));
            Assert.Empty(ZoneBlueprintStoreDraftRepository.LoadCatalogForEdit().PendingDeliveries);
        }

        // Paid in full, but asked for by another buyer: refused, and nothing moves.
        [Fact]
        public void ConfirmForAnotherBuyerIsRefused()
        {
            using var world = new TestWorld();
            var (_, purchase, payout) = OpenStore(world);
            world.Give("Wood", 3); world.Give("Stone", 2);
            purchase.StackAll();
            ZDO zdo = purchase.GetComponent<ZNetView>().GetZDO();
            // ExecuteConfirm is called directly with the real listing, offer and chest id but a
            // buyer id one above the player's, and the refusal comes back with the message "The
            // offer has changed."
            var result = ZoneBlueprintStorePurchaseAction.ExecuteConfirm(zdo.GetString("hs_store_listing"), world.Player.GetPlayerID() + 1, "Other", 0L, null,
                out _, zdo.GetString("hs_store_offer"), zdo.m_uid, Vector3.zero);
            Assert.Equal("The offer has changed.", result.Message);
            Assert.Equal(0, payout.GetInventory().NrOfItems());
            Assert.Empty(ZoneBlueprintStoreDraftRepository.LoadCatalogForEdit().PendingDeliveries);
            Assert.False(zdo.GetBool("hs_store_confirmed"));
        }

        // The payout chest refuses Stack All with a message, even of an item that it holds.
        [Fact]
        public void PayoutChestRefusesDeposits()
        {
            using var world = new TestWorld();
            Container payout = TestWorld.Place(Payout, Vector3.one);
            world.Give("Wood", 4);
            // A copy of the player's wood goes into the payout chest first, so the refusal is
            // checked even for an item the chest already holds; the player keeps all 4 wood.
            payout.GetInventory().AddItem(world.Player.GetInventory().GetAllItems()[0].Clone());
            payout.StackAll();
            Assert.Equal(4, world.Count(world.Player.GetInventory(), "Wood"));
            Assert.Contains("Payout chests only give out.", world.Player.m_messages);
        }

        // Destroying an unconfirmed purchase chest gives its buyer back what was paid.
        [Fact]
        public void DestroyingAnUnconfirmedPurchaseRefunds()
        {
            using var world = new TestWorld();
            var (_, purchase, _) = OpenStore(world);
            // A partial payment of 3 wood and 1 stone is taken, and destroying the unconfirmed
            // chest returns exactly those amounts to the player.
            world.Give("Wood", 3); world.Give("Stone", 1);
            purchase.StackAll();
            ZNetScene.instance.Destroy(purchase.gameObject);
            Assert.Equal(3, world.Count(world.Player.GetInventory(), "Wood"));
            Assert.Equal(1, world.Count(world.Player.GetInventory(), "Stone"));
        }
    }
}
