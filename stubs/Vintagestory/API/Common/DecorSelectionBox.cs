// Stand-in for the game's Vintagestory.API.Common.DecorSelectionBox: only what the mod calls (found by name).
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public partial class DecorSelectionBox : Cuboidf
    {
    }
}
