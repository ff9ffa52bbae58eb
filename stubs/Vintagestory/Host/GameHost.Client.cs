// Stand-in for the game: the host's client-side acts (keys, hotkeys, mouse wheel and buttons, render frames), the client's
// block redraws (tesselation into a recording mesh pool), and what the client shows, recorded for a run to read:
// in-game errors, sounds, open dialogs and their texts.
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
        // The last tesselation of each client block (block-local coordinates, 0..1 for a full block).
        public readonly Dictionary<BlockPos, HostMeshPool> BlockMeshes = new Dictionary<BlockPos, HostMeshPool>();
        readonly HashSet<BlockPos> redrawsQueued = new HashSet<BlockPos>();

        public List<GuiDialog> OpenDialogs => Client.Gui.OpenedGuis;
        public IEnumerable<string> GuiTexts => OpenDialogs.SelectMany(d => d.Composers.Values).SelectMany(c => c.Texts);

        // Records (and logs) a sound played on either side.
        public void RecordSound(EnumAppSide side, AssetLocation location, Vec3d position, float volume, float pitch, float range)
        {
            Sounds.Add(new SoundRecord(side, location, position, volume, pitch, range));
            (side == EnumAppSide.Server ? Server : (HostApiBase)Client).Logger.Notification("[sound] {0} at {1} volume {2}", location, position, volume);
        }

        // Redrawn once the current act's updates have landed (as the game's tesselation thread would): the block entity
        // tesselates into the pool, and unless it says it drew the block, the block's default mesh is added.
        partial void OnClientBlockDirty(BlockPos pos)
        {
            if (!redrawsQueued.Add(pos)) return;
            Client.Event.EnqueueMainThreadTask(() =>
            {
                redrawsQueued.Remove(pos);
                var pool = new HostMeshPool();
                var block = ClientWorld.BlockAccessor.GetBlock(pos);
                bool drawn = ClientWorld.BlockAccessor.GetBlockEntity(pos)?.OnTesselation(pool, Client.Tesselator) == true;
                if (!drawn && block.Id != 0) pool.AddMeshData(Client.Tesselator.GetDefaultBlockMesh(block));
                if (pool.Meshes.Count > 0) BlockMeshes[pos] = pool;
                else BlockMeshes.Remove(pos);
            }, "redraw");
        }

        // A key goes down: key state, the player's Shift/Ctrl controls (left Shift also sneaks), then a matching hotkey's
        // handler. Returns whether a hotkey consumed it.
        public bool KeyDown(GlKeys key)
        {
            bool consumed = Client.Input.KeyDown(key);
            SyncControls();
            Pump();
            return consumed;
        }

        public void KeyUp(GlKeys key)
        {
            Client.Input.KeyboardKeyState[(int)key] = false;
            SyncControls();
        }

        void SyncControls()
        {
            Controls.ShiftKey = Client.Input.IsHeld(GlKeys.ShiftLeft, GlKeys.ShiftRight);
            Controls.CtrlKey = Client.Input.IsHeld(GlKeys.ControlLeft, GlKeys.ControlRight);
            Controls.Sneak = Client.Input.IsHeld(GlKeys.ShiftLeft);
        }

        // Calls the handler registered for the hotkey with its current mapping; false when none consumed it.
        public bool PressHotKey(string code)
        {
            var hotKey = Client.Input.GetHotKeyByCode(code);
            bool consumed = hotKey?.Handler?.Invoke(hotKey.CurrentMapping) == true;
            Pump();
            return consumed;
        }

        // One wheel turn of delta notches; returns whether a handler took it. Unhandled, it scrolls the hotbar (slots 0-9,
        // up goes left) as the game does.
        public bool Wheel(int delta)
        {
            bool handled = Client.ClientEvents.TriggerMouseWheel(new MouseWheelEventArgs { delta = delta });
            if (!handled && delta != 0) SelectHotbarSlot(((ActiveSlot - delta) % 10 + 10) % 10);
            Pump();
            return handled;
        }

        // A mouse button press; returns whether a handler marked it handled (then the game's own click would not act).
        public bool MouseDown(EnumMouseButton button, int x = 0, int y = 0)
        {
            bool handled = Client.ClientEvents.TriggerMouseDown(new MouseEvent(x, y, button));
            Pump();
            return handled;
        }

        // One frame: the previous frame's draw records are cleared, then every renderer runs.
        public void RenderFrame(float dt = 1 / 60f)
        {
            Client.Render.Rendered.Clear();
            Client.ClientEvents.RenderFrame(dt, Client.Render);
            Pump();
        }
    }

    // A block's tesselation as the chunk mesher would take it: each mesh added is copied (moved by its matrix if given).
    public partial class HostMeshPool : ITerrainMeshPool
    {
        public readonly List<MeshData> Meshes = new List<MeshData>();

        public void AddMeshData(MeshData data, int lodlevel = 1) => Meshes.Add(data.Clone());

        public void AddMeshData(MeshData data, ColorMapData colormapdata, int lodlevel = 1) => Meshes.Add(data.Clone());

        public void AddMeshData(MeshData data, float[] tfMatrix, int lodLevel = 1) => Meshes.Add(tfMatrix == null ? data.Clone() : data.Clone().MatrixTransform(tfMatrix));
    }
}
