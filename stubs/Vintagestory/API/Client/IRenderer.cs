// Stand-in for the game's Vintagestory.API.Client.IRenderer: only what the mod calls.
using System;

namespace Vintagestory.API.Client
{
    public partial interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }
}
