using System.Linq;
using Xunit;

namespace Homestead.Tests
{
    public class NetworkTests
    {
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
