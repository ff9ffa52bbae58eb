// Stand-in for the game's Vintagestory.API.Util.StringUtil: only what the mod calls.
using System.Globalization;
using System.Linq;
using System.Text;

namespace Vintagestory.API.Util
{
    public static partial class StringUtil
    {
        // The text without accents, for searching: "Crème" gives "Creme".
        public static string ToSearchFriendly(this string text)
            => new string(text.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()).Normalize(NormalizationForm.FormC);
    }
}
