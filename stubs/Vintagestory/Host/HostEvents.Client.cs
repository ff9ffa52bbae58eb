// Stand-in for the game: the client-only events (IClientEventAPI): renderers by stage, mouse and hotbar events, and
// the raisers the host's acts call (a render frame, a wheel turn, a click, a hotbar slot change).
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.Host
{
    public partial class HostEvents
    {
        public readonly List<(IRenderer Renderer, EnumRenderStage Stage, string Name)> Renderers = new List<(IRenderer, EnumRenderStage, string)>();
        public event MouseEventDelegate MouseDown;
        public event Action<MouseWheelEventArgs> MouseWheelMove;
        public event Action<ActiveSlotChangeEventArgs> AfterActiveSlotChanged;

        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add((renderer, renderStage, profilingName));

        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.RemoveAll(r => r.Renderer == renderer && r.Stage == renderStage);

        // Every renderer, stage by stage, in RenderOrder within a stage (renderers may (un)register meanwhile).
        public void RenderFrame(float dt, HostRender render)
        {
            foreach (var (renderer, stage, _) in Renderers.OrderBy(r => r.Stage).ThenBy(r => r.Renderer.RenderOrder).ToList())
            {
                render.Stage = stage;
                renderer.OnRenderFrame(dt, stage);
            }
        }

        // Handlers in turn until one marks the wheel handled.
        public bool TriggerMouseWheel(MouseWheelEventArgs e)
        {
            foreach (Action<MouseWheelEventArgs> handler in MouseWheelMove?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                handler(e);
                if (e.IsHandled) break;
            }
            return e.IsHandled;
        }

        public bool TriggerMouseDown(MouseEvent e)
        {
            MouseDown?.Invoke(e);
            return e.Handled;
        }

        public void TriggerAfterActiveSlotChanged(ActiveSlotChangeEventArgs e) => AfterActiveSlotChanged?.Invoke(e);
    }
}
