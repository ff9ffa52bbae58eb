/*
 * One measured layout of a multi-cell display: per cell offset from the block, the selection boxes
 * (whole boxes moved into that cell, tagged with ids) and the collision pieces (the part of each box
 * inside that cell). A layout is built whole and swapped in; it is never edited once published.
 */
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

public sealed class AutoLayout
{
    /// <summary>Shared by every display before its first measurement; never filled.</summary>
    public static readonly AutoLayout Empty = new();

    public Dictionary<(int X, int Y, int Z), Cuboidf[]> Selection { get; } = new();
    public Dictionary<(int X, int Y, int Z), Cuboidf[]> Collision { get; } = new();
}
