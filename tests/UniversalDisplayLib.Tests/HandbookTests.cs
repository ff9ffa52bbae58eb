/*
 * Groups a test gem's stacks in the client handbook, opens the survival handbook dialog and checks
 * that the variants share one cycling page with added sections. Grouped returns the started game
 * for each case to dispose, together with the open dialog, the gem and its blue stack. Each case
 * calls HandbookGroups.Remove at the end; after that, a link to a variant no longer opens the
 * page.
 */
using System.Linq;
using UniversalDisplayLib.Handbook;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Vintagestory.Host;
using Xunit;

namespace UniversalDisplayLib.Tests
{
    public class HandbookTests
    {
        // Another mod groups the gem's stacks (a plain one and two colours) under one page; the game then opens its handbook.
        static (GameHost, GuiDialogHandbook, Item, ItemStack) Grouped()
        {
            var game = TestGame.Start();
            var gem = game.ClientWorld.GetItem(new AssetLocation("udtest:hbgem"));
            ItemStack Colour(string c) { var s = new ItemStack(gem); s.Attributes.SetString("color", c); return s; }
            var blue = Colour("blue");
            // Every stack gets the key "gem" and the title "Gems"; the red and blue stacks join
            // the plain gem as its variants.
            HandbookGroups.Register(gem, s => "gem", s => "Gems", new[] { Colour("red"), blue });
            HandbookGroups.Apply(game.Client, "udtest.handbookgroups", "udtest");
            var dialog = game.Client.ModLoader.GetModSystem<ModSystemSurvivalHandbook>().dialog;
            dialog.TryOpen();
            return (game, dialog, gem, blue);
        }

        [Fact]
        public void VariantsFoldIntoOneCyclingPageAndLinksOpenIt()
        {
            var (game, dialog, gem, blue) = Grouped();
            using (game)
            {
                var blueCode = GuiHandbookItemStackPage.PageCodeForStack(blue);
                // Blue's own page code opens the group page, which shows that very blue instance.
                Assert.True(dialog.OpenDetailPageFor(blueCode));
                var page = Assert.IsType<HandbookGroupPage>(dialog.CurrentPage);
                Assert.Same(blue, page.Stack);
                Assert.Equal(3, page.Variants.Count);
                // Only one item-stack page for the gem remains in the list, and no page is listed
                // under blue's code.
                Assert.Single(dialog.Pages.OfType<GuiHandbookItemStackPage>(), p => p.Stack.Collectible == gem);
                Assert.DoesNotContain(dialog.Pages, p => p.PageCode == blueCode);
                Assert.Equal("Gems", page.TextCacheTitle);
                page.RenderListEntryTo(game.Client, 0, 0, 0, 100, 30);
                // The list entry cycles once per second through the three variants: at 4500 ms,
                // 4500 / 1000 = 4 and 4 % 3 = 1, so the second variant is shown.
                Assert.Equal(page.Variants[(int)(game.Client.ElapsedMilliseconds / 1000 % 3)], page.Stack);
                // the json attribute groups the coin under its title
                Assert.Equal("Coins", Assert.IsType<HandbookGroupPage>(dialog.Pages.Single(p => p.PageCode.Contains("udtest:hbcoin"))).TextCacheTitle);
                HandbookGroups.Remove();
                // Once the group is removed, blue's code no longer opens a page.
                Assert.False(dialog.OpenDetailPageFor(blueCode));
            }
        }

        [Fact]
        public void SectionsAreAddedToTheGroupPage()
        {
            var (game, dialog, gem, blue) = Grouped();
            using (game)
            {
                // Section text is built per stack from its colour attribute, so the blue page
                // reads "Coloured blue".
                HandbookGroups.AddSection(gem, "Colour", (capi, stack) => "Coloured " + stack.Attributes.GetString("color"));
                HandbookGroups.AddMadeWith(gem, capi => new[] { "udtest", "", "udtest" });
                dialog.OpenDetailPageFor(GuiHandbookItemStackPage.PageCodeForStack(blue));
                // After the first entry come the section title, its text, then the made-with
                // heading and its list, with the repeated mod named once.
                Assert.Equal(new object[] { "Colour", "Coloured blue", "Can be made with", "Vanilla, udtest" }, dialog.PageText.Skip(1));
                HandbookGroups.Remove();
            }
        }
    }
}
