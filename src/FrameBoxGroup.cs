/*
 * Plain data for one openable part: closed and open frame boxes, fixed boxes, animations, labels,
 * sounds, state names and flags, with no logic. AnimSpeed defaults to 1, NeedsOpen to -1 and
 * SealsRoom to true.
 */
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib;

/// <summary>An openable's shuttered and unshuttered form with their own boxes.</summary>
public class FrameBoxGroup
{
    public Cuboidf ClosedFrameBox { get; set; }
    public Cuboidf OpenFrameBox { get; set; }
    public Cuboidf[] StaticFrameBoxes { get; set; }
    public string AnimOpen { get; set; }
    public string AnimClose { get; set; }
    public float AnimSpeed { get; set; } = 1f;
    public string OpenLabel { get; set; }
    public string CloseLabel { get; set; }
    public string OpenSound { get; set; }
    public string CloseSound { get; set; }
    public int NeedsOpen { get; set; } = -1;
    public float AutoCloseSeconds { get; set; }
    public string OpenState { get; set; }
    public string ClosedState { get; set; }
    public bool SealsRoom { get; set; } = true;
    public bool BoxStaysShut { get; set; }
    public bool SurfacesUsableShut { get; set; }
    /// <summary>
    /// An alias: reading or setting it reads or sets SealsRoom, so both names share one value.
    /// </summary>
    public bool IsWindow
    {
        get => SealsRoom;
        set => SealsRoom = value;
    }
    public bool? WindBlown { get; set; }
    public int[] CoversSurfaces { get; set; }
    public string[] OutlineParts { get; set; }
}
