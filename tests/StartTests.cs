using System;
using Xunit;

namespace Homestead.Tests
{
    public class StartTests
    {
        // In the plug-in started as the example starts it, turning the mesh-merge setting off
        // raises the event the previews listen to.
        [Fact]
        public void PluginStartsWithLiveSettings()
        {
            using var world = new TestWorld();
            int raised = 0;
            EventHandler handler = (_, _) => raised++;
            BlueprintConfig.PlanPreviewMeshMergeChanged += handler;
            try { world.Plugin.Config.Bind("Preview", "MeshMerge", true, "").Value = false; }
            finally { BlueprintConfig.PlanPreviewMeshMergeChanged -= handler; }
            Assert.Equal(1, raised);
        }
    }
}
