/*
 * The block entity side of swappable materials: the types (material type -> material code) the
 * block was placed with, kept in the block entity's tree and sent to clients with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace UniversalDisplayLib.Materials;

public class BEBehaviorMaterials : BlockEntityBehavior
{
    private Dictionary<string, string> types = new();

    /// <summary>Empty on a client until the block entity's data has arrived.</summary>
    public IReadOnlyDictionary<string, string> Types => types;

    /// <summary>
    /// The material codes in type order, joined by '-', e.g. "oak" for {wood: oak}; caches of
    /// meshes and animators are keyed by it.
    /// </summary>
    public string Key => string.Join("-", types.OrderBy(t => t.Key, StringComparer.Ordinal).Select(t => t.Value));

    public BEBehaviorMaterials(BlockEntity blockentity) : base(blockentity) { }

    /// <summary>
    /// Takes the placing stack's types; types it lacks come from the block's defaults.
    /// </summary>
    public override void OnBlockPlaced(ItemStack byItemStack = null)
    {
        base.OnBlockPlaced(byItemStack);
        types = BlockBehaviorMaterials.TypesOf(byItemStack?.Attributes);
        var defaults = Blockentity.Block?.GetBehavior<BlockBehaviorMaterials>()?.Defaults;
        if (defaults != null) foreach (var (type, code) in defaults) types.TryAdd(type, code);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        types = BlockBehaviorMaterials.TypesOf(tree);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        BlockBehaviorMaterials.WriteTypes(tree, types);
    }
}
