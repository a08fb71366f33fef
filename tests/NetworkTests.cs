using System.Linq;
using Xunit;

namespace Homestead.Tests
{
    public class NetworkTests
    {
        // A client process connects over loopback: the host gets a ready peer, the plug-in's
        // hello (int) and the delivery's claim (package) from the client run on the host, and the
        // client's own player object shows on the host owned by the client.
        [Fact]
        public void ClientProcessReachesTheHost()
        {
            using var world = new TestWorld();
            world.StartClient();
            Assert.True(TestWorld.RunUntil(() => ZNet.instance.GetPeers().Any(peer => !peer.m_characterID.IsNone())));
            ZNetPeer peer = ZNet.instance.GetPeers().Single();
            ZPackage claim = null;
            peer.m_rpc.Register<ZPackage>("zenritor.Homestead_ClaimPurchaseV1", (_, package) => claim = package);

            Assert.True(TestWorld.RunUntil(() => claim != null));
            Assert.True(ZoneBlueprintPurchaseDelivery.CanRecover(peer.m_uid));
            Assert.Equal(ZNet.instance.GetWorldUID(), claim.ReadLong());
            ZDO player = ZDOMan.instance.GetZDO(peer.m_characterID);
            Assert.Equal(peer.m_uid, player.GetOwner());
            Assert.NotEqual(0L, player.GetLong(ZDOVars.s_playerID));
        }

        // A chest that the client placed, and so owns, is opened by the host: the client hands it
        // over first, and the host then owns it.
        [Fact]
        public void ChestOfTheOtherSideIsHandedOverWhenOpened()
        {
            using var world = new TestWorld();
            world.StartClient();
            Assert.True(TestWorld.RunUntil(() => ZNet.instance.GetPeers().Count == 1));
            world.Client("place piece_chest_wood 2 0");
            ZDO chest = null;
            Assert.True(TestWorld.RunUntil(() => ZNetScene.instance.FindInstance(chest = ZDOMan.instance.Objects
                .FirstOrDefault(o => o.GetPrefab() == "piece_chest_wood".GetStableHashCode()))));
            Container container = ZNetScene.instance.FindInstance(chest).GetComponent<Container>();
            Assert.False(chest.IsOwner());
            Assert.True(container.Interact(world.Player, false, false));
            Assert.True(TestWorld.RunUntil(() => InventoryGui.instance.m_currentContainer == container));
            Assert.True(chest.IsOwner());
        }
    }
}
