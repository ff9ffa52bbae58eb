// Stand-in for the game's Vintagestory.API.Client.ElementBounds and its layout enums: only what the mod calls.
// Nothing is laid out.
namespace Vintagestory.API.Client
{
    public partial class ElementBounds
    {
        public ElementSizing BothSizing;

        public static ElementBounds Fill => new ElementBounds();
        /// <summary>
        /// Every argument is dropped here, unlike the game's Fixed, which keeps the given position
        /// and size for layout.
        /// </summary>
        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight) => new ElementBounds();
        public static ElementBounds Fixed(EnumDialogArea alignment, double fixedX, double fixedY, double fixedWidth, double fixedHeight) => new ElementBounds();
        public ElementBounds WithFixedPadding(double padding) => this;
        public ElementBounds WithAlignment(EnumDialogArea alignment) => this;
        public ElementBounds WithFixedAlignmentOffset(double x, double y) => this;
    }

    public static partial class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new ElementBounds();
    }

    public static partial class GuiStyle
    {
        public static double ElementToDialogPadding = 20, DialogToScreenPadding = 10;
    }

    public enum ElementSizing
    {
        Fixed,
        FitToChildren,
    }

    public enum EnumDialogArea
    {
        None,
        CenterMiddle,
        RightMiddle,
    }
}
