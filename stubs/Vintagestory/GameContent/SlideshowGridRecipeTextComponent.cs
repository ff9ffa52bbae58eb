// Stand-in for the game's Vintagestory.GameContent.SlideshowGridRecipeTextComponent: only what the mod calls.
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    // The handbook's cycling grid-recipe view over its recipes (in array order).
    public partial class SlideshowGridRecipeTextComponent
    {
        public GridRecipeAndUnnamedIngredients[] GridRecipesAndUnnamedIngredients;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SlideshowGridRecipeTextComponent(ICoreClientAPI api, GridRecipe[] gridRecipes)
        {
            GridRecipesAndUnnamedIngredients = gridRecipes.Select(r => new GridRecipeAndUnnamedIngredients { Recipe = r }).ToArray();
        }
    }

    public partial class GridRecipeAndUnnamedIngredients
    {
        public GridRecipe Recipe;
    }
}
