// Stand-ins for the companion mods Ground Display and Chiseled Block Display: no code of their own, only their mod ids and assets.
using Vintagestory.API.Common;

namespace GroundDisplay
{
    public partial class GroundDisplayModSystem : ModSystem
    {
        public const string ModId = "grounddisplay";
    }
}

namespace ChiseledBlockDisplay
{
    public partial class ChiseledBlockDisplayModSystem : ModSystem
    {
        public const string ModId = "chiseledblockdisplay";
    }
}
