/*
 * Checks the tree ribbon item: that it is copied from a vanilla cloth item without changing that
 * item, and that it is crafted at the set cost. It also checks how the cost text is parsed, how it
 * falls back and follows the server's value, and how a setting's description gains the host note.
 */
using System.Linq;
using Xunit;

namespace TreeRibbons.Tests
{
    public class ItemTests
    {
        [Fact]
        public void TheRibbonIsCopiedFromJuteRedAndCraftedAtItsCost()
        {
            using (var game = new Game())
            {
                // The default cost is one leather scrap and two raspberries.
                Assert.Contains("Tree ribbon item added (LeatherScraps:1,Raspberry:2; looks like JuteRed on the ground).", game.LogFile);
                Assert.Contains("Tree ribbon cost: LeatherScraps 1, Raspberry 2", game.LogFile);
                Game.Give("LeatherScraps", 1);
                Game.Give("Raspberry", 2);
                Assert.True(Game.Me.Craft(TreeRibbonsPlugin.ItemPrefabName));
                ItemDrop.ItemData ribbon = Assert.Single(Game.Me.GetInventory().GetAllItems());
                Assert.True(TreeRibbonsPlugin.IsRibbon(ribbon));
                Assert.Equal(0.1f, ribbon.m_shared.m_weight);
                Assert.Equal(20, ribbon.m_shared.m_maxStackSize);
                Assert.True(ribbon.m_shared.m_teleportable);
                Assert.Equal(64, ribbon.m_shared.m_icons[0].texture.width);
                // A second craft fails with nothing left to pay.
                Assert.False(Game.Me.Craft(TreeRibbonsPlugin.ItemPrefabName));
                // The item copied from keeps its own name and weight, so the ribbon's 0.1 weight
                // was set on a copy.
                ItemDrop.SharedData jute = ObjectDB.instance.GetItemPrefab("JuteRed").GetComponent<ItemDrop>().m_itemData.m_shared;
                Assert.Equal("Red jute", jute.m_name);
                Assert.Equal(1f, jute.m_weight);
            }
        }

        [Fact]
        public void TheCostFollowsTheSettingAndTheServersValue()
        {
            using (var game = new Game())
            {
                // The unknown item and the entry with no name are dropped, leaving Wood 3.
                TreeRibbonsPlugin.Recipe.Value = "Wood:3, Bogus:2, :1";
                Assert.Equal("Wood 3", Cost());
                // With nothing usable left, the cost falls back to one leather scrap. The unknown
                // name is warned about once, though it was set twice.
                TreeRibbonsPlugin.Recipe.Value = "Bogus:1";
                Assert.Equal("LeatherScraps 1", Cost());
                Assert.Single(game.LogFile.Split('\n'), l => l.Contains("there is no item called \"Bogus\""));
                // A value synchronised from the server replaces the local one and is logged.
                Assert.True(Jotunn.Managers.SynchronizationManager.Instance.Synchronize("Tree ribbon recipe", "Raspberry:5"));
                Assert.Equal("Raspberry 5", Cost());
                Assert.Contains("Tree ribbon cost: Raspberry 5", game.LogFile);
                Game.Give("Raspberry", 5);
                Assert.True(Game.Me.Craft(TreeRibbonsPlugin.ItemPrefabName));
                Assert.Equal(0, Game.Me.GetInventory().CountItems("Raspberries"));
            }
        }

        private static string Cost() => string.Join(", ", ObjectDB.instance.GetRecipe(TreeRibbonsPlugin.ItemPrefabName).m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));

        [Fact]
        public void WithoutJuteRedTheRibbonCopiesLinenThreadAndWithNoClothItIsNotAdded()
        {
            // Without JuteRed the look comes from LinenThread. With none of the three cloth items
            // the ribbon is not added at all.
            using (var game = new Game(without: "JuteRed"))
                Assert.Contains("looks like LinenThread on the ground", game.LogFile);
            using (var game = new Game(without: new[] { "JuteRed", "LinenThread", "LeatherScraps" }))
            {
                Assert.Contains("No vanilla cloth item found to make the Tree ribbon from. The ribbon is not added.", game.LogFile);
                Assert.Null(ObjectDB.instance.GetItemPrefab(TreeRibbonsPlugin.ItemPrefabName));
            }
        }

        /// <summary>
        /// The first row drops an empty name, a zero amount and an entry with no colon. The second
        /// trims spaces and drops an entry with two colons, a negative amount and an amount that is
        /// not a number.
        /// </summary>
        [Theory]
        [InlineData("Raspberry:2, :3, Resin:0, Wood", "Raspberry 2")]
        [InlineData(" Wood : 3 ,Stone:1:2,Resin:-1,Flint:x", "Wood 3")]
        [InlineData(null, "")]
        public void ParseKeepsEntriesWithANameOneColonAndAPositiveAmount(string recipe, string kept)
        {
            Assert.Equal(kept, string.Join(", ", TreeRibbonsPlugin.Parse(recipe).Select(p => p.Key + " " + p.Value)));
        }

        [Fact]
        public void ParseRecipeFallsBackToOneLeatherScraps()
        {
            // An entry with no name and one with amount 0 leave nothing, so one leather scrap is
            // used; valid entries keep their order.
            var fallback = Assert.Single(TreeRibbonsPlugin.ParseRecipe(":1, Wood:0"));
            Assert.Equal("LeatherScraps", fallback.Item);
            Assert.Equal(1, fallback.Amount);
            Assert.Equal(new[] { "Wood", "Resin" }, TreeRibbonsPlugin.ParseRecipe("Wood:2,Resin:1").Select(r => r.Item));
        }

        /// <summary>
        /// Text without an end stop gains a period and trailing spaces are trimmed, but a closing
        /// bracket takes no period. Empty or null gives the note alone, and text already ending
        /// with the note is left as it is.
        /// </summary>
        [Theory]
        [InlineData("Off: no message", "Off: no message. Set by the host.")]
        [InlineData("Ends here.", "Ends here. Set by the host.")]
        [InlineData("(in brackets)  ", "(in brackets) Set by the host.")]
        [InlineData("", "Set by the host.")]
        [InlineData(null, "Set by the host.")]
        [InlineData("Bound again. Set by the host.", "Bound again. Set by the host.")]
        public void WithNoteEndsADescriptionWithItsNoteOnce(string description, string noted)
        {
            Assert.Equal(noted, TreeRibbonsPlugin.WithNote(description, TreeRibbonsPlugin.HostNote));
        }
    }
}
