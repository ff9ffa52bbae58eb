/*
 * Turns the behavior's panes array into a lookup from pane index to fallback open and close
 * animation codes. The lookup is filled once in Initialize and read through FallbackFor, which
 * gives null for a pane without a fallback.
 */
namespace UniversalDisplayLib.Reach;

using System.Collections.Generic;
using Vintagestory.API.Common;

// Reads the per-pane fallback open/close animations from this behavior's
// properties, keyed by pane index.
public class BlockBehaviorUDAutoBoxes(Block block) : BlockBehavior(block) {
    private readonly Dictionary<int, (string animOpen, string? animClose)> fallbacks = [];

    public override void Initialize(Vintagestory.API.Datastructures.JsonObject properties) {
        base.Initialize(properties);
        foreach (var pane in properties?["panes"]?.AsArray() ?? [])
        {
            var animOpen = pane["fallback"]["animOpen"].AsString(null);
            if (string.IsNullOrEmpty(animOpen)) continue;
            // A pane without an index lands under -1, and a repeated index keeps the last entry.
            // The close animation may be null.
            fallbacks[pane["pane"].AsInt(-1)] = (animOpen, pane["fallback"]["animClose"].AsString(null));
        }
    }

    public (string animOpen, string? animClose)? FallbackFor(int pane)
        => fallbacks.TryGetValue(pane, out var fallback) ? fallback : null;
}
