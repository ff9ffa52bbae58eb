// Stand-in for the game's Vintagestory.API.Client.GuiElement and the elements the mod composes: only what the mod
// calls. Elements keep their text or value instead of drawing it.
using System;
using System.Globalization;

namespace Vintagestory.API.Client
{
    public partial class GuiElement
    {
        public static double GuiScale = 1;

        public static double scaled(double value) => value * GuiScale;
    }

    public partial class GuiElementStaticText : GuiElement
    {
        public GuiElementStaticText(string text) { }
    }

    public partial class GuiElementDynamicText : GuiElement
    {
        public string Text;

        public GuiElementDynamicText(string text) { Text = text; }

        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) => Text = text;
    }

    // Setting a value, as typing does, reports the new text to the change handler.
    public partial class GuiElementNumberInput : GuiElement
    {
        public bool IntMode;
        public float Interval = 1;
        public Action<string> OnTextChanged;

        public GuiElementNumberInput(Action<string> onTextChanged) { OnTextChanged = onTextChanged; }

        public void SetValue(float value) => SetValue(IntMode ? ((int)value).ToString(CultureInfo.InvariantCulture) : value.ToString(CultureInfo.InvariantCulture));

        public void SetValue(string text) => OnTextChanged?.Invoke(text);
    }
}
