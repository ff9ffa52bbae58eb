/*
 * Resolves material texture paths, with optional overlays, to block atlas positions and keeps the
 * results in process-wide caches. Lookups check the cache first, then the atlas, and only then add
 * the texture. Adding only happens on the main thread, so other threads queue a main-thread task
 * and note which blocks to redraw once it runs. MaterialTextureSource sends a block's texture
 * codes through this lookup and uses the block's own textures when a material texture is not ready
 * yet.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib.Materials;

public static class MaterialTextures
{
    /// <summary>
    /// Atlas positions found or inserted, keyed by KeyOf.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TextureAtlasPosition> Positions = new();
    /// <summary>
    /// Keys whose layers are absent from the assets or could not be added to the atlas; they stay
    /// here until Clear, so each failure is tried once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> Missing = new();
    /// <summary>
    /// Block positions to mark dirty once the main-thread insert for a key has run.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConcurrentBag<BlockPos>> Waiting = new();

    /// <summary>
    /// Joins the base texture and its overlays in order, e.g. "a" with ["b","c"] gives "a++b++c";
    /// with null or no overlays the key is the texture alone.
    /// </summary>
    public static string KeyOf(string texture, IReadOnlyCollection<string> overlays) =>
        overlays == null || overlays.Count <= 0 ? texture : texture + "++" + string.Join("++", overlays);

    public static void Clear()
    {
        Positions.Clear();
        Missing.Clear();
        Waiting.Clear();
    }

    public static bool IsMissing(string texture, IReadOnlyCollection<string> overlays) =>
        !string.IsNullOrEmpty(texture) && Missing.ContainsKey(KeyOf(texture, overlays));

    public static void Prepare(ICoreClientAPI capi, IEnumerable<string> textures)
    {
        foreach (var texture in textures) TryGet(capi, texture, null, null, out _);
    }

    /// <summary>
    /// Returns true only when a position is ready now; false means the texture is known missing or
    /// an insert is still pending.
    /// </summary>
    public static bool TryGet(ICoreClientAPI capi, string texture, IReadOnlyCollection<string> overlays, BlockPos redrawAt, out TextureAtlasPosition position)
    {
        position = null;
        if (string.IsNullOrEmpty(texture)) return false;
        var key = KeyOf(texture, overlays);
        if (Positions.TryGetValue(key, out position)) return true;
        if (Missing.ContainsKey(key)) return false;
        var location = new AssetLocation(texture);
        // The atlas only holds plain textures under these paths, so overlay combinations always go
        // to Insert.
        if (overlays == null || overlays.Count == 0)
        {
            // Tries the path as given, then as a "textures/…png" asset path.
            position = capi.BlockTextureAtlas[location] ?? capi.BlockTextureAtlas[location.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png")];
            if (position != null)
            {
                Positions[key] = position;
                return true;
            }
        }
        // Only the main thread inserts directly, so its result can be returned at once.
        if (Environment.CurrentManagedThreadId == RuntimeEnv.MainThreadId)
        {
            Insert(capi, key, texture, overlays);
            return Positions.TryGetValue(key, out position);
        }
        var fresh = new ConcurrentBag<BlockPos>();
        var blocks = Waiting.GetOrAdd(key, fresh);
        if (redrawAt != null) blocks.Add(redrawAt.Copy());
        // Only the caller whose bag was stored queues the insert; later ones just add their block
        // and are redrawn by that same task.
        if (ReferenceEquals(blocks, fresh))
        {
            capi.Event.EnqueueMainThreadTask(() =>
            {
                Insert(capi, key, texture, overlays);
                // Removing the bag before marking blocks dirty lets a later miss for this key
                // start a new bag.
                if (Waiting.TryRemove(key, out var positions))
                {
                    foreach (var position in positions.Distinct()) capi.World.BlockAccessor.MarkBlockDirty(position);
                }
            }, "materialskit-texture");
        }
        return false;
    }

    private static void Insert(ICoreClientAPI capi, string key, string texture, IReadOnlyCollection<string> overlays)
    {
        // A queued task may run after an earlier insert already settled this key.
        if (Positions.ContainsKey(key) || Missing.ContainsKey(key)) return;
        var locations = new[] { texture }.Concat(overlays ?? Array.Empty<string>()).Select(t => new AssetLocation(t));
        // Every layer must exist as a textures/…png asset; one absent layer marks the whole
        // combination missing.
        if (locations.Any(l => !capi.Assets.Exists(l.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png"))))
        {
            Missing[key] = true;
            return;
        }
        var composite = new CompositeTexture(new AssetLocation(texture));
        if (overlays != null && overlays.Count > 0)
        {
            composite.BlendedOverlays = overlays.Select(o => new BlendedOverlayTexture { Base = new AssetLocation(o) }).ToArray();
        }
        capi.BlockTextureAtlas.GetOrInsertTexture(composite, out var textureSubId, out var position);
        if (position != null) Positions[key] = position;
        else
        {
            Missing[key] = true;
            capi.Logger.Warning("[Materials Kit] Material texture {0} could not be put in the block atlas", key);
        }
    }
}

public sealed class MaterialTextureSource : ITexPositionSource
{
    private readonly ICoreClientAPI capi;
    private readonly BlockBehaviorMaterials materials;
    private readonly IReadOnlyDictionary<string, string> types;
    private readonly ITexPositionSource fallback;
    private readonly Shape shape;
    private readonly BlockPos redrawAt;

    /// <summary>
    /// Set once any material texture is still pending, so the caller knows fallback textures were
    /// used.
    /// </summary>
    public bool Waiting { get; private set; }

    public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

    public MaterialTextureSource(ICoreClientAPI capi, Block block, BlockBehaviorMaterials materials, IReadOnlyDictionary<string, string> types, Shape shape, BlockPos redrawAt)
    {
        this.capi = capi;
        this.materials = materials;
        this.types = types;
        this.shape = shape;
        this.redrawAt = redrawAt;
        this.fallback = capi.Tesselator.GetTextureSource(block, 0, false);
    }

    public TextureAtlasPosition this[string textureCode]
    {
        get
        {
            // Resolve may give a null material, and the code then uses the fallback textures.
            var (material, overlays) = materials.Resolve(types, textureCode);
            if (material != null)
            {
                if (MaterialTextures.TryGet(capi, material, overlays, redrawAt, out var position)) return position;
                // Waiting is set only for pending inserts, not for textures already known missing.
                if (!MaterialTextures.IsMissing(material, overlays)) Waiting = true;
            }
            return Fallback(textureCode);
        }
    }

    /// <summary>
    /// Order: the block's own texture source, then the shape's texture for the code, then the
    /// atlas's unknown texture.
    /// </summary>
    private TextureAtlasPosition Fallback(string textureCode)
    {
        var position = fallback?[textureCode];
        if (position != null && position != capi.BlockTextureAtlas.UnknownTexturePosition) return position;
        if (shape?.Textures != null && shape.Textures.TryGetValue(textureCode, out var location) && location != null &&
            MaterialTextures.TryGet(capi, location.ToString(), null, redrawAt, out position)) return position;
        return position ?? capi.BlockTextureAtlas.UnknownTexturePosition;
    }
}
