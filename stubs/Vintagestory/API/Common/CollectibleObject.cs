// Stand-in for the game's Vintagestory.API.Common.CollectibleObject: only what the mod calls.
using System;
using System.Linq;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract partial class CollectibleObject
    {
        public int Id;
        public AssetLocation Code;
        public JsonObject Attributes;
        public int MaxStackSize = 64;
        public EnumItemStorageFlags StorageFlags = EnumItemStorageFlags.General;
        public EnumTool? Tool;
        public byte[] LightHsv = new byte[3];
        public HeldSounds HeldSounds;
        public TransitionableProperties[] TransitionableProps;
        public CollectibleBehavior[] CollectibleBehaviors = Array.Empty<CollectibleBehavior>();

        public abstract EnumItemClass ItemClass { get; }

        public virtual string GetHeldItemName(ItemStack itemStack)
            => Lang.Get(Code?.Domain + ":" + (ItemClass == EnumItemClass.Block ? "block-" : "item-") + Code?.Path);

        public virtual void OnLoaded(ICoreAPI api)
        {
            foreach (var behavior in OwnBehaviors()) behavior.OnLoaded(api);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual bool Equals(ItemStack thisStack, ItemStack otherStack, params string[] ignoreAttributeSubTrees)
            => thisStack.SameAs(null, otherStack, ignoreAttributeSubTrees);

        public virtual int GetMergableQuantity(ItemStack sinkStack, ItemStack sourceStack, EnumMergePriority priority)
            => sinkStack.StackSize < MaxStackSize && sinkStack.Equals(null, sourceStack, GlobalConstants.IgnoredStackAttributes)
                ? Math.Min(MaxStackSize - sinkStack.StackSize, sourceStack.StackSize) : 0;

        public virtual EnumItemStorageFlags GetStorageFlags(ItemStack itemstack) => StorageFlags;

        public virtual EnumTool? GetTool(ItemSlot slot) => Tool;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => LightHsv;

        public virtual TransitionableProperties[] GetTransitionableProperties(IWorldAccessor world, ItemStack itemstack, Entity forEntity) => TransitionableProps;

        /// <summary>
        /// Returns the stored temperature unchanged; the game's version also lowers it for the time
        /// passed since its last update.
        /// </summary>
        public virtual float GetTemperature(IWorldAccessor world, ItemStack itemstack)
            => itemstack?.Attributes?.GetTreeAttribute("temperature")?.GetFloat("temperature", 20f) ?? 20f;

        public T GetBehavior<T>() where T : CollectibleBehavior => CollectibleBehaviors.OfType<T>().FirstOrDefault();

        public T GetCollectibleBehavior<T>(bool withInheritance) where T : CollectibleBehavior
            => OwnBehaviors().OfType<T>().FirstOrDefault(b => withInheritance || b.GetType() == typeof(T));

        public T GetCollectibleInterface<T>() where T : class => this as T ?? OwnBehaviors().OfType<T>().FirstOrDefault();

        System.Collections.Generic.IEnumerable<CollectibleBehavior> OwnBehaviors()
            => (CollectibleBehaviors ?? Array.Empty<CollectibleBehavior>()).Concat((this as Block)?.BlockBehaviors ?? Array.Empty<BlockBehavior>());
    }

    public partial class Item : CollectibleObject
    {
        public CompositeShape Shape;
        public System.Collections.Generic.Dictionary<string, CompositeTexture> Textures = new();

        public override EnumItemClass ItemClass => EnumItemClass.Item;
    }

    public partial class TransitionableProperties
    {
        public EnumTransitionType Type;
        public float FreshHours;
    }
}
