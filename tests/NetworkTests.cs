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
    }
}
