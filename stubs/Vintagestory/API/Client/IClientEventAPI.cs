// Stand-in for the game's Vintagestory.API.Client.IClientEventAPI: only what the mod calls.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public delegate void MouseEventDelegate(MouseEvent e);

    public partial interface IClientEventAPI : IEventAPI
    {
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
        event MouseEventDelegate MouseDown;
        event Action<MouseWheelEventArgs> MouseWheelMove;
        event Action<ActiveSlotChangeEventArgs> AfterActiveSlotChanged;
    }
}
