using System.Linq;
using HarmonyLib;
using Homestead;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Homestead.Tests
{
    public class PatchTests
    {
        // Every patch of the plug-in lands on its stand-in target: a missing target, overload or
        // by-name member makes PatchAll throw or leaves a target unpatched.
        [Fact]
        public void AllPatchesApplyToTheStandIns()
        {
            var harmony = new Harmony("test.patches");
            try
            {
                harmony.PatchAll(typeof(HomesteadPlugin).Assembly);
                var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
                foreach (var target in new[] { "WearNTear.Destroy", "ZNetScene.Destroy", "Container.Interact",
                    "Container.GetHoverText", "InventoryGrid.UpdateGui", "InventoryGui.OnStackAll", "Container.StackAll",
                    "ZRoutedRpc.AddPeer", "ZRoutedRpc.RemovePeer", "ZDO.SetOwner", "ZNetView.IsOwner", "Container.Load",
                    "Container.Save", "Container.RPC_RequestOpen", "Container.RPC_RequestStack", "Container.RPC_RequestTakeAll" })
                    Assert.Contains(target, patched);
            }
            finally { harmony.UnpatchAll("test.patches"); }
        }
    }
}
