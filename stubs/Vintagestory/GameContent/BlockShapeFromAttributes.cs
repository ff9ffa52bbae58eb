// Stand-in for the game's Vintagestory.GameContent.BlockShapeFromAttributes: only what the mod calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    // A clutter-style block whose meshes are cached per shape code; unloading releases every cached mesh.
    public partial class BlockShapeFromAttributes : Block
    {
        protected Dictionary<string, MeshData> meshDictionary = new Dictionary<string, MeshData>();
        protected Dictionary<string, MeshData> meshDictionaryLOD2 = new Dictionary<string, MeshData>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnUnloaded(ICoreAPI api)
        {
            foreach (var cache in new[] { meshDictionary, meshDictionaryLOD2 })
            {
                if (cache == null) continue;
                foreach (var mesh in cache.Values) mesh.xyz = null;
                cache.Clear();
            }
        }
    }
}
