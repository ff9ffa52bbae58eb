// Stand-in for the game's land claim checks (Vintagestory.API.Common ILandClaimAPI, LandClaim and the access enums): only what the mod calls.
using System;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    [Flags]
    public enum EnumBlockAccessFlags
    {
        None = 0,
        BuildOrBreak = 1,
        Use = 2
    }

    public enum EnumWorldAccessResponse
    {
        Granted,
        NoPrivilege,
        LandClaimed
    }

    public partial interface ILandClaimAPI
    {
        bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
        EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
        LandClaim[] Get(BlockPos pos);
    }

    public partial class LandClaim
    {
    }
}
