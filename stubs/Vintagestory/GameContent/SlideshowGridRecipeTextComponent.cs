// Stand-in for the game's Vintagestory.GameContent.SlideshowGridRecipeTextComponent: only what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    // The handbook's cycling grid-recipe view: shows its recipes one after the other, in array order.
    public partial class SlideshowGridRecipeTextComponent
    {
        public GridRecipeAndUnnamedIngredients[] GridRecipesAndUnnamedIngredients;
        protected ICoreClientAPI capi;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SlideshowGridRecipeTextComponent(ICoreClientAPI api, GridRecipe[] gridRecipes)
        {
            capi = api;
            GridRecipesAndUnnamedIngredients = gridRecipes.Select(r => new GridRecipeAndUnnamedIngredients { Recipe = r }).ToArray();
        }

        public GridRecipe RecipeAt(double seconds) => GridRecipesAndUnnamedIngredients.Length == 0 ? null
            : GridRecipesAndUnnamedIngredients[(int)(seconds % GridRecipesAndUnnamedIngredients.Length)].Recipe;
    }

    public partial class GridRecipeAndUnnamedIngredients
    {
        public GridRecipe Recipe;
        public Dictionary<int, ItemStack[]> unnamedIngredients;
    }
}
