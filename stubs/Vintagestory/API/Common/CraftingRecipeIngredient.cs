// Stand-in for the game's Vintagestory.API.Common.CraftingRecipeIngredient: only what the mod calls.
using System.Linq;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common
{
    public partial class CraftingRecipeIngredient
    {
        public string Id;
        public EnumItemClass Type = EnumItemClass.Block;
        public AssetLocation Code;
        public int Quantity = 1;
        public JsonObject Attributes;
        public EnumRecipeMatchType MatchingType;
        public string[] AllowedVariants;
        public string[] SkipVariants;
        public string[] Tags;
        ItemStack resolvedItemStack;

        public ItemStack ResolvedItemStack => resolvedItemStack;

        public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging)
        {
            if (Code?.Path.Contains('*') == true) MatchingType = EnumRecipeMatchType.Wildcard;
            if (MatchingType != EnumRecipeMatchType.Exact) return true;
            CollectibleObject collectible = Type == EnumItemClass.Block ? resolver.GetBlock(Code) : resolver.GetItem(Code);
            if (collectible == null)
            {
                resolver.Logger.Warning("Failed resolving ingredient {0} in {1}", Code, sourceForErrorLogging);
                return false;
            }
            resolvedItemStack = new ItemStack(collectible, Quantity);
            if (Attributes?.Token is Newtonsoft.Json.Linq.JObject attributes) resolvedItemStack.Attributes = (ITreeAttribute)Attribute(attributes);
            return true;
        }

        // A JSON value as a stack attribute: objects become trees, strings, whole numbers, numbers and booleans scalars.
        static IAttribute Attribute(Newtonsoft.Json.Linq.JToken token)
        {
            if (token is not Newtonsoft.Json.Linq.JObject obj)
                return token.Type switch
                {
                    Newtonsoft.Json.Linq.JTokenType.Integer => new IntAttribute((int)token),
                    Newtonsoft.Json.Linq.JTokenType.Float => new FloatAttribute((float)token),
                    Newtonsoft.Json.Linq.JTokenType.Boolean => new BoolAttribute((bool)token),
                    _ => new StringAttribute((string)token),
                };
            var tree = new TreeAttribute();
            foreach (var p in obj.Properties()) tree[p.Name] = Attribute(p.Value);
            return tree;
        }

        public bool SatisfiesAsIngredient(ItemStack inputStack, bool checkStacksize = true)
        {
            if (inputStack?.Collectible == null || inputStack.Class != Type) return false;
            if (checkStacksize && inputStack.StackSize < Quantity) return false;
            // Compares only ids; the game's check also compares the stack attributes.
            if (MatchingType == EnumRecipeMatchType.Exact) return resolvedItemStack != null && resolvedItemStack.Id == inputStack.Id;
            if (!WildcardUtil.Match(Code, inputStack.Collectible.Code, AllowedVariants)) return false;
            return SkipVariants == null || !SkipVariants.Any(v => WildcardUtil.Match(Code, inputStack.Collectible.Code, new[] { v }));
        }

        public bool CheckTags(ItemStack stack, CollectibleObject collectible)
        {
            if (Tags == null || Tags.Length == 0) return true;
            var own = collectible?.Attributes?["tags"].AsArray<string>();
            return own != null && Tags.All(own.Contains);
        }

        public CraftingRecipeIngredient Clone()
        {
            var clone = (CraftingRecipeIngredient)MemberwiseClone();
            clone.Code = Code?.Clone();
            clone.resolvedItemStack = resolvedItemStack?.Clone();
            return clone;
        }
    }
}
