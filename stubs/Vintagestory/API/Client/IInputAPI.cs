// Stand-in for the game's Vintagestory.API.Client.IInputAPI, HotKey and KeyCombination: only what the mod calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public partial interface IInputAPI
    {
        bool[] KeyboardKeyState { get; }
        bool MouseGrabbed { get; }
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
        HotKey GetHotKeyByCode(string toggleKeyCombinationCode);
    }

    public partial class HotKey
    {
        public KeyCombination CurrentMapping;
        public ActionConsumable<KeyCombination> Handler;
    }

    public partial class KeyCombination
    {
        public int KeyCode;
        public int? SecondKeyCode;
        public bool Ctrl, Alt, Shift;
    }

    public enum HotkeyType
    {
        GUIOrOtherControls,
        CharacterControls,
        HelpAndOverlays,
    }

    // The game's key numbering (OpenTK's): modifiers first, then F-keys, navigation, keypad, letters from 83.
    public enum GlKeys
    {
        /// <summary>
        /// Only Unknown, the modifiers and A to Z exist in this stub; the game's GlKeys also names
        /// the keys between and after them.
        /// </summary>
        Unknown = 0,
        ShiftLeft = 1, ShiftRight = 2, ControlLeft = 3, ControlRight = 4, AltLeft = 5, AltRight = 6,
        A = 83, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }
}
