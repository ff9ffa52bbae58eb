/*
 * The Materials Kit: which materials exist, and the start of everything materials do (behaviour
 * classes, the same-materials crafting patch, the handbook patches, the material textures).
 * Materials are read from every domain's assets/<domain>/config/materials/*.json:
 *   { "show": "all" | { "vanilla": "all", "modded": "none" },
 *     "types": { "wood": { "item": "*:plank-{code}", "texture": "{domain}:block/wood/planks/{code}1",
 *                          "overlays": [ ... ], "codes": [ "oak" ] or { "oak": { "texture": ... } },
 *                          "show": ... } } }
 * Every loaded item or block matching the item pattern ({code} is the material code, a "*" domain
 * any domain) is a material of that type, and so is each listed code. The show rule (per file,
 * overridable per type) says whether found vanilla ("game") and modded materials are shown in the
 * handbook; listed codes always are. Every material counts for crafting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UniversalDisplayLib.Handbook;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.Materials;

public class MaterialsSystem : ModSystem
{
    public sealed class Material
    {
        public string Type, Code, Item, Texture;
        public string[] Overlays;
        /// <summary>Domain of the file that declared it, and domain of its item ("game" is vanilla).</summary>
        public string Declared, Source;
        public bool Shown;
    }

    public static MaterialsSystem Instance;

    const string HarmonyId = "universaldisplaylib.materials";
    const string HandbookHarmonyId = "universaldisplaylib.materials.handbook";

    ICoreAPI api;
    static Harmony handbookHarmony;
    static int handbookUsers;
    static readonly object gate = new();
    readonly Dictionary<string, List<Material>> byType = new();
    readonly Dictionary<string, List<Material>> byItem = new();
    readonly ConditionalWeakTable<CollectibleObject, object> sectioned = new();

    public override void Start(ICoreAPI api)
    {
        this.api = api;
        Instance = this;
        MaterialRecipes.Logger = api.Logger;
        api.RegisterBlockBehaviorClass("Materials", typeof(BlockBehaviorMaterials));
        api.RegisterBlockEntityBehaviorClass("Materials", typeof(BEBehaviorMaterials));
        api.RegisterCollectibleBehaviorClass("Materials", typeof(CollectibleBehaviorMaterials));
        SameMaterialsPatch.Apply(HarmonyId);
    }

    public override void StartClientSide(ICoreClientAPI capi)
    {
        MaterialTextures.Clear();
        // The "Can be made with" section goes through the handbook groups' sections.
        HandbookGroups.Apply(capi, "universaldisplaylib.handbookgroups");
        // The patches are global: made by the first client of the process, taken off by the last.
        lock (gate)
        {
            if (handbookUsers++ > 0) return;
            handbookHarmony = new Harmony(HandbookHarmonyId);
            PatchHandbook();
        }
    }

    static void PatchHandbook()
    {
        var slideshow = AccessTools.GetDeclaredConstructors(typeof(SlideshowGridRecipeTextComponent))
            .FirstOrDefault(c => c.GetParameters().Any(p => p.ParameterType == typeof(GridRecipe[])));
        handbookHarmony.Patch(slideshow,
            prefix: new HarmonyMethod(typeof(MaterialsHandbookPatch), nameof(MaterialsHandbookPatch.Prefix)),
            postfix: new HarmonyMethod(typeof(MaterialsHandbookPatch), nameof(MaterialsHandbookPatch.Postfix)));
        // First, so the page is known (and its section added) before the groups' sections are made.
        handbookHarmony.Patch(AccessTools.Method(typeof(CollectibleBehaviorHandbookTextAndExtraInfo), "addCreatedByInfo"),
            prefix: new HarmonyMethod(typeof(CreatedByPagePatch), nameof(CreatedByPagePatch.Prefix)) { priority = Priority.First },
            finalizer: new HarmonyMethod(typeof(CreatedByPagePatch), nameof(CreatedByPagePatch.Finalizer)));
        handbookHarmony.Patch(AccessTools.Method(typeof(CollectibleObject), nameof(CollectibleObject.Equals), new[] { typeof(ItemStack), typeof(ItemStack), typeof(string[]) }),
            postfix: new HarmonyMethod(typeof(MaterialsHandbookOutputPatch), nameof(MaterialsHandbookOutputPatch.Postfix)));
    }

    public override void AssetsFinalize(ICoreAPI api)
    {
        Load(api);
        // The shown textures go into the block atlas now rather than on first draw.
        if (api is ICoreClientAPI capi)
            MaterialTextures.Prepare(capi, byType.Values.SelectMany(m => m).Where(m => m.Shown && m.Texture != null).Select(m => m.Texture).Distinct().ToList());
    }

    public override void Dispose()
    {
        SameMaterialsPatch.Remove();
        if (api?.Side == EnumAppSide.Client)
        {
            MaterialTextures.Clear();
            lock (gate) if (handbookUsers > 0 && --handbookUsers == 0) { handbookHarmony?.UnpatchAll(HandbookHarmonyId); handbookHarmony = null; }
        }
        if (Instance == this) Instance = null;
    }

    void Load(ICoreAPI api)
    {
        byType.Clear();
        byItem.Clear();
        int files = 0;
        foreach (var asset in api.Assets.GetMany("config/materials/"))
        {
            try
            {
                var root = asset.ToObject<JObject>();
                var fileRule = ShowRule.Parse(new JsonObject(root["show"]), null);
                foreach (var (type, token) in root["types"] as JObject ?? new JObject())
                {
                    if (token is not JObject spec) continue;
                    var rule = ShowRule.Parse(new JsonObject(spec["show"]), fileRule);
                    Discover(asset.Location.Domain, type, spec, rule);
                    var codes = spec["codes"] as JObject ?? new JObject((spec["codes"]?.ToObject<string[]>() ?? Array.Empty<string>()).Select(c => new JProperty(c, new JObject())));
                    foreach (var (code, own) in codes)
                    {
                        var over = own as JObject ?? new JObject();
                        Add(asset.Location.Domain, type, code, (string)over["item"] ?? (string)spec["item"], (string)over["texture"] ?? (string)spec["texture"],
                            (over["overlays"] ?? spec["overlays"])?.ToObject<string[]>(), true, null);
                    }
                }
                files++;
            }
            catch (Exception e)
            {
                api.Logger.Error("[Materials Kit] {0} could not be read: {1}", asset.Location, e.Message);
            }
        }
        api.Logger.Notification("[Materials Kit] {0} material(s) of {1} type(s) from {2} file(s)", byType.Values.Sum(l => l.Count), byType.Count, files);
    }

    /// <summary>Every loaded collectible whose code fits the item pattern, with {code} read off its path.</summary>
    void Discover(string declared, string type, JObject spec, ShowRule rule)
    {
        var pattern = (string)spec["item"];
        if (pattern == null || !pattern.Contains("{code}")) return;
        var location = new AssetLocation(pattern);
        int at = location.Path.IndexOf("{code}", StringComparison.Ordinal);
        string before = location.Path[..at], after = location.Path[(at + 6)..];
        foreach (var collectible in api.World.Collectibles)
        {
            var code = collectible?.Code;
            if (code == null || (location.Domain != "*" && location.Domain != code.Domain)) continue;
            var path = code.Path;
            if (path.Length <= before.Length + after.Length || !path.StartsWith(before, StringComparison.Ordinal) || !path.EndsWith(after, StringComparison.Ordinal)) continue;
            var found = path[before.Length..^after.Length];
            bool shown = (code.Domain == "game" ? rule.Vanilla : rule.Modded) == "all";
            Add(declared, type, found, pattern, (string)spec["texture"], spec["overlays"]?.ToObject<string[]>(), shown, code.Domain);
        }
    }

    void Add(string declared, string type, string code, string item, string texture, string[] overlays, bool shown, string itemDomain)
    {
        if (string.IsNullOrEmpty(code) || item == null) return;
        var location = new AssetLocation(item.Replace("{code}", code));
        // A "*" domain in a listed code's pattern means the game's own item.
        if (location.Domain == "*") location = new AssetLocation(itemDomain ?? "game", location.Path);
        var list = byType.TryGetValue(type, out var had) ? had : byType[type] = new();
        var existing = list.FirstOrDefault(m => m.Code == code && m.Declared == declared);
        // Listed after being found: it is the same material, now shown and with the listed looks.
        if (existing != null) list.Remove(existing);
        var material = new Material
        {
            Type = type, Code = code, Item = location.ToString(), Declared = declared, Source = location.Domain,
            Texture = texture?.Replace("{code}", code).Replace("{domain}", location.Domain), Overlays = overlays,
            Shown = shown || existing?.Shown == true,
        };
        list.Add(material);
        var sameItem = byItem.TryGetValue(material.Item, out var items) ? items : byItem[material.Item] = new();
        sameItem.RemoveAll(m => m == existing);
        sameItem.Add(material);
    }

    /// <summary>The materials of a type, one per code, a domain's own declaration first.</summary>
    public IEnumerable<Material> MaterialsOf(string type, string domain) =>
        type != null && byType.TryGetValue(type, out var list)
            ? list.GroupBy(m => m.Code).Select(g => g.FirstOrDefault(m => m.Declared == domain) ?? g.First())
            : Enumerable.Empty<Material>();

    public Material Get(string type, string code, string domain) => MaterialsOf(type, domain).FirstOrDefault(m => m.Code == code);

    /// <summary>The type and code of the material an item is, a domain's own declaration first.</summary>
    public bool TryMaterialOfItem(AssetLocation item, out string type, out string code, string domain)
    {
        var found = item != null && byItem.TryGetValue(item.ToString(), out var list)
            ? list.FirstOrDefault(m => m.Declared == domain) ?? list.FirstOrDefault() : null;
        type = found?.Type;
        code = found?.Code;
        return found != null;
    }

    /// <summary>Whether a recipe cell's pattern takes any material of the type.</summary>
    public bool IsItemPatternOf(string type, AssetLocation pattern, string domain) =>
        pattern != null && MaterialsOf(type, domain).Any(m => WildcardUtil.Match(pattern, new AssetLocation(m.Item), null));

    /// <summary>
    /// The material code of the given type a grid stack stands for: the material the item is, or
    /// the type a material-carrying stack already has; null when neither.
    /// </summary>
    internal string CodeIn(ItemStack stack, string type, string domain)
    {
        var item = stack?.Collectible?.Code?.ToString();
        var found = item != null && byItem.TryGetValue(item, out var list)
            ? list.Where(m => m.Type == type).OrderBy(m => m.Declared == domain ? 0 : 1).FirstOrDefault() : null;
        if (found != null) return found.Code;
        return BlockBehaviorMaterials.TypesOf(stack?.Attributes).TryGetValue(type, out var code) ? code : null;
    }

    /// <summary>
    /// Material combinations for the handbook, cycling every type's shown materials in step: the
    /// first takes the page's own materials where it has them; at most max are made, none when a
    /// type has no material whose item is loaded.
    /// </summary>
    public IEnumerable<Dictionary<string, string>> CycleCombos(IWorldAccessor world, IReadOnlyList<string> types, string domain, IReadOnlyDictionary<string, string> first, int max)
    {
        var options = types.Select(type =>
        {
            var codes = MaterialsOf(type, domain).Where(m => m.Shown && Loaded(world, m.Item)).Select(m => m.Code).ToList();
            if (first != null && first.TryGetValue(type, out var own) && Get(type, own, domain) != null) { codes.Remove(own); codes.Insert(0, own); }
            return codes;
        }).ToList();
        if (options.Count == 0 || options.Any(o => o.Count == 0)) yield break;
        int count = Math.Min(max, options.Max(o => o.Count));
        for (int n = 0; n < count; n++)
        {
            var combo = new Dictionary<string, string>();
            for (int i = 0; i < types.Count; i++) combo[types[i]] = options[i][n % options[i].Count];
            yield return combo;
        }
    }

    static bool Loaded(IWorldAccessor world, string item)
    {
        var location = new AssetLocation(item);
        return world.GetItem(location) != null || world.GetBlock(location) != null;
    }

    /// <summary>
    /// A matched grid must hold the same material in all cells of a type, and stacks with
    /// identical types in all cells the attributes are copied from.
    /// </summary>
    public bool SameMaterialsInGrid(IPlayer forPlayer, GridRecipe recipe, ItemSlot[] ingredients, int gridWidth)
    {
        var letters = MaterialRecipes.LettersOf(recipe);
        var domain = recipe.Output?.ResolvedItemStack?.Collectible?.Code?.Domain;
        var chosen = new Dictionary<string, string>();
        Dictionary<string, string> copied = null;
        foreach (var (stack, cell) in MaterialRecipes.Placed(recipe, ingredients, gridWidth))
        {
            if (cell.Id == null) continue;
            if (letters.TryGetValue(cell.Id, out var type))
            {
                // A stack that is no material of the cell's type cannot give the product its type.
                var code = CodeIn(stack, type, domain);
                if (code == null || (chosen.TryGetValue(type, out var had) && had != code)) return false;
                chosen[type] = code;
            }
            if (cell.Id == recipe.CopyAttributesFrom)
            {
                var types = BlockBehaviorMaterials.TypesOf(stack.Attributes);
                if (copied == null) copied = types;
                else if (copied.Count != types.Count || copied.Any(t => !types.TryGetValue(t.Key, out var v) || v != t.Value)) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Once per block with materials, a "Can be made with" section in its handbook text naming where
    /// its materials come from, shown only when some come from mods.
    /// </summary>
    public void AddModsSection(ICoreClientAPI capi, CollectibleBehaviorHandbookTextAndExtraInfo handbook, CollectibleObject collectible)
    {
        var slots = (collectible as Block)?.GetBehavior<BlockBehaviorMaterials>()?.Slots;
        if (slots == null || slots.Count == 0 || sectioned.TryGetValue(collectible, out _)) return;
        sectioned.Add(collectible, null);
        var domain = collectible.Code?.Domain;
        HandbookGroups.AddMadeWith(collectible, _ =>
        {
            var sources = slots.Keys.SelectMany(type => MaterialsOf(type, domain)).Select(m => m.Source).Distinct().ToList();
            return sources.Any(s => s != "game") ? sources : Enumerable.Empty<string>();
        });
    }
}
