// Stand-in for the game's Vintagestory.API.Client.MeshRef: a plain object for an uploaded mesh (no GPU buffer).
using System;

namespace Vintagestory.API.Client
{
    public partial class MeshRef : IDisposable
    {
        public readonly MeshData Data;

        public MeshRef(MeshData data) { Data = data; }

        public virtual void Dispose() { }
    }
}
