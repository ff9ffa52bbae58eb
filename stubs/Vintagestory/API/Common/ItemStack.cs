// Stand-in for the game's Vintagestory.API.Common.ItemStack: only what the mod calls.
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public partial class ItemStack
    {
        public EnumItemClass Class;
        public int Id;
        public int StackSize;
        public ITreeAttribute Attributes = new TreeAttribute();
        CollectibleObject collectible;

        public ItemStack() { }

        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            this.collectible = collectible;
            Class = collectible.ItemClass;
            Id = collectible.Id;
            StackSize = stacksize;
        }

        public CollectibleObject Collectible => collectible;
        public Block Block => collectible as Block;
        public Item Item => collectible as Item;

        public ItemStack Clone() => new ItemStack
        {
            Class = Class,
            Id = Id,
            StackSize = StackSize,
            collectible = collectible,
            Attributes = Attributes?.Clone() ?? new TreeAttribute()
        };

        public bool ResolveBlockOrItem(IWorldAccessor resolver)
        {
            collectible = Class == EnumItemClass.Block ? resolver.GetBlock(Id) : resolver.GetItem(Id);
            return collectible != null;
        }

        public string GetName() => collectible?.GetHeldItemName(this);

        public bool Equals(IWorldAccessor worldForResolve, ItemStack sourceStack, params string[] ignoreAttributeSubTrees)
            => collectible != null ? collectible.Equals(this, sourceStack, ignoreAttributeSubTrees) : SameAs(worldForResolve, sourceStack, ignoreAttributeSubTrees);

        internal bool SameAs(IWorldAccessor worldForResolve, ItemStack sourceStack, string[] ignoreAttributeSubTrees)
            => sourceStack != null && Class == sourceStack.Class && Id == sourceStack.Id
               && Attributes.Equals(worldForResolve, sourceStack.Attributes, ignoreAttributeSubTrees);

        public override string ToString() => StackSize + "x " + (collectible?.Code?.ToString() ?? Class + " " + Id);
    }
}
