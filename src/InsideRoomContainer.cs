/*
 * A container without an inventory that stands at another cell than its display: the room side of a
 * wall window, or the open neighbour of an embedded display. Its perish rate is the rate food would
 * have in that room (the game's own room and temperature rule), which the display then scales its
 * stored food to.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace UniversalDisplayLib;

public class InsideRoomContainer : InWorldContainer
{
    /// <summary>The position is asked anew each time, so a turned or re-embedded display follows.</summary>
    public InsideRoomContainer(ICoreAPI api, Func<BlockPos> inside) : base(() => null, "insideroom")
        => Init(api, () => inside(), () => { });

    /// <summary>The perish rate in the room at the inside position, with the room looked up again.</summary>
    public float RateNow()
    {
        ReloadRoom();
        return GetPerishRate();
    }
}
