// Stand-in for the game's Vintagestory.API.Client.MultiTextureMeshRef: one MeshRef per texture id (no GPU buffers).
using System;

namespace Vintagestory.API.Client
{
    public partial class MultiTextureMeshRef : IDisposable
    {
        public readonly MeshRef[] meshrefs;
        public readonly int[] textureids;

        public MultiTextureMeshRef(MeshRef[] meshrefs, int[] textureids) { this.meshrefs = meshrefs; this.textureids = textureids; }

        public void Dispose()
        {
            foreach (var m in meshrefs) m?.Dispose();
        }
    }
}
