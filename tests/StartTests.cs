using System;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Homestead.Tests
{
    public class StartTests
    {
        // The plug-in started as the example starts it has its patches in place, and turning the
        // mesh-merge setting off raises the event the previews listen to.
        [Fact]
        public void PluginStartsWithPatchesAndLiveSettings()
        {
            using var world = new TestWorld();
            Assert.Contains(HomesteadPlugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), "Interact")).Owners);
            int raised = 0;
            EventHandler handler = (_, _) => raised++;
            BlueprintConfig.PlanPreviewMeshMergeChanged += handler;
            try { world.Plugin.Config.Bind("Preview", "MeshMerge", true, "").Value = false; }
            finally { BlueprintConfig.PlanPreviewMeshMergeChanged -= handler; }
            Assert.Equal(1, raised);
            Assert.False(BlueprintConfig.PlanPreviewMeshMerge);
        }
    }
}
