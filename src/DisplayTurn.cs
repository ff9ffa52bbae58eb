/*
 * Turns a saved display's contents when the block is turned. TurnEmbedded first rebuilds the whole
 * attribute tree through Remap, which sends every key and string value that decodes as a slot id
 * through TurnSlotId. It then rebuilds the rotation subtree so each slot holding an item stack
 * advances its angle by the matching quarter turns. TurnSlotId relies on ChiselFaces for the new
 * surface index and for the number of quarter turns applied to the position.
 */
using System;
using System.Collections.Generic;
using UniversalDisplayLib.OptionalDisplays;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

/// <summary>
/// Rewrites saved display contents when the display is turned by quarter turns: slot ids are
/// moved to their turned positions and stored item rotations are advanced to match.
/// </summary>
public static class DisplayTurn
{
    /// <param name="degreeRotation">turn in degrees; only multiples of 90 change anything</param>
    public static TreeAttribute TurnEmbedded(TreeAttribute saved, int degreeRotation)
    {
        // Quarters count the opposite way to degreeRotation and are normalised to 0-3. For
        // example, 90 gives -1 and then 3, -90 gives 1, and 270 gives -3 and then 1. Integer
        // division drops any remainder, so 45 gives 0.
        int quarters = ((-degreeRotation / 90) % 4 + 4) % 4;
        // Turns that are not multiples of 90, and whole turns, return the same saved tree
        // unchanged.
        if (degreeRotation % 90 != 0 || quarters == 0) return saved;
        var tree = Remap(saved, id => TurnSlotId(id, quarters));
        // The rotation subtree has already been remapped, so its keys are the turned ids.
        if (tree.GetTreeAttribute("rotation") is {} rotation)
        {
            var turned = new TreeAttribute();
            // Only ids that hold an item stack somewhere in the tree are kept, so angles stored
            // for other ids are left out. A missing or non-float angle counts as 0, and the result
            // wraps into 0-360; for example, 300 plus one quarter gives 30.
            foreach (string id in SlotIdsIn(tree))
            {
                float degrees = rotation[id] is FloatAttribute f ? f.value : 0;
                // The surface is read from the turned id.
                int surface = DisplaySlotId.Decode(id)?.SurfaceIndex ?? 0;
                int spot = ChiselFaces.SpotQuarters(surface, quarters);
                turned[id] = new FloatAttribute(GameMath.Mod(degrees + spot * 90, 360));
            }
            // If no slot holds a stack, the remapped rotation subtree is left as it was.
            if (turned.Count > 0) tree["rotation"] = turned;
        }
        return tree;
    }

    private static IEnumerable<string> SlotIdsIn(TreeAttribute tree)
    {
        // A set, so an id found in several subtrees is listed only once.
        var found = new HashSet<string>();
        void Walk(ITreeAttribute t)
        {
            foreach (var pair in t)
            {
                if (DisplaySlotId.Decode(pair.Key) != null && pair.Value is ItemstackAttribute) found.Add(pair.Key);
                if (pair.Value is ITreeAttribute inner) Walk(inner);
            }
        }
        Walk(tree);
        return found;
    }

    /// <summary>
    /// Puts any attribute tree through <paramref name="map"/>: slot id keys and string values
    /// that decode as slot ids are mapped, nested trees are remapped.
    /// </summary>
    static TreeAttribute Remap(ITreeAttribute tree, Func<string, string> map)
    {
        // Always builds a new tree; values that are neither trees nor slot-id strings go into it
        // as the same attribute objects.
        var turned = new TreeAttribute();
        foreach (var pair in tree)
        {
            string key = DisplaySlotId.Decode(pair.Key) != null ? map(pair.Key) : pair.Key;
            IAttribute value = pair.Value switch
            {
                ITreeAttribute inner => Remap(inner, map),
                StringAttribute text when DisplaySlotId.Decode(text.value) != null
                    => new StringAttribute(map(text.value)),
                _ => pair.Value,
            };
            turned[key] = value;
        }
        return turned;
    }

    /// <summary>
    /// The slot id after the display has been turned by <paramref name="quarters"/> quarter
    /// turns, with the position rotated about the block centre and rounded to three decimals.
    /// </summary>
    public static string TurnSlotId(string id, int quarters)
    {
        DisplaySlotId slot = DisplaySlotId.Decode(id);
        // Ids that do not decode come back untouched.
        if (slot == null) return id;
        // The surface must be turned using the original count, before quarters is replaced by the
        // count ChiselFaces gives for that surface.
        int surface = ChiselFaces.TurnedSurface(slot.SurfaceIndex, quarters);
        quarters = ChiselFaces.SpotQuarters(slot.SurfaceIndex, quarters);

        // Positions are in sixteenths, so (8, 8) is the block centre. For example, X 4 and Z 10
        // with one quarter gives dx -4 and dz 2, so the new position is (10, 12).
        float dx = slot.X - 8, dz = slot.Z - 8;
        var (x, z) = quarters switch
        {
            1 => (8 + dz, 8 - dx),
            2 => (8 - dx, 8 - dz),
            3 => (8 - dz, 8 + dx),
            _ => (slot.X, slot.Z),
        };
        // Height is carried over unchanged, and the placed prefix is restored because Encode never
        // writes it.
        string encoded = DisplaySlotId.Encode(surface, (float)Math.Round(x, 3), (float)Math.Round(z, 3), slot.Y);
        return slot.IsPlacedItem ? DisplaySlotId.PlacedPrefix + encoded : encoded;
    }
}
