// Stand-in for the game's Vintagestory.API.Util.WildcardUtil: only what the mod calls.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util
{
    public static partial class WildcardUtil
    {
        // True when inCode's path fits search's path, each * standing for any text; with allowedVariants,
        // what the first * stands for must be one of them. A * domain fits any domain.
        public static bool Match(AssetLocation search, AssetLocation inCode, string[] allowedVariants)
        {
            if (search.Domain != "*" && !string.Equals(search.Domain, inCode.Domain, StringComparison.OrdinalIgnoreCase)) return false;
            var pattern = "^" + string.Join("(.*)", search.Path.Split('*').Select(Regex.Escape)) + "$";
            var match = Regex.Match(inCode.Path, pattern, RegexOptions.IgnoreCase);
            if (!match.Success) return false;
            return allowedVariants == null || match.Groups.Count < 2 || allowedVariants.Contains(match.Groups[1].Value);
        }
    }
}
