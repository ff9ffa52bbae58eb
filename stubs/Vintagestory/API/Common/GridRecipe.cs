// Stand-in for the game's Vintagestory.API.Common.GridRecipe: only what the mod calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Vintagestory.API.Common
{
    public partial class GridRecipe : RecipeBase
    {
        public string IngredientPattern;
        public Dictionary<string, CraftingRecipeIngredient> Ingredients = new();
        public int Width = 3;
        public int Height = 3;
        public bool Shapeless;
        public bool Mirrored;
        public string CopyAttributesFrom;
        public string RequiresTrait;
        public CraftingRecipeIngredient[] ResolvedIngredients;

        public bool ResolveIngredients(IWorldAccessor world)
        {
            var pattern = (IngredientPattern ?? "").Replace(",", "").Replace("\t", "");
            ResolvedIngredients = new CraftingRecipeIngredient[Width * Height];
            // Extra pattern characters are dropped and a short pattern leaves empty cells; the
            // game rejects a recipe whose pattern length differs from Width times Height.
            for (int i = 0; i < pattern.Length && i < ResolvedIngredients.Length; i++)
            {
                string key = pattern[i].ToString();
                if (!Ingredients.TryGetValue(key, out var ingredient)) continue;
                var cell = ingredient.Clone();
                cell.Id = key;
                if (!cell.Resolve(world, "grid recipe " + Name)) return false;
                ResolvedIngredients[i] = cell;
            }
            return Output.Resolve(world, "grid recipe " + Name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Matches(IPlayer forPlayer, IWorldAccessor world, ItemSlot[] ingredients, int gridWidth)
        {
            if (ResolvedIngredients == null || ingredients == null || gridWidth <= 0) return false;
            if (Shapeless)
            {
                var free = ResolvedIngredients.Where(c => c != null).ToList();
                foreach (var stack in ingredients.Select(s => s?.Itemstack).Where(s => s != null))
                {
                    var cell = free.FirstOrDefault(c => c.SatisfiesAsIngredient(stack));
                    if (cell == null) return false;
                    free.Remove(cell);
                }
                return free.Count == 0;
            }
            int gridHeight = ingredients.Length / gridWidth;
            for (int mirror = 0; mirror < (Mirrored ? 2 : 1); mirror++)
            for (int dy = 0; dy <= gridHeight - Height; dy++)
            for (int dx = 0; dx <= gridWidth - Width; dx++)
            {
                bool fits = true;
                for (int i = 0; i < ingredients.Length && fits; i++)
                {
                    int x = i % gridWidth - dx, y = i / gridWidth - dy;
                    var stack = ingredients[i]?.Itemstack;
                    var cell = x >= 0 && y >= 0 && x < Width && y < Height ? ResolvedIngredients[y * Width + (mirror == 1 ? Width - 1 - x : x)] : null;
                    fits = cell == null ? stack == null : stack != null && cell.SatisfiesAsIngredient(stack);
                }
                if (fits) return true;
            }
            return false;
        }

        protected override ItemStack CopyAttributesSource(ItemSlot[] inputSlots)
        {
            if (CopyAttributesFrom == null || !Ingredients.TryGetValue(CopyAttributesFrom, out var ingredient)) return null;
            return inputSlots.Select(s => s?.Itemstack).FirstOrDefault(s => s != null && ingredient.SatisfiesAsIngredient(s, false));
        }

        public GridRecipe Clone()
        {
            var clone = (GridRecipe)MemberwiseClone();
            clone.Ingredients = Ingredients.ToDictionary(p => p.Key, p => p.Value?.Clone());
            clone.ResolvedIngredients = ResolvedIngredients?.Select(c => c?.Clone()).ToArray();
            clone.Output = Output?.Clone();
            return clone;
        }
    }
}
