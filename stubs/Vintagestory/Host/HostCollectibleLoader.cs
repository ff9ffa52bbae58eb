// Stand-in for the game: loads blocktypes/ and itemtypes/ JSON into one side's Block and Item objects (variant groups
// expanded, "*ByType" resolved, {variant} placeholders filled, classes and behaviors from the class registry) and recipes/grid/ into GridRecipes.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace Vintagestory.Host
{
    public partial class HostCollectibleLoader
    {
        readonly HostApiBase api;
        HostClassRegistry Classes => api.Game.Classes;

        // Keys handled here rather than copied onto the object by name.
        static readonly HashSet<string> Special = new(StringComparer.OrdinalIgnoreCase)
        {
            "code", "class", "variantgroups", "allowedVariants", "skipVariants", "behaviors", "entityBehaviors", "attributes",
            "collisionbox", "collisionboxes", "selectionbox", "selectionboxes", "lightHsv", "enabled"
        };

        public HostCollectibleLoader(HostApiBase api)
        {
            this.api = api;
        }

        public void Load()
        {
            var world = api.World;
            world.Add(new Block { Code = new AssetLocation("game", "air"), BlockMaterial = EnumBlockMaterial.Air, Replaceable = 9999, CollisionBoxes = null, SelectionBoxes = null });
            foreach (var (json, domain) in Files("blocktypes/")) foreach (var b in Create(json, domain, true)) world.Add(b);
            foreach (var (json, domain) in Files("itemtypes/")) foreach (var i in Create(json, domain, false)) world.Add(i);
            foreach (var (json, domain) in Files("recipes/grid/"))
            {
                var recipe = json.ToObject<GridRecipe>(Serializer(domain));
                // Each JSON object gives at most one recipe in this stub; the game's recipe loader
                // also expands an ingredient named with a wildcard into one recipe per matching
                // code.
                if (recipe != null && recipe.ResolveIngredients(world)) world.GridRecipes.Add(recipe);
            }
            api.Logger.Notification("Loaded {0} blocks, {1} items, {2} grid recipes", world.BlockList.Count, world.ItemList.Count(i => i != null), world.GridRecipes.Count);
        }

        // Each JSON object of the files (a file may hold one object or an array of them).
        IEnumerable<(JObject, string)> Files(string path)
        {
            foreach (var asset in api.Game.Assets.GetMany(path).Where(a => a.Location.Path.EndsWith(".json")))
            {
                var token = HostAssets.Parse(asset.Data);
                foreach (var obj in token is JArray array ? array.OfType<JObject>() : new[] { (JObject)token })
                    if ((bool?)Get(obj, "enabled") != false) yield return (obj, asset.Location.Domain);
            }
        }

        static JToken Get(JObject obj, string key) => obj.GetValue(key, StringComparison.OrdinalIgnoreCase);

        IEnumerable<CollectibleObject> Create(JObject type, string domain, bool isBlock)
        {
            foreach (var (code, variant) in Variants(type, domain))
            {
                var json = (JObject)type.DeepClone();
                foreach (var (key, value) in variant) Fill(json, "{" + key + "}", value);
                var fullCode = new AssetLocation(domain, code);
                ResolveByType(json, fullCode);
                var className = (string)Get(json, "class");
                var registry = isBlock ? Classes.Blocks : Classes.Items;
                var cls = Classes.Find(registry, className) ?? (isBlock ? typeof(Block) : typeof(Item));
                if (className != null && Classes.Find(registry, className) == null) api.Logger.Warning("No {0} class {1} for {2}", isBlock ? "block" : "item", className, fullCode);
                var obj = (CollectibleObject)Activator.CreateInstance(cls);
                obj.Code = fullCode;
                var plain = new JObject(json.Properties().Where(p => !Special.Contains(p.Name)).Select(p => new JProperty(p.Name, p.Value)));
                var serializer = Serializer(domain);
                serializer.Error += (_, e) =>
                {
                    api.Logger.Warning("{0}: {1}", fullCode, e.ErrorContext.Error.Message);
                    e.ErrorContext.Handled = true;
                };
                using (var reader = plain.CreateReader()) serializer.Populate(reader, obj);
                var attributes = Get(json, "attributes");
                obj.Attributes = attributes is JObject ? new JsonObject(attributes) : null;
                if (Get(json, "lightHsv") is JArray hsv) obj.LightHsv = hsv.Select(v => (byte)(int)v).ToArray();
                var behaviors = (Get(json, "behaviors") as JArray ?? new JArray()).OfType<JObject>().ToList();
                if (obj is Block block)
                {
                    block.Variant = new RelaxedReadOnlyDictionary<string, string>(variant);
                    block.CollisionBoxes = Boxes(json, "collisionbox", block.CollisionBoxes);
                    block.SelectionBoxes = Boxes(json, "selectionbox", block.SelectionBoxes);
                    block.BlockBehaviors = behaviors.Select(b => Behavior(Classes.BlockBehaviors, b, block)).OfType<BlockBehavior>().ToArray();
                    block.BlockEntityBehaviors = (Get(json, "entityBehaviors") as JArray ?? new JArray()).OfType<JObject>()
                        .Select(b => new BlockEntityBehaviorType { Name = (string)Get(b, "name"), properties = new JsonObject(Get(b, "properties") ?? new JObject()) }).ToArray();
                }
                // On a block, any behavior whose name is a registered block behavior class is kept
                // out of CollectibleBehaviors in this stub, while the game puts each block
                // behavior in both BlockBehaviors and CollectibleBehaviors.
                obj.CollectibleBehaviors = behaviors.Where(b => Classes.Find(Classes.BlockBehaviors, (string)Get(b, "name")) == null || obj is not Block)
                    .Select(b => Behavior(Classes.CollectibleBehaviors, b, obj)).OfType<CollectibleBehavior>().ToArray();
                yield return obj;
            }
        }

        CollectibleBehavior Behavior(Dictionary<string, Type> registry, JObject spec, CollectibleObject owner)
        {
            var name = (string)Get(spec, "name");
            var type = Classes.Find(registry, name);
            if (type == null)
            {
                if (Classes.Find(Classes.BlockBehaviors, name) == null && Classes.Find(Classes.CollectibleBehaviors, name) == null)
                    api.Logger.Warning("No behavior class {0} for {1}", name, owner.Code);
                return null;
            }
            var behavior = (CollectibleBehavior)Activator.CreateInstance(type, owner);
            behavior.Initialize(new JsonObject(Get(spec, "properties") ?? new JObject()));
            return behavior;
        }

        // "collisionbox": one box (null for none) or "collisionboxes": several; each may turn about the block centre by rotateX/Y/Z.
        static Cuboidf[] Boxes(JObject json, string key, Cuboidf[] fallback)
        {
            var one = Get(json, key);
            var many = Get(json, key + "es");
            if (one == null && many == null) return fallback;
            var list = many is JArray array ? array.ToList() : new List<JToken> { one };
            if (list.Count == 1 && list[0].Type == JTokenType.Null) return null;
            return list.OfType<JObject>().Select(b =>
            {
                var box = new Cuboidf((float?)Get(b, "x1") ?? 0, (float?)Get(b, "y1") ?? 0, (float?)Get(b, "z1") ?? 0, (float?)Get(b, "x2") ?? 1, (float?)Get(b, "y2") ?? 1, (float?)Get(b, "z2") ?? 1);
                float rx = (float?)Get(b, "rotateX") ?? 0, ry = (float?)Get(b, "rotateY") ?? 0, rz = (float?)Get(b, "rotateZ") ?? 0;
                return rx == 0 && ry == 0 && rz == 0 ? box : box.RotatedCopy(rx, ry, rz, new Vec3d(0.5, 0.5, 0.5));
            }).ToArray();
        }

        // The codes of a type: code-state1-state2 ... for every combination of its variant groups, less skipped and not allowed ones.
        IEnumerable<(string, OrderedDictionary<string, string>)> Variants(JObject type, string domain)
        {
            var list = new List<(string, OrderedDictionary<string, string>)> { ((string)Get(type, "code"), new OrderedDictionary<string, string>()) };
            foreach (var group in (Get(type, "variantgroups") as JArray ?? new JArray()).OfType<JObject>())
            {
                var groupCode = (string)Get(group, "code");
                var states = Get(group, "states")?.ToObject<string[]>() ?? WorldProperty((string)Get(group, "loadFromProperties"), domain);
                list = list.SelectMany(v => states.Select(s =>
                {
                    var variant = new OrderedDictionary<string, string>(v.Item2) { [groupCode] = s };
                    return (v.Item1 + "-" + s, variant);
                })).ToList();
            }
            var allowed = Get(type, "allowedVariants")?.ToObject<string[]>();
            var skipped = Get(type, "skipVariants")?.ToObject<string[]>() ?? Array.Empty<string>();
            return list.Where(v => (allowed == null || allowed.Any(a => Matches(a, new AssetLocation(domain, v.Item1)))) && !skipped.Any(s => Matches(s, new AssetLocation(domain, v.Item1))));
        }

        // worldproperties/<path>.json: { "variants": [ { "code": ... } ] }; the game's horizontal orientations when the file is not there.
        string[] WorldProperty(string path, string domain)
        {
            if (path == null) return Array.Empty<string>();
            var loc = path.Contains(':') ? new AssetLocation(path) : new AssetLocation("game", path);
            var asset = api.Game.Assets.TryGet(new AssetLocation(loc.Domain, "worldproperties/" + loc.Path + ".json"));
            if (asset != null) return HostAssets.Parse(asset.Data)["variants"]?.Select(v => (string)v["code"]).ToArray() ?? Array.Empty<string>();
            if (loc.Path == "abstract/horizontalorientation") return new[] { "north", "east", "south", "west" };
            api.Logger.Warning("No world property {0}", loc);
            return Array.Empty<string>();
        }

        // A key with a domain is matched against the full code, one without against the path.
        static bool Matches(string key, AssetLocation code)
            => WildcardUtil.Match(key.Contains(':') ? new AssetLocation(key) : new AssetLocation(code.Domain, key), code, null);

        // Every "xByType" (at any depth) becomes "x" with the value of its first key that matches the code.
        static void ResolveByType(JToken token, AssetLocation code)
        {
            if (token is JArray array) { foreach (var item in array) ResolveByType(item, code); return; }
            if (token is not JObject obj) return;
            foreach (var prop in obj.Properties().ToList())
            {
                if (!prop.Name.EndsWith("ByType", StringComparison.OrdinalIgnoreCase)) continue;
                prop.Remove();
                var match = (prop.Value as JObject)?.Properties().FirstOrDefault(p => Matches(p.Name, code));
                if (match == null) continue;
                var name = prop.Name.Substring(0, prop.Name.Length - 6);
                obj.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Remove();
                obj[name] = match.Value.DeepClone();
            }
            foreach (var prop in obj.Properties()) ResolveByType(prop.Value, code);
        }

        static void Fill(JToken token, string placeholder, string value)
        {
            foreach (var v in token.SelectTokens("..*").Append(token).OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
                v.Value = ((string)v.Value).Replace(placeholder, value);
        }

        // Asset codes without a domain take the file's; sounds are named by "sounds/"-less paths.
        static JsonSerializer Serializer(string domain) => JsonSerializer.Create(new JsonSerializerSettings
        {
            Converters = { new LocationConverter(domain), new SoundConverter(domain), new JsonObjectConverter() }
        });

        // Attributes (of recipes and their ingredients) are kept as the JSON they were written as.
        class JsonObjectConverter : JsonConverter<JsonObject>
        {
            public override JsonObject ReadJson(JsonReader reader, Type objectType, JsonObject existingValue, bool hasExistingValue, JsonSerializer serializer)
                => new JsonObject(JToken.Load(reader));
            public override void WriteJson(JsonWriter writer, JsonObject value, JsonSerializer serializer) => value?.Token?.WriteTo(writer);
        }

        class LocationConverter : JsonConverter<AssetLocation>
        {
            readonly string domain;
            public LocationConverter(string domain) { this.domain = domain; }
            public override AssetLocation ReadJson(JsonReader reader, Type objectType, AssetLocation existingValue, bool hasExistingValue, JsonSerializer serializer)
                => reader.Value is string s ? (s.Contains(':') ? new AssetLocation(s) : new AssetLocation(domain, s)) : null;
            public override void WriteJson(JsonWriter writer, AssetLocation value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());
        }

        class SoundConverter : JsonConverter<SoundAttributes>
        {
            readonly string domain;
            public SoundConverter(string domain) { this.domain = domain; }
            public override SoundAttributes ReadJson(JsonReader reader, Type objectType, SoundAttributes existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                var token = JToken.Load(reader);
                var s = (string)(token is JObject o ? Get(o, "location") : token);
                return s == null ? default : new SoundAttributes((s.Contains(':') ? new AssetLocation(s) : new AssetLocation(domain, s)).WithPathPrefixOnce("sounds/"));
            }
            public override void WriteJson(JsonWriter writer, SoundAttributes value, JsonSerializer serializer) => writer.WriteValue(value.Location?.ToString());
        }
    }
}
