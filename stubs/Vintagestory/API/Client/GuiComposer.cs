// Stand-in for the game's Vintagestory.API.Client.GuiComposer: only what the mod calls. Nothing is drawn; every
// title, label and button text it is given is kept in Texts (in order), keyed elements in Elements, and button
// handlers in Buttons (by text), so a run can read a dialog and press its buttons.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public partial class GuiComposer
    {
        public readonly List<string> Texts = new List<string>();
        public readonly Dictionary<string, GuiElement> Elements = new Dictionary<string, GuiElement>();
        public readonly Dictionary<string, ActionConsumable> Buttons = new Dictionary<string, ActionConsumable>();

        public GuiComposer(string dialogName, ElementBounds bounds) { }

        GuiComposer Add(string key, GuiElement element)
        {
            if (key != null) Elements[key] = element;
            return this;
        }

        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f) => this;
        public GuiComposer BeginChildElements(ElementBounds bounds) => this;
        public GuiComposer EndChildElements() => this;

        public GuiComposer AddDialogTitleBar(string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null)
        {
            Texts.Add(text);
            return this;
        }

        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds, string key = null)
        {
            Texts.Add(text);
            return Add(key, new GuiElementStaticText(text));
        }

        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null) => Add(key, new GuiElementDynamicText(text));

        public GuiComposer AddNumberInput(ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null)
            => Add(key, new GuiElementNumberInput(onTextChanged));

        /// <summary>
        /// The key is ignored here, so the button never enters Elements, whereas the game registers
        /// a keyed button for lookup.
        /// </summary>
        public GuiComposer AddSmallButton(string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null)
        {
            Texts.Add(text);
            // Two buttons with the same text keep only the later handler here; the game keeps each
            // button with its own handler.
            Buttons[text] = onClick;
            return this;
        }

        public GuiComposer Compose(bool focusFirstElement = true) => this;

        public GuiElementNumberInput GetNumberInput(string key) => Elements.TryGetValue(key, out var e) ? e as GuiElementNumberInput : null;
        public GuiElementDynamicText GetDynamicText(string key) => Elements.TryGetValue(key, out var e) ? e as GuiElementDynamicText : null;
    }

    public enum EnumButtonStyle
    {
        None,
        Normal,
    }
}
