/*
 * Called once per rendered frame, it passes the frame's delta to WobbleFrame on every display in
 * BEUniversalDisplay.Wobbling and does nothing while that set is empty.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;

namespace UniversalDisplayLib
{
    // Advances the wobble of every wobbling display once per rendered frame.
    public sealed class WobbleRenderer : IRenderer
    {
        public double RenderOrder => 0.0;
        public int RenderRange => 64;

        /// <summary>
        /// Reused each frame so no new copy is allocated.
        /// </summary>
        readonly List<BEUniversalDisplay> frameList = new List<BEUniversalDisplay>();

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (BEUniversalDisplay.Wobbling.Count == 0) return;
            // walk a copy, so the list may change while the frame runs
            frameList.Clear();
            frameList.AddRange(BEUniversalDisplay.Wobbling);
            foreach (BEUniversalDisplay display in frameList) display.WobbleFrame(deltaTime);
        }

        public void Dispose()
        {
        }
    }
}
