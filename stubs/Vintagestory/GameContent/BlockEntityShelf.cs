// Stand-in for the game's Vintagestory.GameContent.BlockEntityShelf: only what the mod calls.
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace Vintagestory.GameContent
{
    public partial class BlockEntityShelf
    {
        public static string PerishableInfoCompact(ICoreAPI api, ItemSlot contentSlot, float ripenRate, bool withStackName = true)
        {
            var stack = contentSlot?.Itemstack;
            if (stack == null) return "";
            var dsc = new StringBuilder();
            if (withStackName) dsc.Append(stack.GetName());
            foreach (var props in stack.Collectible.GetTransitionableProperties(api.World, stack, null) ?? Array.Empty<TransitionableProperties>())
            {
                float rate = props.Type == EnumTransitionType.Ripen ? ripenRate : contentSlot.Inventory?.GetTransitionSpeedMul(props.Type, stack) ?? 1f;
                if (rate <= 0f) continue;
                // Uses the full FreshHours rather than the stack's current transition state, as
                // the game does, so the days shown never drop as the stack ages.
                double days = props.FreshHours / rate / 24.0;
                dsc.Append(", ").Append(Lang.Get("{0} in {1} days", props.Type.ToString().ToLowerInvariant(), Math.Round(days, 1)));
            }
            return dsc.AppendLine().ToString();
        }
    }
}
