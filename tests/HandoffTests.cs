using System.IO;
using System.Reflection;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Homestead.Tests
{
    public class HandoffTests
    {
        /// <summary>Prices "hut" through a price chest beside the player.</summary>
        private static void Price(TestWorld world, string price)
        {
            TestWorld.SaveBlueprint("hut", "wood_wall");
            TestWorld.Place("piece_chest_barrel_blueprint_store_price", new Vector3(5, 0, 0)).Interact(world.Player, false, false);
            Assert.True(Terminal.instance.TryRunCommand("hs_price hut " + price));
        }

        /// <summary>
        /// The host prices "hut" at 3 wood and 2 stone; the client's purchase chest beside it takes
        /// 3 wood and the given stone, and the client confirms it. Returns the payout chest.
        /// </summary>
        private static Container ClientConfirms(TestWorld world, int stone)
        {
            Container payout = TestWorld.Place("piece_chest_blackmetal_blueprint_store_payout", new Vector3(6, 0, 0));
            Price(world, "Wood:3 Stone:2");
            world.StartClient();
            Assert.True(TestWorld.RunUntil(() => ZNet.instance.GetPeers().Count == 1));
            world.Client("place piece_chest_blueprint_store_purchase 2 0");
            Assert.True(TestWorld.RunUntil(() => Purchase()?.GetString("hs_store_listing").Length > 0));
            world.Client("give Wood 3"); world.Client("give Stone " + stone); world.Client("stackall");
            Assert.True(TestWorld.RunUntil(() => Purchase().GetString("hs_store_paid").Length > 0), world.ClientLog);
            world.Client("use confirm");
            return payout;
        }

        private static ZDO Purchase() => ZDOMan.instance.Objects.FirstOrDefault(o => o.GetPrefab() == ZoneBlueprintStoreChestPrefab.PurchasePrefabHash);

        // The host prices "hut"; the client's purchase chest is paid and confirmed on the client,
        // handed to the host, which takes it and confirms; the client is told, fetches the paid
        // receipt, saves the blueprint and acknowledges it.
        [Fact]
        public void ClientPurchaseIsConfirmedByTheHostAndDelivered()
        {
            using var world = new TestWorld();
            Container payout = ClientConfirms(world, 2);

            Assert.True(TestWorld.RunUntil(() => world.ClientSaid("The blueprint is bought.")), world.ClientLog);
            Assert.Equal(ZNet.GetUID(), Purchase().GetOwner());
            Assert.True(Purchase().GetBool("hs_store_confirmed"));
            Assert.Equal(3, world.Count(payout.GetInventory(), "Wood"));
            string file = Path.Combine(world.ClientBlueprintFolder, "hut.yaml");
            Assert.True(TestWorld.RunUntil(() => File.Exists(file) && ZoneBlueprintStoreDraftRepository.LoadCatalogForEdit().PendingDeliveries.Count == 0, 30f));
            Assert.Equal("hut", HomesteadYaml.Deserialize<ZoneBlueprintFile>(File.ReadAllText(file)).Name);
        }
    
        // A client's purchase one stone short is refused by the host, which then owns the chest; the
        // buyer opens it again, which hands it back, pays the rest and confirms on the second try.
        [Fact]
        public void RefusedPurchaseIsConfirmedOnTheSecondTry()
        {
            using var world = new TestWorld();
            Container payout = ClientConfirms(world, 1);
            Assert.True(TestWorld.RunUntil(() => world.ClientSaid("The price is not paid in full.")), world.ClientLog);
            Assert.Equal(ZNet.GetUID(), Purchase().GetOwner());

            world.Client("use");
            Assert.True(TestWorld.RunUntil(() => Purchase().GetOwner() != ZNet.GetUID() && Purchase().GetInt(ZDOVars.s_inUse) == 1), world.ClientLog);
            world.Client("give Stone 1"); world.Client("stackall"); world.Client("close");
            Assert.True(TestWorld.RunUntil(() => Purchase().GetString("hs_store_paid").Contains("Stone: 2") && Purchase().GetInt(ZDOVars.s_inUse) == 0), world.ClientLog);
            world.Client("use confirm");
            Assert.True(TestWorld.RunUntil(() => world.ClientSaid("The blueprint is bought.")), world.ClientLog);
            Assert.Equal(2, world.Count(payout.GetInventory(), "Stone"));
        }

        // A paid receipt waiting on the host is fetched by its buyer's client when it connects,
        // saved and acknowledged; receipts of another world or another player stay unseen.
        [Fact]
        public void PendingReceiptIsRecoveredByItsBuyerOnly()
        {
            using var world = new TestWorld();
            Directory.CreateDirectory(ZoneBlueprintStoreDraftRepository.StoreFolder);
            File.WriteAllText(Path.Combine(ZoneBlueprintStoreDraftRepository.StoreFolder, "tower.yaml"),
                HomesteadYaml.Serialize(new ZoneBlueprintFile { Name = "tower" }));
            world.StartClient();
            ZDO buyer = null;
            // The catalog is written as soon as the client's player is known, before its first poll is answered.
            Assert.True(TestWorld.RunUntil(() =>
            {
                buyer = ZDOMan.instance.Objects.FirstOrDefault(o => o.GetOwner() != ZNet.GetUID() && o.GetLong(ZDOVars.s_playerID) != 0L);
                if (buyer == null) return false;
                long id = buyer.GetLong(ZDOVars.s_playerID), worldId = ZNet.instance.GetWorldUID();
                ZonePurchaseReceipt Receipt(string name, long receiptWorld, long player) => new ZonePurchaseReceipt { Paid = true, World = receiptWorld,
                    Buyer = player, Platform = "Player_" + player, BlueprintFile = "tower.yaml", Name = name };
                var catalog = new ZoneBlueprintStoreCatalog();
                catalog.PendingDeliveries.Add(Receipt("otherworld", worldId + 1, id));
                catalog.PendingDeliveries.Add(Receipt("tower", worldId, id));
                catalog.PendingDeliveries.Add(Receipt("otherplayer", worldId, id + 1));
                Assert.True(ZoneBlueprintStoreDraftRepository.TrySaveCatalogImmediate(catalog, out _));
                return true;
            }));
            Assert.True(TestWorld.RunUntil(() => ZoneBlueprintStoreDraftRepository.LoadCatalogForEdit().PendingDeliveries.Count == 2, 30f), world.ClientLog);
            Assert.Equal(new[] { "tower.yaml" }, Directory.GetFiles(world.ClientBlueprintFolder).Select(Path.GetFileName).ToArray());
            Assert.Equal(new[] { "otherworld", "otherplayer" },
                ZoneBlueprintStoreDraftRepository.LoadCatalogForEdit().PendingDeliveries.Select(r => r.Name).ToArray());
            Assert.True(TestWorld.RunUntil(() => world.ClientSaid("A paid blueprint purchase was recovered.")));
        }
    
        // A listing priced on a client is bought on the host: the host keeps the blueprint that came
        // with the price chest and delivers it, and holds the client's payout chest to add the payment.
        [Fact]
        public void ListingPricedOnAClientIsDeliveredAndPaidOut()
        {
            using var world = new TestWorld();
            Directory.CreateDirectory(world.ClientBlueprintFolder);
            File.WriteAllText(Path.Combine(world.ClientBlueprintFolder, "hut.yaml"), HomesteadYaml.Serialize(new ZoneBlueprintFile { Name = "hut" }));
            world.StartClient();
            world.Client("move 5 0"); world.Client("place piece_chest_barrel_blueprint_store_price 5 0");
            world.Client("place piece_chest_blackmetal_blueprint_store_payout 6 0");
            world.Client("use"); world.Client("hs_price hut Wood:2 Stone:1"); world.Client("close");
            Assert.True(TestWorld.RunUntil(() => ZDOMan.instance.Objects.Any(o => o.GetPrefab() == ZoneBlueprintStoreChestPrefab.PricePrefabHash
                && o.GetString("hs_store_offer").Length > 0) && ZDOMan.instance.Objects.Any(o => o.GetPrefab() == ZoneBlueprintStoreChestPrefab.PayoutPrefabHash)), world.ClientLog);
            Container purchase = TestWorld.Place("piece_chest_blueprint_store_purchase", new Vector3(3, 0, 0));
            Assert.True(TestWorld.RunUntil(() => Purchase().GetString("hs_store_listing").Length > 0));
            world.Give("Wood", 2); world.Give("Stone", 1);
            purchase.StackAll();
            Assert.True(StoreChestTests.Confirm(world, purchase));
            Assert.Contains("The blueprint is bought.", world.Player.m_messages);
            Assert.True(TestWorld.RunUntil(() => File.Exists(Path.Combine(ZoneBlueprintCommands.BlueprintFolder, "hut.yaml")), 30f));

            world.Client("move 6 0"); world.Client("use");
            Assert.True(TestWorld.RunUntil(() => world.ClientSaid("store_payout: Wood x2, Stone x1")), world.ClientLog);
        }

        // While its hand-off is under way on a client, a purchase chest takes no payment, cannot be
        // opened and its view does not count as owned.
        [Fact]
        public void FrozenPurchaseChestTakesNoPaymentAndStaysShut()
        {
            using var world = new TestWorld(asClient: true);
            Price(world, "Wood:2");
            Container purchase = TestWorld.Place("piece_chest_blueprint_store_purchase", new Vector3(2, 0, 0));
            Assert.True(TestWorld.RunUntil(() => StoreChestTests.Confirm(world, purchase)));
            world.Give("Wood", 2);
            purchase.StackAll();
            Assert.Equal(2, world.Count(world.Player.GetInventory(), "Wood"));
            ZNetView view = purchase.GetComponent<ZNetView>();
            Assert.Equal("", view.GetZDO().GetString("hs_store_paid"));
            view.InvokeRPC("RequestOpen", world.Player.GetPlayerID());
            Assert.Null(InventoryGui.instance.m_currentContainer);
            Assert.False(view.IsOwner());
        }

        // The host refuses a hand-off whose snapshot changed a store field, and one whose owner
        // revision is stale: the chest stays the client's, unchanged.
        [Fact]
        public void HostRefusesAChangedOrStaleHandOff()
        {
            using var world = new TestWorld();
            Price(world, "Wood:3");
            world.StartClient();
            world.Client("place piece_chest_blueprint_store_purchase 2 0");
            Assert.True(TestWorld.RunUntil(() => Purchase()?.GetString("hs_store_listing").Length > 0
                && ZDOMan.instance.GetZDO(ZNet.instance.GetPeers().Single().m_characterID) != null));
            ZNetPeer peer = ZNet.instance.GetPeers().Single();
            ZDO chest = Purchase();
            string offer = chest.GetString("hs_store_offer");
            void Request(ushort revision, string snapshotOffer)
            {
                var copy = new ZDO { m_uid = new ZDOID(7L, 7u) };
                var data = new ZPackage();
                chest.Serialize(data);
                copy.Deserialize(new ZPackage(data.GetArray()));
                copy.Set("hs_store_offer", snapshotOffer);
                var items = new ZPackage();
                new Inventory("", 1, 1).Save(items);
                copy.Set(ZDOVars.s_items, items.GetArray());
                var snapshot = new ZPackage();
                copy.Serialize(snapshot);
                copy.Reset();
                var request = new ZPackage();
                request.Write(System.Guid.NewGuid().ToString("N")); request.Write(ZNet.instance.GetWorldUID()); request.Write(chest.m_uid);
                request.Write(peer.m_characterID); request.Write(revision); request.Write(chest.DataRevision);
                request.Write(chest.GetPosition()); request.Write(snapshot.GetArray());
                typeof(ZoneBlueprintPurchaseHandoff).GetMethod("ReceiveRequest", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { peer, new ZPackage(request.GetArray()) });
                Assert.Equal(peer.m_uid, chest.GetOwner());
                Assert.Equal(offer, chest.GetString("hs_store_offer"));
            }
            Request(chest.OwnerRevision, "another offer");
            Request((ushort)(chest.OwnerRevision + 1), offer);
        }

        // On a client, an answer to its hand-off whose hash does not match is ignored and the chest
        // stays frozen and owned; the host's own answer then unfreezes it, gives it to the host
        // and is shown.
        [Fact]
        public void AnswerWithAnotherHashIsIgnored()
        {
            using var world = new TestWorld(asClient: true);
            Assert.True(TestWorld.RunUntil(() => ZNet.instance.GetServerPeer()?.IsReady() == true));
            Price(world, "Wood:1");
            Container purchase = TestWorld.Place("piece_chest_blueprint_store_purchase", new Vector3(2, 0, 0));
            ZDO zdo = purchase.GetComponent<ZNetView>().GetZDO();
            world.Give("Wood", 1);
            Assert.True(TestWorld.RunUntil(() => { purchase.StackAll(); return zdo.GetString("hs_store_paid").Length > 0; }));
            Assert.True(TestWorld.RunUntil(() => StoreChestTests.Confirm(world, purchase)));

            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            object request = typeof(ZoneBlueprintPurchaseHandoff).GetField("_client", hidden).GetValue(null);
            var answer = new ZPackage();
            answer.Write((string)request.GetType().GetField("Nonce", hidden).GetValue(request)); answer.Write("another hash");
            answer.Write(zdo.m_uid); answer.Write(42L); answer.Write((ushort)(zdo.OwnerRevision + 1)); answer.Write(false);
            answer.Write(HomesteadYaml.Serialize(ZoneBlueprintStoreDtos.Status("confirm", true, "Forged"))); answer.Write(new byte[0]);
            typeof(ZoneBlueprintPurchaseHandoff).GetMethod("ReceiveResponse", hidden)
                .Invoke(null, new object[] { ZNet.instance.GetServerPeer(), new ZPackage(answer.GetArray()) });
            Assert.True(ZoneBlueprintPurchaseHandoff.IsFrozen(purchase));
            Assert.Equal(ZNet.GetUID(), zdo.GetOwner());
            Assert.DoesNotContain("Forged", world.Player.m_messages);

            Assert.True(TestWorld.RunUntil(() => !ZoneBlueprintPurchaseHandoff.IsFrozen(purchase)));
            Assert.Equal(ZNet.instance.GetServerPeer().m_uid, zdo.GetOwner());
            Assert.Contains("The seller has no payout chest.", world.Player.m_messages);
        }
    }
}
