// Stand-in for the game's Vintagestory.API.Common.Block: only what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public partial class Block : CollectibleObject
    {
        public static readonly Cuboidf DefaultCollisionBox = new Cuboidf(0, 0, 0, 1, 1, 1);

        public string EntityClass;
        public BlockBehavior[] BlockBehaviors = Array.Empty<BlockBehavior>();
        public BlockEntityBehaviorType[] BlockEntityBehaviors = Array.Empty<BlockEntityBehaviorType>();
        public RelaxedReadOnlyDictionary<string, string> Variant = new(new OrderedDictionary<string, string>());
        public CompositeShape Shape;
        public CompositeShape ShapeInventory;
        public Dictionary<string, CompositeTexture> Textures = new();
        public Dictionary<string, CompositeTexture> TexturesInventory = new();
        public Cuboidf[] CollisionBoxes = { DefaultCollisionBox };
        public Cuboidf[] SelectionBoxes = { DefaultCollisionBox };
        public EnumBlockMaterial BlockMaterial = EnumBlockMaterial.Stone;
        public int Replaceable;
        public int LightAbsorption;
        public bool PartialSelection;
        public float snowLevel;
        public BlockSounds Sounds;
        public AdvancedParticleProperties[] ParticleProperties;
        // The block type's "drops"; without any the block drops itself, as the game's loader makes it.
        public BlockDropItemStack[] Drops;

        public override EnumItemClass ItemClass => EnumItemClass.Block;

        public new T GetBehavior<T>() where T : BlockBehavior => BlockBehaviors.OfType<T>().FirstOrDefault();

        public T GetInterface<T>(IWorldAccessor world, BlockPos pos) where T : class
        {
            if (this is T self) return self;
            if (pos != null && world?.BlockAccessor.GetBlockEntity(pos) is { } be)
            {
                if (be is T beSelf) return beSelf;
                if (be.Behaviors.OfType<T>().FirstOrDefault() is { } beBehavior) return beBehavior;
            }
            return BlockBehaviors.OfType<T>().FirstOrDefault();
        }

        public AssetLocation CodeWithVariant(string type, string value)
        {
            var parts = Variant.Keys.ToList();
            int index = parts.IndexOf(type);
            if (index < 0) return Code.Clone();
            var segments = Code.Path.Split('-');
            int offset = segments.Length - parts.Count;
            segments[offset + index] = value;
            return new AssetLocation(Code.Domain, string.Join("-", segments));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => SelectionBoxes;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool DoPartialSelection(IWorldAccessor world, BlockPos pos) => PartialSelection;

        public virtual Vec4f GetSelectionColor(ICoreClientAPI capi, BlockPos pos) => new Vec4f(0, 0, 0, 0.5f);

        public virtual float GetSnowLevel(BlockPos pos) => snowLevel;

        public virtual bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace, Cuboidi attachmentArea = null)
        {
            bool result = true, preventDefault = false;
            foreach (var behavior in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                bool answer = behavior.CanAttachBlockAt(blockAccessor, block, pos, blockFace, ref handled, attachmentArea);
                if (handled == EnumHandling.PassThrough) continue;
                result &= answer;
                preventDefault = true;
                if (handled == EnumHandling.PreventSubsequent) return result;
            }
            // Without a deciding behavior, this stub judges the face from the collision boxes and
            // ignores attachmentArea, unlike the game, which goes by the block type's side-solid
            // flags.
            return preventDefault ? result : SideIsSolid(blockAccessor, pos, blockFace);
        }

        bool SideIsSolid(IBlockAccessor blockAccessor, BlockPos pos, BlockFacing face)
        {
            var boxes = GetCollisionBoxes(blockAccessor, pos);
            if (boxes == null) return false;
            const float e = 0.001f;
            foreach (var b in boxes)
            {
                bool coversX = b.X1 <= e && b.X2 >= 1 - e, coversY = b.Y1 <= e && b.Y2 >= 1 - e, coversZ = b.Z1 <= e && b.Z2 >= 1 - e;
                bool ok = face.Code switch
                {
                    "up" => b.Y2 >= 1 - e && coversX && coversZ,
                    "down" => b.Y1 <= e && coversX && coversZ,
                    "north" => b.Z1 <= e && coversX && coversY,
                    "south" => b.Z2 >= 1 - e && coversX && coversY,
                    "east" => b.X2 >= 1 - e && coversY && coversZ,
                    _ => b.X1 <= e && coversY && coversZ
                };
                if (ok) return true;
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            bool result = false;
            foreach (var behavior in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                bool answer = behavior.OnBlockInteractStart(world, byPlayer, blockSel, ref handled);
                if (handled == EnumHandling.PassThrough) continue;
                result = answer;
                if (handled == EnumHandling.PreventSubsequent) break;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            bool result = false;
            foreach (var behavior in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                bool answer = behavior.OnBlockInteractStep(secondsUsed, world, byPlayer, blockSel, ref handled);
                if (handled == EnumHandling.PassThrough) continue;
                result = answer;
                if (handled == EnumHandling.PreventSubsequent) break;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            bool preventDefault = false;
            foreach (var behavior in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                behavior.OnBlockBroken(world, pos, byPlayer, ref handled);
                if (handled == EnumHandling.PreventDefault || handled == EnumHandling.PreventSubsequent) preventDefault = true;
                if (handled == EnumHandling.PreventSubsequent) return;
            }
            if (preventDefault) return;
            world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
            // This stub plays no break sound, unlike the game, which plays the block's break sound
            // from Sounds when it spawns the drops.
            if (world.Side == EnumAppSide.Server && byPlayer?.WorldData?.CurrentGameMode != EnumGameMode.Creative)
            {
                foreach (var drop in GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? Array.Empty<ItemStack>())
                    world.SpawnItemEntity(drop, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            }
            world.BlockAccessor.SetBlock(0, pos);
        }

        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            bool preventDefault = false;
            List<ItemStack> drops = new();
            foreach (var behavior in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                var stacks = behavior.GetDrops(world, pos, byPlayer, ref dropQuantityMultiplier, ref handled);
                if (stacks != null) drops.AddRange(stacks);
                if (handled == EnumHandling.PreventSubsequent) return stacks;
                if (handled == EnumHandling.PreventDefault) preventDefault = true;
            }
            // The default drops here ignore dropQuantityMultiplier, unlike the game, where each
            // drop's quantity scales with it.
            if (!preventDefault) drops.AddRange(Drops?.Select(d => d.GetNextItemStack(world)).Where(s => s != null) ?? new[] { new ItemStack(this) });
            return drops.ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
        {
            ItemStack stack = new ItemStack(this);
            foreach (var behavior in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                var picked = behavior.OnPickBlock(world, pos, ref handled);
                if (handled == EnumHandling.PassThrough) continue;
                stack = picked;
                if (handled == EnumHandling.PreventSubsequent) break;
            }
            return stack;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => OnPickBlock(world, pos)?.GetName();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            var dsc = new StringBuilder();
            world.BlockAccessor.GetBlockEntity(pos)?.GetBlockInfo(forPlayer, dsc);
            foreach (var behavior in BlockBehaviors) dsc.Append(behavior.GetPlacedBlockInfo(world, pos, forPlayer));
            return dsc.ToString().TrimEnd();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            var help = new List<WorldInteraction>();
            foreach (var behavior in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                var more = behavior.GetPlacedBlockInteractionHelp(world, selection, forPlayer, ref handled);
                if (more != null) help.AddRange(more);
                if (handled == EnumHandling.PreventSubsequent) break;
            }
            return help.ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool ShouldReceiveClientParticleTicks(IWorldAccessor world, IPlayer player, BlockPos pos, out bool isWindAffected)
        {
            // This stub always reports particles as not wind-affected, unlike the game, which sets
            // this when any of the block's particle properties is affected by wind.
            isWindAffected = false;
            bool result = ParticleProperties != null && ParticleProperties.Length > 0;
            foreach (var behavior in BlockBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                bool answer = behavior.ShouldReceiveClientParticleTicks(world, player, pos, ref handled);
                if (handled == EnumHandling.PassThrough) continue;
                result = answer;
                if (handled == EnumHandling.PreventSubsequent) break;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnAsyncClientParticleTick(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking)
        {
            if (ParticleProperties == null) return;
            foreach (var particles in ParticleProperties)
            {
                particles.WindAffectednesAtPos = windAffectednessAtPos;
                particles.basePos.X = pos.X + 0.5;
                particles.basePos.Y = pos.InternalY + 0.5;
                particles.basePos.Z = pos.Z + 0.5;
                manager.Spawn(particles);
            }
        }
    }
}

namespace Vintagestory.API.MathTools
{
    public partial class Cuboidi
    {
    }
}

namespace Vintagestory.API.Datastructures
{
    public partial class RelaxedReadOnlyDictionary<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>
    {
        readonly IDictionary<TKey, TValue> inner;

        public RelaxedReadOnlyDictionary(IDictionary<TKey, TValue> inner)
        {
            this.inner = inner;
        }

        public TValue this[TKey key] => key != null && inner.TryGetValue(key, out var value) ? value : default;
        public IEnumerable<TKey> Keys => inner.Keys;
        public IEnumerable<TValue> Values => inner.Values;
        public int Count => inner.Count;
        public bool ContainsKey(TKey key) => inner.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => inner.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => inner.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => inner.GetEnumerator();
    }
}
