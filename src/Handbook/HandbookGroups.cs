/*
 * Groups a collectible's stacks in the handbook by a key made from each stack, gives each group
 * one page that cycles through its variants, and adds extra text sections to pages. A rule comes
 * either from Register in code or from the collectible's handbookGroup json attributes, read only
 * for domains passed to Apply; RuleFor remembers both outcomes in weak tables keyed by the
 * collectible. Apply patches the handbook once, with the patch classes named there calling back
 * into RuleFor, KeyOf, TitleOf and AddSections. The gate lock guards the patch handle, the domain
 * list and the section tables.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.Handbook
{

    public static class HandbookGroups
    {
        // each collectible's rule
        private static readonly ConditionalWeakTable<CollectibleObject, Rule> rules = new ConditionalWeakTable<CollectibleObject, Rule>();

        // remembered separately, or every stack of it that nothing groups would ask its json over and over
        private static readonly ConditionalWeakTable<CollectibleObject, object> noJsonRule = new ConditionalWeakTable<CollectibleObject, object>();
        /// <summary>
        /// a null Key makes no group; ExtraStacks is copied into an array when the rule is made
        /// </summary>
        internal sealed class Rule
        {
            public Func<ItemStack, string> Key;
            public Func<ItemStack, string> Title;
            public ItemStack[] ExtraStacks;
        }

        // the patches, made once, and the domains whose json may group stacks, both under this lock
        private static readonly object gate = new object();
        private static Harmony harmony;
        /// <summary>
        /// always replaced with a new array and never changed in place, so a copy of the reference
        /// taken under the lock stays valid after it is released
        /// </summary>
        private static string[] jsonDomains = Array.Empty<string>();

        // how the stacks of a collectible are grouped in the handbook, and what a group is called
        public static void Register(CollectibleObject collectible,
            Func<ItemStack, string> groupKey = null,
            Func<ItemStack, string> title = null,
            IEnumerable<ItemStack> extraStacks = null)
        {
            if (collectible == null) return;
            // a later Register for the same collectible replaces the earlier rule, and also wins
            // over a json answer already remembered, because RuleFor looks at rules first
            rules.AddOrUpdate(collectible, new Rule
            {
                Key = groupKey,
                Title = title,
                ExtraStacks = extraStacks?.ToArray()
            });
        }

        // patches the handbook, and lets the json of the given domain group stacks too
        public static void Apply(ICoreClientAPI capi, string harmonyId, string jsonDomain = null)
        {
            lock (gate)
            {
                // the domain is added even when the patches already exist, so later calls can
                // widen json grouping; "*" lets every domain's json group stacks
                if (jsonDomain != null && !ArrayExtensions.Contains(jsonDomains, jsonDomain))
                    jsonDomains = jsonDomains.Append(jsonDomain).ToArray();

                // an assembly loaded twice keeps its first groups, as everything else of it does
                if (harmony != null) return;

                // the handbook's page creation, the opening of a detail page and the created-by
                // info are patched together, under the one id given here
                harmony = new Harmony(harmonyId);

                // the pages, once they are made
                harmony.Patch(
                    AccessTools.Method(typeof(ModSystemSurvivalHandbook), "onCreatePagesAsync"),
                    postfix: new HarmonyMethod(typeof(HandbookGroupsCreatePatch), "Postfix"));

                // making sure that we open the right one
                harmony.Patch(
                    AccessTools.Method(typeof(GuiDialogHandbook), "OpenDetailPageFor"),
                    prefix: new HarmonyMethod(typeof(HandbookGroupsOpenPatch), "Prefix"));

                // this will let us add the sections
                harmony.Patch(
                    AccessTools.Method(typeof(CollectibleBehaviorHandbookTextAndExtraInfo), "addCreatedByInfo"),
                    prefix: new HarmonyMethod(typeof(HandbookSectionsPatch), "Prefix"));
            }
        }

        // undoes the patches and forgets the domains
        public static void Remove()
        {
            lock (gate)
            {
                // only patches made under this instance's id are taken off; rules already
                // remembered in the weak tables are kept
                harmony?.UnpatchAll(harmony.Id);
                harmony = null;
                jsonDomains = Array.Empty<string>();
            }
        }

        internal sealed class Section
        {
            public string Title;
            public Func<ICoreClientAPI, ItemStack, string> Text;
        }

        // the rule registered for a stack's collectible, or else the one from its json
        internal static Rule RuleFor(ItemStack stack)
        {
            CollectibleObject collectible = stack?.Collectible;
            if (collectible == null) return null;

            if (rules.TryGetValue(collectible, out Rule rule)) return rule;
            if (noJsonRule.TryGetValue(collectible, out _)) return null;

            // the answer is remembered either way, a missing one apart from the rules
            rule = JsonRule(collectible);
            // a null value is stored; its presence in noJsonRule is the marker
            if (rule == null) noJsonRule.AddOrUpdate(collectible, null);
            else rules.AddOrUpdate(collectible, rule);

            return rule;
        }

        // from the collectible's json, where its domain is mentioned
        private static Rule JsonRule(CollectibleObject collectible)
        {
            string[] domains;
            lock (gate) domains = jsonDomains;

            // a collectible with no Code has a null domain and is only read when "*" is listed
            if (!domains.Contains(collectible.Code?.Domain) && !domains.Contains("*")) return null;

            JsonObject group = collectible.Attributes?["handbookGroup"];
            if (group == null || !group.Exists) return null;

            // one path or a list of them
            string[] paths;
            // "by" may be a list or a single string; a missing or empty string gives no paths and
            // so no key
            if (group["by"].IsArray())
                paths = group["by"].AsArray<string>(null, "game") ?? Array.Empty<string>();
            else
            {
                string by = group["by"].AsString(null);
                paths = !string.IsNullOrEmpty(by) ? new[] { by } : Array.Empty<string>();
            }

            string title = group["title"].AsString(null);
            string names = group["names"].AsString(null);

            // e.g. by ["type", "color"] on a stack with type "oak" and no color gives the key
            // "oak|"; with names "mymod:wood-{0}" the first title parameter is the translation of
            // "mymod:wood-oak" if it has one, else "Oak"
            return new Rule
            {
                // no path makes no group, the same as when it is written in code
                Key = paths.Length == 0 ? null : stack => string.Join("|", Values(stack)),

                // the title's parameters are the values themselves, named through a translation
                // when the place they come from added one
                Title = title == null ? null : stack =>
                    Lang.Get(title, Values(stack).Select(value =>
                    {
                        if (names != null)
                        {
                            string named = names.Replace("{0}", value);
                            if (Lang.HasTranslation(named)) return Lang.Get(named);
                        }
                        return value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
                    }).Cast<object>().ToArray())
            };

            // a local function, captured by both lambdas; a value that is not found becomes ""
            string[] Values(ItemStack stack) => paths.Select(p => ValueAt(stack.Attributes, p) ?? "").ToArray();
        }

        // the value at a slash-separated path in the attribute tree
        private static string ValueAt(ITreeAttribute tree, string path)
        {
            IAttribute leaf = null;

            // e.g. "a/b" reads tree["a"], and when that is a tree, its "b"; if "a" is not a tree
            // the next step returns null
            foreach (string name in path.Split('/'))
            {
                if (tree == null) return null;
                leaf = tree[name];
                tree = leaf as ITreeAttribute;
            }

            // strings are taken as they are, any other attribute through GetValue's ToString
            return leaf is StringAttribute text ? text.value : leaf?.GetValue()?.ToString();
        }

        // the group a stack is part of, empty when there is no key or it fails
        internal static string KeyOf(ItemStack stack, Rule rule)
        {
            // a key that throws counts the same as having no key
            try { return rule.Key?.Invoke(stack) ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// a title that throws or comes out empty falls back to the collectible's own name
        /// </summary>
        internal static string TitleOf(ItemStack stack, Rule rule)
        {
            try
            {
                string title = rule.Title?.Invoke(stack);
                if (!string.IsNullOrEmpty(title)) return title;
            }
            catch { }

            var collectible = stack.Collectible;
            // e.g. an item coded "mymod:plank" looks up "mymod:item-plank", and a block uses
            // "block-" instead
            string translated = collectible.Code.Domain + (collectible is Block ? ":block-" : ":item-") + collectible.Code.Path;
            return Lang.HasTranslation(translated) ? Lang.Get(translated) : stack.GetName();
        }

        // what gets added to the group's own page
        private static readonly ConditionalWeakTable<CollectibleObject, List<Section>> sections = new ConditionalWeakTable<CollectibleObject, List<Section>>();

        // what was handed over last, so that the next handover can leave it out and just add to it
        private static readonly ConditionalWeakTable<CollectibleObject, ExtraHandbookSection[]> shown = new ConditionalWeakTable<CollectibleObject, ExtraHandbookSection[]>();

        // under a heading, with the text made for whichever stack the page is opened on at opening time
        public static void AddSection(CollectibleObject collectible, string title, Func<ICoreClientAPI, string> text)
        {
            // a null text adds nothing; otherwise the stack is simply ignored
            if (text != null)
                AddSection(collectible, title, (capi, stack) => text(capi));
        }

        // which stack it was made for too
        public static void AddSection(CollectibleObject collectible, string title, Func<ICoreClientAPI, ItemStack, string> text)
        {
            if (collectible == null || text == null) return;
            // sections add up in the order they are registered, and the same title may appear
            // twice
            lock (gate) sections.GetOrCreateValue(collectible).Add(new Section { Title = title, Text = text });
        }

        // where a place's recipes were added by mods, looked for afresh every time the page opens,
        // in its own "Can be made with" section
        public static void AddMadeWith(CollectibleObject collectible, Func<ICoreClientAPI, IEnumerable<string>> sources)
        {
            if (collectible?.Code == null || sources == null) return;
            // the heading is the domain's handbook-mods-title key when translated, else the plain
            // English text; AddSections translates it again when the page is built
            string domain = collectible.Code.Domain;

            // named after the place itself where its language file has a name for them, which it
            // does not have to
            AddSection(collectible,
                Lang.HasTranslation(domain + ":handbook-mods-title") ? domain + ":handbook-mods-title" : "Can be made with",
                capi => SourcesText(capi, sources(capi), domain));
        }

        // where the mention of the game itself is its own word for it
        public static string SourcesText(ICoreClientAPI capi, IEnumerable<string> sources, string langDomain)
        {
            // empty sources count as the game, duplicates go, and the game comes first while the
            // others keep their order, e.g. ["b", "", "a", "b"] gives game, b, a
            var ids = (sources ?? Enumerable.Empty<string>()).Select(s => string.IsNullOrEmpty(s) ? "game" : s)
                .Distinct()
                .OrderBy(s => s == "game" ? 0 : 1)
                .ToList();

            // a mod that is not loaded is shown by its id
            return string.Join(", ", ids.Select(s =>
                s == "game" ? (Lang.HasTranslation(langDomain + ":handbook-source-game") ? Lang.Get(langDomain + ":handbook-source-game") : "Vanilla") :
                capi.ModLoader.GetMod(s)?.Info?.Name ?? s));
        }

        internal static void AddSections(ICoreClientAPI capi, CollectibleBehaviorHandbookTextAndExtraInfo handbook, ItemStack stack)
        {
            CollectibleObject collectible = stack?.Collectible;
            // without a handbook behaviour, an api or a collectible the page is left as it is
            if (capi == null || handbook == null || collectible == null) return;

            List<Section> found;
            ExtraHandbookSection[] before;

            lock (gate)
            {
                // a collectible with no sections leaves the handbook's own list untouched
                if (!sections.TryGetValue(collectible, out found)) return;
                // copied so the section callbacks run outside the lock
                found = found.ToList();
                shown.TryGetValue(collectible, out before);
            }

            var added = new List<ExtraHandbookSection>();
            foreach (var section in found)
            {
                // a place that turns out to have nothing to say here says nothing
                string text;
                // a callback that throws is treated like one that has nothing to say
                try { text = section.Text(capi, stack); }
                catch { continue; }
                if (string.IsNullOrEmpty(text)) continue;

                string heading = section.Title != null && Lang.HasTranslation(section.Title)
                    ? Lang.Get(section.Title)
                    : section.Title;

                added.Add(new ExtraHandbookSection { Title = heading, Text = text });
            }

            // taking off what was handed over last time too, so that this stack's own sections
            // and the group's go one after the other, and only the group ones go
            var keep = (handbook.ExtraHandBookSections ?? Array.Empty<ExtraHandbookSection>())
                .Where(s => before == null || !before.Contains(s));

            // sections handed over last time are taken out and the fresh ones go at the end, e.g.
            // [A, G1] with G1 from last time becomes [A, G2]
            handbook.ExtraHandBookSections = keep.Concat(added).ToArray();

            lock (gate)
            {
                // remembered so the next call can take exactly these out again
                shown.AddOrUpdate(collectible, added.ToArray());
            }
        }
    }

    // GuiHandbookItemStackPage, paged across every stack of its group
    public sealed class HandbookGroupPage : GuiHandbookItemStackPage
    {
        public readonly List<ItemStack> Variants;
        private readonly string groupCode;
        private readonly string title;

        public override string PageCode => groupCode;
        public override bool IsDuplicate => false;

        /// <summary>
        /// variants must have at least one stack and key must not be null, since both are read here
        /// </summary>
        public HandbookGroupPage(ICoreClientAPI api, List<ItemStack> variants, string key, string title)
            : base(api, variants[0])
        {
            Variants = variants;

            // one page code for the whole group, not the first stack's
            groupCode = "handbookgroup-" + variants[0].Class + "-" + variants[0].Collectible.Code + (key.Length > 0 ? "-" + key : "");

            this.title = title ?? "";
            TextCacheTitle = StringUtil.ToSearchFriendly(this.title);
            // both caches hold only the group title, so searching matches the group's name and not
            // its variants' own text
            TextCacheAll = TextCacheTitle;
        }

        /// <summary>
        /// Stack and the dummy slot are set together so the drawn item and the page follow the same
        /// variant
        /// </summary>
        public void Select(ItemStack variant)
        {
            Stack = variant;
            dummySlot.Itemstack = variant;
        }

        public override void RenderListEntryTo(ICoreClientAPI api, float dt, double x, double y, double cellWidth, double cellHeight)
        {
            // one variant per second in turn, e.g. 3 variants at 7500 ms gives 7 % 3 = 1, the
            // second one
            Select(Variants[(int)(api.ElapsedMilliseconds / 1000 % Variants.Count)]);

            float size = (float)GuiElement.scaled(25);
            float offset = (float)GuiElement.scaled(10);

            api.Render.RenderItemstackToGui(dummySlot, x + offset + size / 2, y + size / 2, 100, size, -1, true, false, false);

            // the base class's own caption would be the first variant's name rather than the group's
            if (Texture == null)
                Texture = new TextTextureUtil(api).GenTextTexture(title, CairoFont.WhiteSmallText());

            // the caption texture is made once from the group title and then reused on every frame
            api.Render.Render2DTexturePremultipliedAlpha(Texture.TextureId,
                x + size + GuiElement.scaled(25),
                y + size / 4 - GuiElement.scaled(3),
                Texture.Width, Texture.Height, 50);
        }
    }
}
