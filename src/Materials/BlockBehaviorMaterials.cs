/*
 * The block side of swappable materials. The block's json names, per material type, the shape
 * texture codes that take that type's material, with extra overlays per code if wanted:
 *   { "name": "Materials", "properties": {
 *       "slots": { "wood": ["wood", "trim"], "glass": { "glass": ["game:block/glass/frost"] } },
 *       "defaults": { "wood": "oak" } } }
 * A stack or block entity carries its chosen materials as a "types" tree (type -> material code);
 * Resolve turns a texture code into the material's texture. Drops and picked stacks keep the
 * placed block's types, and held stacks are drawn with their own materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace UniversalDisplayLib.Materials;

public class BlockBehaviorMaterials : BlockBehavior
{
    /// <summary>
    /// More shape element names to leave out of the held-item mesh, asked of each block (the
    /// display surfaces' own elements, which hold no material).
    /// </summary>
    public static Func<Block, string[]> ExtraIgnoreElements;

    /// <summary>Material type -> shape texture code -> extra overlays for that code (or null).</summary>
    public Dictionary<string, Dictionary<string, string[]>> Slots { get; private set; } = new();

    /// <summary>The material code used for a type the stack or block entity does not name.</summary>
    public Dictionary<string, string> Defaults { get; private set; } = new();

    public BlockBehaviorMaterials(Block block) : base(block) { }

    public override void Initialize(JsonObject properties)
    {
        base.Initialize(properties);
        var slots = properties?["slots"];
        if (slots?.Token is Newtonsoft.Json.Linq.JObject types)
        {
            foreach (var (type, codes) in types)
            {
                // A list names codes without overlays; an object gives each code its overlays.
                Slots[type] = codes is Newtonsoft.Json.Linq.JObject withOverlays
                    ? withOverlays.Properties().ToDictionary(p => p.Name, p => p.Value.Type == Newtonsoft.Json.Linq.JTokenType.Array ? p.Value.ToObject<string[]>() : null)
                    : (codes?.ToObject<string[]>() ?? Array.Empty<string>()).ToDictionary(c => c, c => (string[])null);
            }
        }
        Defaults = properties?["defaults"].AsObject<Dictionary<string, string>>(null) ?? new();
    }

    /// <summary>
    /// The material texture and overlays for a shape texture code, or (null, null) when the code
    /// takes no material or its material is unknown, and the block's own texture is used.
    /// </summary>
    public (string, IReadOnlyCollection<string>) Resolve(IReadOnlyDictionary<string, string> types, string textureCode)
    {
        foreach (var (type, codes) in Slots)
        {
            if (textureCode == null || !codes.TryGetValue(textureCode, out var extra)) continue;
            var code = types != null && types.TryGetValue(type, out var chosen) ? chosen : DefaultOf(type);
            var material = code == null ? null : MaterialsSystem.Instance?.Get(type, code, block.Code?.Domain);
            if (material?.Texture == null) return (null, null);
            return (material.Texture, (material.Overlays ?? Array.Empty<string>()).Concat(extra ?? Array.Empty<string>()).ToArray());
        }
        return (null, null);
    }

    /// <summary>The json default, else the first material listed for the type.</summary>
    string DefaultOf(string type) =>
        Defaults.TryGetValue(type, out var code) ? code : MaterialsSystem.Instance?.MaterialsOf(type, block.Code?.Domain).FirstOrDefault()?.Code;

    /// <summary>
    /// True once every material texture of these types is in the block atlas (or known missing);
    /// pending ones are queued and redraw the block at pos when they arrive.
    /// </summary>
    public bool TexturesReady(ICoreClientAPI capi, IReadOnlyDictionary<string, string> types, BlockPos pos)
    {
        bool ready = true;
        foreach (var code in Slots.Values.SelectMany(codes => codes.Keys))
        {
            var (texture, overlays) = Resolve(types, code);
            if (texture != null && !MaterialTextures.TryGet(capi, texture, overlays, pos, out _) && !MaterialTextures.IsMissing(texture, overlays)) ready = false;
        }
        return ready;
    }

    /// <summary>The "types" tree of a stack or block entity as type -> material code; empty when none.</summary>
    public static Dictionary<string, string> TypesOf(ITreeAttribute attributes)
    {
        var types = new Dictionary<string, string>();
        var tree = attributes?.GetTreeAttribute("types");
        if (tree == null) return types;
        foreach (var entry in tree)
        {
            if (entry.Value is StringAttribute code && !string.IsNullOrEmpty(code.value)) types[entry.Key] = code.value;
        }
        return types;
    }

    /// <summary>Replaces the "types" tree; no types removes it, so plain stacks still stack.</summary>
    public static void WriteTypes(ITreeAttribute attributes, IReadOnlyDictionary<string, string> types)
    {
        if (attributes == null) return;
        if (types == null || types.Count == 0) { attributes.RemoveAttribute("types"); return; }
        var tree = new TreeAttribute();
        foreach (var (type, code) in types) if (code != null) tree.SetString(type, code);
        attributes["types"] = tree;
    }

    ItemStack StackAt(IWorldAccessor world, BlockPos pos)
    {
        var stack = new ItemStack(block, 1);
        var placed = world.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorMaterials>();
        if (placed != null) WriteTypes(stack.Attributes, placed.Types);
        return stack;
    }

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos, ref EnumHandling handling)
    {
        handling = EnumHandling.PreventDefault;
        return StackAt(world, pos);
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref float dropChanceMultiplier, ref EnumHandling handling)
    {
        handling = EnumHandling.PreventDefault;
        return new[] { StackAt(world, pos) };
    }

    /// <summary>
    /// A stack with materials is drawn from a mesh made with its own material textures, one per
    /// block and set of types, kept for the session.
    /// </summary>
    public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
    {
        var types = TypesOf(itemstack?.Attributes);
        if (types.Count == 0 || block.Shape?.Base == null) return;
        var refs = ObjectCacheUtil.GetOrCreate(capi, "universaldisplaylib-materialitemmeshes", () => new Dictionary<string, MultiTextureMeshRef>());
        var key = block.Id + "|" + string.Join(",", types.OrderBy(t => t.Key, StringComparer.Ordinal).Select(t => t.Key + "=" + t.Value));
        if (!refs.TryGetValue(key, out var meshRef))
        {
            var shape = capi.TesselatorManager.GetCachedShape(block.Shape.Base);
            if (shape == null) return;
            var ignore = (block.Shape.IgnoreElements ?? Array.Empty<string>()).Concat(ExtraIgnoreElements?.Invoke(block) ?? Array.Empty<string>()).ToArray();
            var source = new MaterialTextureSource(capi, block, this, types, shape, null);
            capi.Tesselator.TesselateShape(new TesselationMetaData { TexSource = source, IgnoreElements = ignore }, shape, out var mesh);
            // Drawn plain until every texture has arrived, then made for good.
            if (source.Waiting || mesh == null) return;
            refs[key] = meshRef = capi.Render.UploadMultiTextureMesh(mesh);
        }
        renderinfo.ModelRef = meshRef;
    }
}
