using System.Linq;
using UnityEngine;
using Xunit;

namespace Homestead.Tests
{
    public class PreviewTests
    {
        private static readonly string[] EightWallsAndAFloor = Enumerable.Repeat("wood_wall", 8).Append("stone_floor").ToArray();

        private static ZoneBlueprintPlanPreview PreviewOf(Component chest) => chest.GetComponentsInChildren<ZoneBlueprintPlanPreview>(true).Single();

        private static MeshRenderer Piece(ZoneBlueprintPlanPreview preview, int index) => preview.transform.GetChild(index).GetComponent<MeshRenderer>();

        /// <summary>The shown merged meshes of ready pieces, with their vertex counts.</summary>
        private static int[] ReadyBatches(GameObject root) => root.GetComponentsInChildren<MeshRenderer>(true)
            .Where(r => r.gameObject.name == "HomesteadPlanBatch" && r.enabled).Select(r => r.GetComponent<MeshFilter>().sharedMesh.vertexCount).ToArray();

        // A plan's ghost: pending pieces are transparent ghosts; as the wood comes in, the eight
        // walls turn ready and merge into one batch while the floor stays a ghost; the stone
        // then makes the floor ready and the ghosts take the ready colour.
        [Fact]
        public void PlanPreviewFollowsTheMaterials()
        {
            using var world = new TestWorld();
            Container chest = world.PlacePlan("hall", EightWallsAndAFloor);
            ZoneBlueprintPlanPreview preview = PreviewOf(chest);
            Assert.StartsWith("HomesteadGhost_", Piece(preview, 0).sharedMaterial.name);
            Assert.Empty(ReadyBatches(preview.gameObject));

            world.Give("Wood", 16);
            chest.StackAll();
            Assert.Equal(new[] { 64 }, ReadyBatches(preview.gameObject));
            Assert.False(Piece(preview, 0).enabled);
            Assert.Equal("wood_wall", Piece(preview, 0).sharedMaterial.name);
            Material ghost = Piece(preview, 8).sharedMaterial;
            Assert.Equal("HomesteadGhost_stone_floor", ghost.name);
            Assert.Equal(0.7f, ghost.color.g);

            world.Give("Stone", 6);
            chest.StackAll();
            Assert.Equal("stone_floor", Piece(preview, 8).sharedMaterial.name);
            Assert.Equal(1f, ghost.color.g);
        }

        // Switching the mesh-merge setting off draws the ready walls one by one; on again, they
        // are merged again.
        [Fact]
        public void MeshMergeSettingRebuildsThePreview()
        {
            using var world = new TestWorld();
            var merge = world.Plugin.Config.Bind("Preview", "MeshMerge", true, "");
            Container chest = world.PlacePlan("hall", EightWallsAndAFloor);
            world.Give("Wood", 16);
            chest.StackAll();
            merge.Value = false;
            EngineLoop.Tick();
            ZoneBlueprintPlanPreview preview = PreviewOf(chest);
            Assert.Empty(ReadyBatches(preview.gameObject));
            Assert.True(Piece(preview, 0).enabled);

            merge.Value = true;
            EngineLoop.Tick();
            Assert.Equal(new[] { 64 }, ReadyBatches(PreviewOf(chest).gameObject));
        }

        // A priced chest shows its blueprint as a locked store preview: ghosts, even with merging
        // off, where a moving one would show the pieces as they are.
        [Fact]
        public void StorePreviewLocksAsGhosts()
        {
            using var world = new TestWorld();
            world.Plugin.Config.Bind("Preview", "MeshMerge", true, "").Value = false;
            TestWorld.SaveBlueprint("hut", "wood_wall");
            Container price = TestWorld.Place("piece_chest_barrel_blueprint_store_price", Vector3.one);
            price.Interact(world.Player, false, false);
            Assert.True(Terminal.instance.TryRunCommand("hs_price hut Wood:3"));
            EngineLoop.Tick();
            ZoneBlueprintPlanPreview preview = PreviewOf(price);
            Assert.Equal("HomesteadGhost_wood_wall", Piece(preview, 0).sharedMaterial.name);
            ZNetScene.instance.Destroy(price.gameObject);
            Assert.False(preview);
        }

        // Merge rules: pieces in one 16×8×16 cell share a batch, a piece in the next cell starts
        // another, and a piece with a non-finite rotation is drawn on its own.
        [Fact]
        public void BatchesFollowCellsAndLeaveOutNonFinitePieces()
        {
            using var world = new TestWorld();
            var file = new ZoneBlueprintFile { Name = "rows" };
            for (int i = 0; i < 8; i++) file.Pieces.Add(new ZoneBlueprintFile.Entry { Prefab = "wood_wall", X = i });
            for (int i = 0; i < 8; i++) file.Pieces.Add(new ZoneBlueprintFile.Entry { Prefab = "wood_wall", X = 16 + i });
            file.Pieces.Add(new ZoneBlueprintFile.Entry { Prefab = "wood_wall", X = 1, Rotation = float.NaN });
            GameObject preview = ZoneBlueprintPlanPreview.CreatePlacementPreview(file, "rows");
            Assert.Equal(new[] { 64, 64 }, ReadyBatches(preview));
            Assert.True(preview.transform.GetChild(16).GetComponent<MeshRenderer>().enabled);
            Assert.False(preview.transform.GetChild(0).GetComponent<MeshRenderer>().enabled);
            Object.Destroy(preview);
        }
    }
}
