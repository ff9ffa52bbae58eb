/*
 * Checks blocks that carry a chosen material end to end: drawn with that material's texture,
 * crafted with the material passed into the output, and shown in the handbook with only that
 * material's recipes. Bench writes a material-type-to-code map into a matbench stack's attributes
 * with BlockBehaviorMaterials.WriteTypes, and TypesOf reads the map back from crafted or recipe
 * outputs. Craft fills a grid and runs the first grid recipe that matches it.
 */
using System.Linq;
using System.Threading;
using UniversalDisplayLib.Materials;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;
using Xunit;

namespace UniversalDisplayLib.Tests
{
    public class MaterialsTests
    {
        /// <summary>
        /// Each pair maps a material type to its code; a repeated type would make ToDictionary
        /// throw.
        /// </summary>
        static ItemStack Bench(GameHost game, EnumAppSide side, params (string type, string code)[] types)
        {
            var stack = new ItemStack(game.Block("udtest:matbench", side));
            BlockBehaviorMaterials.WriteTypes(stack.Attributes, types.ToDictionary(t => t.type, t => t.code));
            return stack;
        }

        // The player's 3x3 crafting grid with planks in its top left 2x2; null when no recipe takes them.
        static ItemStack Craft(GameHost game, params string[] woods)
        {
            var world = game.ServerWorld;
            var grid = Enumerable.Range(0, 9).Select(_ => new ItemSlot(null)).ToArray();
            var cells = new[] { 0, 1, 3, 4 };
            for (int i = 0; i < woods.Length; i++) grid[cells[i]].Itemstack = new ItemStack(world.GetItem(new AssetLocation("udtest:matplank-" + woods[i])));
            // 3 is the grid width, so cells 0, 1, 3 and 4 form the top-left square; the first
            // matching recipe decides the output.
            var recipe = world.GridRecipes.FirstOrDefault(r => r.Matches(game.ServerPlayer, world, grid, 3));
            if (recipe == null) return null;
            var output = new ItemSlot(null);
            recipe.GenerateOutputStack(grid, output);
            return output.Itemstack;
        }

        [Fact]
        public void PlacedMaterialBlockIsDrawnWithItsMaterialTexture()
        {
            using var game = TestGame.Start();
            var pos = new BlockPos(10, 5, 10);
            // Placed from an oak stack; stepping lets the client's block entity pick up the key.
            game.PlaceBlock("udtest:matbench", pos, Bench(game, EnumAppSide.Server, ("wood", "oak")));
            game.Step(200);
            Assert.Equal("oak", game.BlockEntity(pos, EnumAppSide.Client).GetBehavior<BEBehaviorMaterials>().Key);
            // The oak texture composed for this block must be in the client's atlas after placing.
            var oak = game.Client.BlockTextureAtlas[new AssetLocation("udtest:block/matoak++0~udtest:block/matgrain")];
            Assert.NotNull(oak);
            var mesh = game.BlockMeshes[pos].Meshes.Single();
            Assert.True(mesh.VerticesCount > 0);
            // Every vertex UV falls inside oak's atlas rectangle, so no face is drawn from another
            // texture.
            for (int i = 0; i < mesh.VerticesCount; i++)
            {
                Assert.InRange(mesh.Uv[i * 2], oak.x1, oak.x2);
                Assert.InRange(mesh.Uv[i * 2 + 1], oak.y1, oak.y2);
            }
            // asked for off the main thread, a material texture is queued (the display waits), then put in the atlas
            var grain = new[] { "udtest:block/matgrain" };
            bool ready = true;
            // Off the main thread TryGet returns false instead of building the texture there.
            var worker = new Thread(() => ready = MaterialTextures.TryGet(game.Client, "udtest:block/matpine", grain, pos, out _));
            worker.Start();
            worker.Join();
            Assert.False(ready);
            // Pump runs the queued work on the main thread; afterwards the same request succeeds
            // at once.
            game.Pump();
            Assert.True(MaterialTextures.TryGet(game.Client, "udtest:block/matpine", grain, null, out _));
        }

        [Fact]
        public void LetteredRecipeNeedsOneMaterialAndGivesItToTheOutput()
        {
            using var game = TestGame.Start();
            // Four pine planks make a bench whose "wood" type is pine.
            var bench = Craft(game, "pine", "pine", "pine", "pine");
            Assert.Equal("udtest:matbench", bench.Collectible.Code.ToString());
            Assert.Equal("pine", BlockBehaviorMaterials.TypesOf(bench.Attributes)["wood"]);
            // Mixed woods match no recipe, so Craft returns null.
            Assert.Null(Craft(game, "oak", "pine", "oak", "oak"));
        }

        [Fact]
        public void MaterialPageShowsOnlyItsMaterialsRecipes()
        {
            using var game = TestGame.Start();
            // The stack sets both wood and cloth; the single slideshow lists only recipes whose
            // output wood is oak.
            var page = new GuiHandbookItemStackPage(game.Client, Bench(game, EnumAppSide.Client, ("wood", "oak"), ("cloth", "red")));
            var text = page.ComposePage(game.Client);
            var slides = Assert.Single(text.OfType<SlideshowGridRecipeTextComponent>());
            Assert.Equal(new[] { "oak" }, slides.GridRecipesAndUnnamedIngredients.Select(r => BlockBehaviorMaterials.TypesOf(r.Recipe.Output.ResolvedItemStack.Attributes)["wood"]));
            Assert.Contains("udtest", text);
        }
    }
}
