// Stand-in for the game's Vintagestory.API.Common.BlockDropItemStack: one entry of a block type's "drops".
namespace Vintagestory.API.Common
{
    public partial class BlockDropItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;

        // One of the block or item the code names; null when the world has none.
        public ItemStack GetNextItemStack(IWorldAccessor world)
        {
            var collectible = Type == EnumItemClass.Block ? (CollectibleObject)world.GetBlock(Code) : world.GetItem(Code);
            return collectible == null ? null : new ItemStack(collectible);
        }
    }
}
