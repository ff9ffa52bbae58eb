/*
 * One place on a display block where items stand: its volume in voxels (origin and size, in the
 * surface's own unturned frame), its display category and facing, and, when it sits on a turned
 * or moving part of the shape, its rest pose and the extra pose its pane gives it when open. The
 * poses are column-major 4x4 matrices in block units. BlockBehaviorDisplaySurfaces builds these
 * from the block's JSON and shape; nothing else writes them apart from the OpenRestPose cache.
 */
using System;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

/// <summary>A surface of a display block; slot ids carry its Index.</summary>
public class DisplaySurface
{
    /// <summary>Position in the behaviour's Surfaces array, the first field of every slot id.</summary>
    public int Index;
    /// <summary>The shape element marking this surface, or null for a surface given by numbers only.</summary>
    public string ElementName;
    /// <summary>Element names from the shape's root down to the surface element itself.</summary>
    public string[] ParentNames = Array.Empty<string>();
    /// <summary>Null means the caller's default, "shelf".</summary>
    public string DisplayCategory;
    /// <summary>The surface floor's lower corner in voxels; items rest at its Y.</summary>
    public Vec3f VoxelPosition = new Vec3f();
    /// <summary>Usable width (X), height above the floor (Y) and length (Z), in voxels.</summary>
    public Size3i Size = new Size3i();
    /// <summary>The surface's own turn in degrees, added to every item turn on it.</summary>
    public float FacingRotationDeg;
    /// <summary>Where the shape's rotations put the surface at rest; null when nothing turns it.</summary>
    public float[] RestPose;
    /// <summary>The change the moving pane's open animation makes to the rest place; null when not moving.</summary>
    public float[] OpenPose;
    /// <summary>OpenPose after RestPose, composed once by the block entity and cached here.</summary>
    public float[] OpenRestPose;
    /// <summary>The pane whose animation carries this surface, or -1.</summary>
    public int MovingPane = -1;

    /// <summary>Rides on a pane: its items move with that pane's animation.</summary>
    public bool IsMoving => MovingPane >= 0 && OpenPose != null;

    /// <summary>Turned at rest or moved by a pane, so its boxes go through the poses.</summary>
    public bool IsPosed => RestPose != null || IsMoving;
}
