// Stand-in for the game's Vintagestory.API.Client.ElementBounds and its layout enums: only what the mod calls.
// Bounds are recorded, not laid out.
namespace Vintagestory.API.Client
{
    public partial class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight, fixedPaddingX, fixedPaddingY, fixedOffsetX, fixedOffsetY;
        public EnumDialogArea Alignment;
        public ElementSizing BothSizing;

        public static ElementBounds Fill => new ElementBounds { BothSizing = ElementSizing.Percentual, fixedWidth = 1, fixedHeight = 1 };

        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight)
            => new ElementBounds { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };

        public static ElementBounds Fixed(EnumDialogArea alignment, double fixedX, double fixedY, double fixedWidth, double fixedHeight)
        {
            var b = Fixed(fixedX, fixedY, fixedWidth, fixedHeight);
            b.Alignment = alignment;
            return b;
        }

        public ElementBounds WithFixedPadding(double padding)
        {
            fixedPaddingX = fixedPaddingY = padding;
            return this;
        }

        public ElementBounds WithAlignment(EnumDialogArea alignment)
        {
            Alignment = alignment;
            return this;
        }

        public ElementBounds WithFixedAlignmentOffset(double x, double y)
        {
            fixedOffsetX = x;
            fixedOffsetY = y;
            return this;
        }
    }

    public static partial class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new ElementBounds { Alignment = EnumDialogArea.CenterMiddle, BothSizing = ElementSizing.FitToChildren };
    }

    public static partial class GuiStyle
    {
        public static double ElementToDialogPadding = 20, DialogToScreenPadding = 10;
    }

    public enum ElementSizing
    {
        Fixed,
        Percentual,
        FitToChildren,
    }

    public enum EnumDialogArea
    {
        None,
        CenterMiddle,
        RightMiddle,
    }
}
