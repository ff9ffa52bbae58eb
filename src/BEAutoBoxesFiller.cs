/*
 * Keeps a filler block tied to the display that owns it, plus any other displays sharing the same
 * cell, so its collision piece can be rebuilt after a reload. On the server, a delayed check runs
 * after initialize and waits for the owner's chunk to load. It then drops sharers that no longer
 * claim the cell, promotes a sharer when the owner is gone, and removes the filler when nobody
 * remains. The owner, sharers and an optional carried cuboid are written to and read from tree
 * attributes, and reading clears the cached piece so it is rebuilt from the restored data.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

#nullable enable
namespace UniversalDisplayLib;

/// <summary>
/// A block entity used only as filler. Its owner, carried cuboid and sharers survive chunk
/// unload as block-entity attributes.
/// </summary>
public class BEAutoBoxesFiller : BlockEntity
{
    public BlockPos? Owner { get; private set; }

    /// <summary>
    /// Other owner positions that also claim this cell; AddSharer stores copies and never adds the
    /// current Owner.
    /// </summary>
    public List<BlockPos> Sharers { get; } = [];
    public bool HasSharer(BlockPos? p) => p != null && Sharers.Any(s => s.Equals(p));
    public void AddSharer(BlockPos p)
    {
        // Null, duplicate and current-owner positions are ignored; storing a copy keeps later
        // changes to the caller's position out of the list.
        if (p != null && !HasSharer(p) && !p.Equals(Owner)) { Sharers.Add(p.Copy()); MarkDirty(true); }
    }
    public void RemoveSharer(BlockPos p)
    {
        if (Sharers.RemoveAll(s => s.Equals(p)) > 0) MarkDirty(true);
    }
    public BlockPos? TakeFirstSharer()
    {
        if (Sharers.Count == 0) return null;
        // Does not mark the entity dirty itself; in CheckOwner the call is followed by SetOwner,
        // which does.
        var p = Sharers[0]; Sharers.RemoveAt(0); return p;
    }
    public IEnumerable<BlockPos> AllOwners()
    {
        if (Owner != null) yield return Owner;
        foreach (var s in Sharers) yield return s;
    }

    public Cuboidf? Carried { get; private set; }
    public bool Solid { get; private set; }

    private Cuboidf[]? piece;
    /// <summary>
    /// Computed once and cached until SetOwner or a load resets it; the offset is this cell minus
    /// the owner, e.g. a filler at (5,65,3) with owner (4,64,3) passes (1,1,0).
    /// </summary>
    public Cuboidf[] CollisionPiece() => piece ??= Owner == null ? Array.Empty<Cuboidf>() :
        AutoBoxes.PieceAt(Carried!, (Pos.X - Owner.X, Pos.Y - Owner.Y, Pos.Z - Owner.Z));

    /// <summary>
    /// Copies both inputs and clears the cached piece so the next CollisionPiece call uses the new
    /// owner and cuboid.
    /// </summary>
    public void SetOwner(BlockPos owner, Cuboidf? carried = null, bool solid = false)
    {
        Owner = owner.Copy();
        Carried = carried?.Clone();
        Solid = solid;
        piece = null;
        MarkDirty(true);
    }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side == EnumAppSide.Server)
            RegisterDelayedCallback(_ => CheckOwner(), 2000);
    }

    private void CheckOwner()
    {
        var ba = Api.World.BlockAccessor;
        // Never mistake "not loaded yet" for "owner gone": delete nothing until the owner's chunk is loaded.
        if (Owner != null && ba.GetChunkAtBlockPos(Owner) == null)
        {
            RegisterDelayedCallback(_ => CheckOwner(), 2000);
            return;
        }

        // The owner still counts if its entity claims this cell through boxes, collision or a part
        // check; with no owner entity, only a carried cuboid at a position AutoBoxes.Valid accepts
        // keeps it.
        bool hasOwner = Owner != null &&
            (AutoBoxes.OwnerAt(ba, Owner) is { } owner
                ? owner.AutoBoxesAt(Pos).Length > 0 || owner.AutoCollisionAt(Pos).Length > 0 ||
                  (owner is IAutoBoxesPartOfOwner part && part.IsPartOfOwner(Pos))
                : Carried != null && AutoBoxes.Valid(ba, Owner));

        // Sharers in unloaded chunks are kept; only those whose chunk is loaded and that no longer
        // claim this cell, by boxes, collision or a part check, are dropped.
        if (Sharers.RemoveAll(s =>
            ba.GetChunkAtBlockPos(s) is { } && AutoBoxes.OwnerAt(ba, s) is var owner &&
                (owner == null || (owner.AutoBoxesAt(Pos).Length == 0 && owner.AutoCollisionAt(Pos).Length == 0
                    && !(owner is IAutoBoxesPartOfOwner sharerPart && sharerPart.IsPartOfOwner(Pos))))) > 0)
            MarkDirty(true);

        if (!hasOwner && Sharers.Count > 0)
        {
            // Promotion drops the carried cuboid and solid flag, since SetOwner receives only the
            // position.
            SetOwner(TakeFirstSharer()!);
        }
        else if (!hasOwner)
        {
            // Clears the cell only when it still holds a filler, so any other block now there is
            // left alone.
            if (ba.GetBlock(Pos) is BlockAutoBoxesFiller) ba.SetBlock(0, Pos);
        }
        else if (Carried != null)
            // Keep polling while a carried box is held.
            RegisterDelayedCallback(_ => CheckOwner(), 2000);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        if (Owner != null)
        {
            tree.SetInt("ownerX", Owner.X);
            tree.SetInt("ownerY", Owner.Y);
            tree.SetInt("ownerZ", Owner.Z);
        }

        // Sharers are saved as one "x,y,z;x,y,z" string, and FromTreeAttributes reads the same
        // format back.
        if (Sharers.Count > 0)
            tree.SetString("sharers", string.Join(";", Sharers.Select(s => $"{s.X},{s.Y},{s.Z}")));
        if (Carried != null)
        {
            tree.SetFloat("boxX1", Carried.X1);
            tree.SetFloat("boxY1", Carried.Y1);
            tree.SetFloat("boxZ1", Carried.Z1);
            tree.SetFloat("boxX2", Carried.X2);
            tree.SetFloat("boxY2", Carried.Y2);
            tree.SetFloat("boxZ2", Carried.Z2);
            tree.SetBool("solid", Solid);
        }
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        // Positions are rebuilt in this entity's own dimension, since only X, Y and Z are saved.
        Owner = tree.HasAttribute("ownerX")
            ? new BlockPos(tree.GetInt("ownerX"), tree.GetInt("ownerY"), tree.GetInt("ownerZ"), Pos.dimension)
            : null;
        Carried = tree.HasAttribute("boxX1")
            ? new Cuboidf(
                tree.GetFloat("boxX1"), tree.GetFloat("boxY1"), tree.GetFloat("boxZ1"),
                tree.GetFloat("boxX2"), tree.GetFloat("boxY2"), tree.GetFloat("boxZ2"))
            : null;
        Solid = tree.GetBool("solid");
        Sharers.Clear();
        foreach (var (x, y, z) in AutoBoxes.Read(tree.GetString("sharers")))
            Sharers.Add(new BlockPos(x, y, z, Pos.dimension));
        piece = null;
        // Reports each restored carried cuboid to any listener hooked on AutoBoxes.CarriedSeen.
        if (Owner != null && Carried != null) AutoBoxes.CarriedSeen?.Invoke(Owner, Carried, Solid);
        // On the client the cell is marked dirty so it is redrawn with the restored state.
        if (Api?.Side == EnumAppSide.Client)
            Api.World.BlockAccessor.MarkBlockDirty(Pos);
    }
}
