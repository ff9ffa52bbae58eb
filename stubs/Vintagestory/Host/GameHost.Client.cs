// Stand-in for the game: the host's client-side acts (keys, hotkeys, mouse wheel and buttons, render frames) and what
// the client shows, recorded for a run to read: in-game errors, sounds, open dialogs and their texts.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Host
{
    public partial record IngameError(object Sender, string Code, string Text);

    public partial class GameHost
    {
        public readonly List<IngameError> IngameErrors = new List<IngameError>();
        public readonly List<SoundRecord> Sounds = new List<SoundRecord>();

        public List<GuiDialog> OpenDialogs => Client.Gui.OpenedGuis;
        public IEnumerable<string> GuiTexts => OpenDialogs.SelectMany(d => d.Composers.Values).SelectMany(c => c.Texts);

        // Records (and logs) a sound played on either side.
        public void RecordSound(EnumAppSide side, AssetLocation location, Vec3d position, float volume, float pitch, float range)
        {
            Sounds.Add(new SoundRecord(side, location, position, volume, pitch, range));
            ((ICoreAPI)(side == EnumAppSide.Server ? Server : Client)).Logger.Notification("[sound] {0} {1} at {2} volume {3}", side, location, position, volume);
        }

        // A key goes down: key state, the player's Shift/Ctrl controls (Shift also sneaks), then a matching hotkey's
        // handler. Returns whether a hotkey consumed it.
        public bool KeyDown(GlKeys key)
        {
            bool consumed = Client.Input.KeyDown(key);
            SyncControls();
            return consumed;
        }

        public void KeyUp(GlKeys key)
        {
            Client.Input.KeyboardKeyState[(int)key] = false;
            SyncControls();
        }

        void SyncControls()
        {
            var controls = ((ICoreClientAPI)Client).World.Player?.Entity?.Controls;
            if (controls == null) return;
            controls.ShiftKey = Client.Input.IsHeld(GlKeys.ShiftLeft, GlKeys.ShiftRight);
            controls.CtrlKey = Client.Input.IsHeld(GlKeys.ControlLeft, GlKeys.ControlRight);
            controls.Sneak = Client.Input.IsHeld(GlKeys.ShiftLeft);
        }

        // Calls the handler registered for the hotkey with its current mapping; false when none consumed it.
        public bool PressHotKey(string code)
        {
            var hotKey = Client.Input.GetHotKeyByCode(code);
            return hotKey?.Handler?.Invoke(hotKey.CurrentMapping) == true;
        }

        // One wheel turn (delta notches); returns whether a handler took it.
        public bool Wheel(int delta) => Client.ClientEvents.TriggerMouseWheel(new MouseWheelEventArgs { delta = delta, deltaPrecise = delta });

        // A mouse button press; returns whether a handler marked it handled (then the game's own click would not act).
        public bool MouseDown(EnumMouseButton button, int x = 0, int y = 0) => Client.ClientEvents.TriggerMouseDown(new MouseEvent(x, y, button));

        // One frame: the previous frame's draw records are cleared, then every renderer runs.
        public void RenderFrame(float dt = 1 / 60f)
        {
            Client.Render.Rendered.Clear();
            Client.Render.GuiDraws.Clear();
            Client.ClientEvents.RenderFrame(dt, Client.Render);
        }
    }
}
