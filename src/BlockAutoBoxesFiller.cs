/*
 * The helper block ("UDAutoBoxesFiller") a multi-cell display places in the neighbour cells it
 * reaches. It has no look and no boxes of its own: selection shows every owner's boxes for this
 * cell, each id prefixed with the owner's offset (guest:dx,dy,dz:id) so ToOwner can hand an aim on
 * it to the owner it belongs to; collision is the owners' collision here. Clicks, hover text, the
 * block name, pick block and breaking all go to the aimed owner.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

public class BlockAutoBoxesFiller : Block
{
    /// <summary>Owner box arrays with their ids prefixed, keyed by the owner's array, which the owner
    /// keeps (per cell) for as long as its boxes stay the same.</summary>
    static readonly ConditionalWeakTable<Cuboidf[], Cuboidf[]> prefixed = new();

    /// <summary>
    /// The selection as the owner sees it when it aims at a filler: the owner's position, hit
    /// position and box id; any other selection comes back unchanged.
    /// </summary>
    public static BlockSelection ToOwner(IBlockAccessor ba, BlockSelection sel)
    {
        if (sel?.Position == null || ba.GetBlock(sel.Position) is not BlockAutoBoxesFiller filler) return sel;
        var id = sel.SelectionBoxId;
        if (id == null && sel.SelectionBoxIndex >= 0)
        {
            var boxes = filler.GetSelectionBoxes(ba, sel.Position);
            if (sel.SelectionBoxIndex < boxes.Length) id = (boxes[sel.SelectionBoxIndex] as CuboidfWithId)?.Id;
        }
        if (BEUniversalDisplay.GuestSelection(sel, id, out var forwarded)) return forwarded;
        // An aim with no owner id (a carried piece, or nothing) goes to the first owner.
        if ((ba.GetBlockEntity(sel.Position) as BEAutoBoxesFiller)?.Owner is not { } owner) return sel;
        var to = sel.Clone();
        to.Position = owner.Copy();
        if (sel.HitPosition != null)
            to.HitPosition = sel.HitPosition.AddCopy(sel.Position.X - owner.X, sel.Position.Y - owner.Y, sel.Position.Z - owner.Z);
        to.SelectionBoxIndex = 0;
        return to;
    }

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        if (blockAccessor.GetBlockEntity(pos) is not BEAutoBoxesFiller be) return [];
        var all = new List<Cuboidf>();
        foreach (var at in be.AllOwners())
        {
            if (AutoBoxes.OwnerAt(blockAccessor, at) is not { } owner)
            {
                if (at.Equals(be.Owner)) all.AddRange(be.CollisionPiece());
                continue;
            }
            var prefix = BEUniversalDisplay.GuestBoxPrefix + (at.X - pos.X) + "," + (at.Y - pos.Y) + "," + (at.Z - pos.Z) + ":";
            all.AddRange(prefixed.GetValue(owner.AutoBoxesAt(pos),
                boxes => boxes.Select(b => (Cuboidf)new CuboidfWithId(b) { Id = prefix + (b as CuboidfWithId)?.Id }).ToArray()));
        }
        return all.ToArray();
    }

    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        if (blockAccessor.GetBlockEntity(pos) is not BEAutoBoxesFiller be) return [];
        var all = new List<Cuboidf>();
        foreach (var at in be.AllOwners())
        {
            if (AutoBoxes.OwnerAt(blockAccessor, at) is { } owner) all.AddRange(owner.AutoCollisionAt(pos));
            else if (at.Equals(be.Owner) && be.Solid) all.AddRange(be.CollisionPiece());
        }
        return all.ToArray();
    }

    public override bool DoPartialSelection(IWorldAccessor world, BlockPos pos) => true;

    /// <summary>The aimed owner's position when the player aims at this filler, else its first owner;
    /// null when there is none (or it is another filler).</summary>
    static BlockPos OwnerFor(IWorldAccessor world, BlockPos pos, IPlayer player)
    {
        var sel = player?.CurrentBlockSelection;
        var owner = sel?.Position?.Equals(pos) == true ? ToOwner(world.BlockAccessor, sel)?.Position : null;
        if (owner == null || owner.Equals(pos)) owner = (world.BlockAccessor.GetBlockEntity(pos) as BEAutoBoxesFiller)?.Owner;
        return owner == null || world.BlockAccessor.GetBlock(owner) is BlockAutoBoxesFiller ? null : owner;
    }

    /// <summary>The aim handed to its owner; null when it stays on this filler or lands on another.</summary>
    static BlockSelection Forwarded(IBlockAccessor ba, BlockSelection sel)
    {
        var to = ToOwner(ba, sel);
        return to?.Position == null || to.Position.Equals(sel.Position) || ba.GetBlock(to.Position) is BlockAutoBoxesFiller ? null : to;
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        => Forwarded(world.BlockAccessor, blockSel) is { } to && world.BlockAccessor.GetBlock(to.Position).OnBlockInteractStart(world, byPlayer, to);

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        => Forwarded(world.BlockAccessor, selection) is { } to ? world.BlockAccessor.GetBlock(to.Position).GetPlacedBlockInteractionHelp(world, to, forPlayer) : [];

    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        => OwnerFor(world, pos, forPlayer) is { } owner ? world.BlockAccessor.GetBlock(owner).GetPlacedBlockInfo(world, owner, forPlayer) : "";

    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
        => OwnerFor(world, pos, null) is { } owner ? world.BlockAccessor.GetBlock(owner).GetPlacedBlockName(world, owner) : base.GetPlacedBlockName(world, pos);

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
        => OwnerFor(world, pos, null) is { } owner ? world.BlockAccessor.GetBlock(owner).OnPickBlock(world, owner) : null;

    /// <summary>Breaking a filler breaks the owner it stands for (which then removes its fillers);
    /// a filler without an owner just goes, dropping nothing.</summary>
    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        if (OwnerFor(world, pos, byPlayer) is { } owner && world.BlockAccessor.GetBlock(owner) is { Id: not 0 } block)
            block.OnBlockBroken(world, owner, byPlayer, dropQuantityMultiplier);
        else world.BlockAccessor.SetBlock(0, pos);
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) => [];
}
