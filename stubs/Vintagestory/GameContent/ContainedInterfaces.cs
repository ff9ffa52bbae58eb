// Stand-in for the game's Vintagestory.GameContent item interfaces (IContainedMeshSource, IContainedInteractable, ...): only what the mod calls.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public partial interface IContainedMeshSource
    {
        MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos);

        string GetMeshCacheKey(ItemSlot slot);
    }

    public partial interface IContainedInteractable
    {
        bool OnContainedInteractStart(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel);
    }

    public partial interface IContainedCustomName
    {
        string GetContainedInfo(ItemSlot inSlot);
    }

    public partial interface IHeldBag
    {
        bool IsEmpty(ItemStack bagstack);
    }

    public partial interface ILiquidInterface
    {
    }

    public partial interface IWearableShapeSupplier
    {
    }

    public partial interface IGroundStoredParticleEmitter
    {
        bool ShouldSpawnGSParticles(IWorldAccessor world, ItemStack stack);
    }

    public partial class PlantContainerProps
    {
        public System.Collections.Generic.Dictionary<string, CompositeTexture> Textures;
    }
}
