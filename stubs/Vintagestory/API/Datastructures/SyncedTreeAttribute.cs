// Stand-in for the game's Vintagestory.API.Datastructures.SyncedTreeAttribute: only what the mod calls.
using System.Collections.Generic;

namespace Vintagestory.API.Datastructures
{
    // A tree that remembers which paths changed; the host copies them to the client player's entity.
    public partial class SyncedTreeAttribute : TreeAttribute
    {
        public readonly HashSet<string> DirtyPaths = new HashSet<string>();

        public void MarkPathDirty(string path) => DirtyPaths.Add(path);
    }
}
