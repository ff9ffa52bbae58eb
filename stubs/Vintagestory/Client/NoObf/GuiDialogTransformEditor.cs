// Stand-in for the game's Vintagestory.Client.NoObf.GuiDialogTransformEditor: only what the mod calls (the static
// list of extra transform tabs other mods add).
using System.Collections.Generic;

namespace Vintagestory.Client.NoObf
{
    public partial class GuiDialogTransformEditor
    {
        public static List<TransformConfig> extraTransforms = new List<TransformConfig>();
    }

    public partial class TransformConfig
    {
        public string Title;
        public string AttributeName;
    }
}
