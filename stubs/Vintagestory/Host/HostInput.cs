// Stand-in for the game: the client's input api (IInputAPI): a key state array indexed by GlKeys, the hotkey registry
// (code -> HotKey with its mapping and handler), and whether the mouse is grabbed (no open dialog wants it free).
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.Host
{
    public partial class HostInput : IInputAPI
    {
        readonly ClientApi capi;
        public readonly Dictionary<string, HotKey> HotKeys = new Dictionary<string, HotKey>();
        public bool[] KeyboardKeyState { get; } = new bool[512];
        public bool MouseGrabbed => !capi.Gui.OpenedGuis.Any(d => d.PrefersUngrabbedMouse);

        public HostInput(ClientApi capi) { this.capi = capi; }

        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
        {
            var mapping = new KeyCombination { KeyCode = (int)key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed };
            HotKeys[hotkeyCode] = new HotKey
            {
                CurrentMapping = mapping,
                Handler = HotKeys.TryGetValue(hotkeyCode, out var old) ? old.Handler : null,
            };
        }

        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) => HotKeys[hotkeyCode].Handler = handler;

        public HotKey GetHotKeyByCode(string toggleKeyCombinationCode)
            => toggleKeyCombinationCode != null && HotKeys.TryGetValue(toggleKeyCombinationCode, out var hotKey) ? hotKey : null;

        public bool IsHeld(params GlKeys[] keys) => keys.Any(k => KeyboardKeyState[(int)k]);

        // Key down: the state is set, then the hotkeys whose mapping is this key and whose modifiers are all held (the
        // pressed key itself not counted as one; extra held modifiers allowed, exact matches tried first) get it until a
        // handler consumes it. Returns whether one did.
        public bool KeyDown(GlKeys key)
        {
            bool ctrl = IsHeld(GlKeys.ControlLeft, GlKeys.ControlRight), alt = IsHeld(GlKeys.AltLeft, GlKeys.AltRight), shift = IsHeld(GlKeys.ShiftLeft, GlKeys.ShiftRight);
            KeyboardKeyState[(int)key] = true;
            foreach (var hotKey in HotKeys.Values.OrderBy(h => h.CurrentMapping.Ctrl == ctrl && h.CurrentMapping.Alt == alt && h.CurrentMapping.Shift == shift ? 0 : 1).ToList())
            {
                var m = hotKey.CurrentMapping;
                if (m.KeyCode == (int)key && (!m.Ctrl || ctrl) && (!m.Alt || alt) && (!m.Shift || shift) && hotKey.Handler?.Invoke(m) == true) return true;
            }
            return false;
        }
    }
}
