// Stand-ins for the companion mods Ground Display and Chiseled Block Display: no code of their own, only their mod systems and assets.
using Vintagestory.API.Common;

namespace GroundDisplay
{
    public partial class GroundDisplayModSystem : ModSystem
    {
    }
}

namespace ChiseledBlockDisplay
{
    public partial class ChiseledBlockDisplayModSystem : ModSystem
    {
    }
}
