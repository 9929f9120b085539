/*
 * Tests for tying and untying tree ribbons through a game harness. Each test runs inside a
 * disposed Game scope, spawns a tree, gives ribbon items and drives the player by using hotbar
 * items, looking, clicking and advancing frame time. The checks cover aim mode (RibbonAim.Active),
 * the preview mesh under the trunk, the stored RibbonData, ribbon counts, on-screen messages and
 * the log. Plugin settings such as AimHeight, AlsoSmall, Protect and WhoUnties are changed inside
 * single tests to select a path.
 */
using UnityEngine;
using Xunit;

namespace TreeRibbons.Tests
{
    public class TyingTests
    {
        [Fact]
        public void AimingShowsWhereTheRibbonGoesAndALeftClickTiesItThere()
        {
            using (new Game())
            {
                TreeRibbon tree = Game.Tree();
                // Using a ribbon with aiming on starts aim mode instead of tying at once. Three
                // are given so the count left after tying can be checked.
                Game.Me.UseHotbarItem(Game.Give(TreeRibbonsPlugin.ItemPrefabName, 3));
                Assert.StartsWith("Aim at a trunk", Game.Messages);
                // About 0.1 s of frames lets the aim update run and place a preview child under
                // the tree's trunk.
                Frames.Run(0.1f);
                Transform preview = tree.transform.Find("trunk").Find("sylero_tree_ribbon_preview");
                Assert.NotNull(preview);
                Game.Me.LookAt(new Vector3(0f, 1.6f, 0f));
                Frames.Run(0.1f);
                // A destroyed Unity object is not C# null, so the test checks it through Unity's
                // bool conversion. This shows that moving the aim replaces the old preview.
                Assert.Null(preview.gameObject ? preview : null);
                Game.Click();
                Assert.Contains("Ribbon tied: nothing can harm this tree now", Game.Messages);
                RibbonData data = tree.Data();
                Assert.Equal(1001L, data.By);
                // The stored height follows the aimed point's y of 1.6.
                Assert.Equal(1.6f, data.Height, 2);
                Assert.Equal(180f, data.Dir, 1);
                // Three were given and one was used, so two are left.
                Assert.Equal(2, Game.Ribbons());
                // Health is unchanged, so the left click tied the ribbon and did not strike the
                // tree.
                Assert.Equal(60f, tree.GetComponent<TreeBase>().m_health);
                Assert.False(RibbonAim.Active);
            }
        }

        [Fact]
        public void ARightClickPutsTheRibbonAwayAndALeftClickAtNoTrunkTiesNothing()
        {
            using (new Game())
            {
                TreeRibbon tree = Game.Tree();
                Game.Me.UseHotbarItem(Game.Give(TreeRibbonsPlugin.ItemPrefabName, 1));
                // A point 5 m off the trunk gives no trunk under the aim, so the left click keeps
                // aiming on with a hint.
                Game.Me.LookAt(new Vector3(0f, 1.2f, -5f));
                Game.Click();
                Assert.Contains("Aim at a tree's trunk", Game.Messages);
                Assert.True(RibbonAim.Active);
                Game.Click(left: false);
                Assert.Contains("Ribbon put away", Game.Messages);
                Assert.False(RibbonAim.Active);
                Assert.False(tree.Ribboned);
            }
        }

        [Theory]
        [InlineData("no trunk", "looked at no trunk for 6 s")]
        [InlineData("walk", "walked 13 m away")]
        [InlineData("axe", "took something else in hand")]
        [InlineData("sit", "took hold of something")]
        [InlineData("hold", "took hold of something")]
        [InlineData("place", null)]
        [InlineData("dead", null)]
        [InlineData("none left", "You have no ribbons left")]
        public void AimingEndsByItself(string how, string why)
        {
            using (var game = new Game())
            {
                // One ribbon is given, so the "none left" case empties the stack by removing a
                // single item.
                Game.Tree();
                ItemDrop.ItemData ribbon = Game.Give(TreeRibbonsPlugin.ItemPrefabName, 1);
                Game.Me.UseHotbarItem(ribbon);
                // Messages from starting to aim are cleared, so only the messages from ending are
                // checked.
                MessageHud.Messages.Clear();
                switch (how)
                {
                    case "no trunk": Game.Me.LookAt(new Vector3(0f, 1.2f, -5f)); break;
                    // The player is moved 13 m along -z, far enough to end aiming.
                    case "walk": Game.Me.transform.position = new Vector3(0f, 0f, -13f); break;
                    case "axe": Game.Me.EquipItem(Game.Give("AxeBronze", 1)); break;
                    case "sit": Game.Me.m_attached = true; break;
                    case "hold": Game.Me.m_doodadController = "a ship's helm"; break;
                    case "place": Game.Me.m_placeMode = true; break;
                    case "dead": Game.Me.m_dead = true; break;
                    case "none left": Game.Me.GetInventory().RemoveOneItem(ribbon); break;
                }
                Frames.Run(5.9f);
                // At 5.9 s every other trigger has already ended aiming. Only "no trunk" waits for
                // its full 6 s and is still active.
                Assert.Equal(how != "no trunk", !RibbonAim.Active);
                // Another 0.2 s brings the total to 6.1 s, past the no-trunk limit, so all cases
                // have ended by the next check.
                Frames.Run(0.2f);
                Assert.False(RibbonAim.Active);
                // Entering place mode or dying ends aiming with no message. Running out reports
                // only the inventory message. Every other case shows "Ribbon put away" and writes
                // its reason to the log.
                if (why == null) Assert.Empty(MessageHud.Messages);
                else if (how == "none left") Assert.Equal(why, Game.Messages);
                else
                {
                    Assert.Equal("Ribbon put away", Game.Messages);
                    Assert.Contains("Aiming a ribbon ended by itself after", game.LogFile);
                    Assert.Contains(why, game.LogFile);
                }
            }
        }

        [Fact]
        public void AClickOnTheFrameAimingEndsByItselfDoesNotReachTheGame()
        {
            using (new Game())
            {
                TreeRibbon tree = Game.Tree();
                Game.Me.UseHotbarItem(Game.Give(TreeRibbonsPlugin.ItemPrefabName, 1));
                Frames.Run(0.1f);
                // Equipping the axe ends aiming on the next frame. The click below falls in that
                // same frame.
                Game.Me.EquipItem(Game.Give("AxeBronze", 1));
                Game.Click();
                Assert.False(RibbonAim.Active);
                Assert.Contains("Ribbon put away", Game.Messages);
                // Health stays at 60, so that click was swallowed and did not reach the tree as an
                // attack.
                Assert.Equal(60f, tree.GetComponent<TreeBase>().m_health);
            }
        }

        [Fact]
        public void APreviewAimedBelowTheTreesFootShowsWhereTheClickTiesIt()
        {
            using (new Game())
            {
                TreeRibbon tree = Game.Tree();
                // The trunk's collider reaches a metre under the tree's foot, as on a slope.
                tree.transform.Find("collider").localPosition = new Vector3(0f, -1f, 0f);
                Game.Me.LookAt(new Vector3(0f, -1f, 0f));
                Game.Me.UseHotbarItem(Game.Give(TreeRibbonsPlugin.ItemPrefabName, 1));
                Frames.Run(0.1f);
                Transform trunk = tree.transform.Find("trunk");
                Vector3 shown = trunk.Find("sylero_tree_ribbon_preview").GetComponent<MeshFilter>().sharedMesh.bounds.center;
                Game.Click();
                // The tied height comes out as 0.03 rather than the hit point's -1.
                Assert.Equal(0.03f, tree.Data().Height, 3);
                Vector3 tied = trunk.Find("sylero_tree_ribbon").GetComponent<MeshFilter>().sharedMesh.bounds.center;
                // The preview mesh centre has the same y as the tied mesh, so the preview shows
                // the corrected height, not the raw hit.
                Assert.Equal(tied.y, shown.y, 3);
            }
        }

        [Fact]
        public void AnOpenMenuPausesAiming()
        {
            using (new Game())
            {
                TreeRibbon tree = Game.Tree();
                Game.Me.UseHotbarItem(Game.Give(TreeRibbonsPlugin.ItemPrefabName, 1));
                Frames.Run(0.1f);
                Menu.s_open = true;
                // Eight seconds is longer than the 6 s no-trunk limit, yet aiming survives. An
                // open menu pauses the timer and removes the preview.
                Frames.Run(8f);
                Assert.True(RibbonAim.Active);
                Assert.Null(tree.GetComponentInChildren<MeshRenderer>().transform.Find("sylero_tree_ribbon_preview"));
                Menu.s_open = false;
                Frames.Run(0.1f);
                // One frame after the menu closes, the preview is back under the trunk.
                Assert.NotNull(tree.transform.Find("trunk").Find("sylero_tree_ribbon_preview"));
            }
        }

        [Fact]
        public void WithAimingOffTheRibbonIsTiedAtOnceAtTheDefaultHeight()
        {
            using (new Game())
            {
                TreeRibbonsPlugin.AimHeight.Value = false;
                TreeRibbon tree = Game.Tree();
                Game.Me.UseHotbarItem(Game.Give(TreeRibbonsPlugin.ItemPrefabName, 1));
                Assert.True(tree.Ribboned);
                // A ribbon tied without aiming stores a height of -1.
                Assert.Equal(-1f, tree.Data().Height);
                // The only ribbon given was used.
                Assert.Equal(0, Game.Ribbons());
            }
        }

        [Theory]
        [InlineData("Beech1", "ribboned", "This tree has a ribbon already. Left Shift + E takes it off")]
        [InlineData("Beech1", "ward", "A ward here keeps you from tying a ribbon")]
        [InlineData("FirTree_small", "small off", "Ribbons only go on standing trees here")]
        public void TyingIsRefused(string prefab, string why, string message)
        {
            using (new Game())
            {
                TreeRibbon tree = Game.Tree(prefab, 0.3f);
                ItemDrop.ItemData ribbon = Game.Give(TreeRibbonsPlugin.ItemPrefabName, 2);
                // In the "ribboned" case a first tie uses one of the two ribbons, so the tie below
                // meets an occupied tree.
                if (why == "ribboned") tree.Tie(Game.Me, ribbon);
                if (why == "ward") World.Ward(1f, 1f, 3f);
                if (why == "small off") TreeRibbonsPlugin.AlsoSmall.Value = false;
                MessageHud.Messages.Clear();
                // Tie returns true even when it refuses, and the refusal is reported by message.
                Assert.True(tree.Tie(Game.Me, ribbon));
                Assert.Equal(message, Game.Messages);
                // A refused tie uses no ribbon, so the count is two, or one where the first tie
                // took one.
                Assert.Equal(why == "ribboned" ? 1 : 2, Game.Ribbons());
                Assert.Equal(why == "ribboned", tree.Ribboned);
            }
        }

        [Fact]
        public void TakingTheRibbonOffGivesItBackOrPutsItAtTheFeet()
        {
            using (new Game())
            {
                TreeRibbonsPlugin.AimHeight.Value = false;
                TreeRibbon tree = Game.Tree();
                Game.Me.UseHotbarItem(Game.Give(TreeRibbonsPlugin.ItemPrefabName, 1));
                Assert.True(Game.Me.AltInteract());
                Assert.Contains("Ribbon taken off", Game.Messages);
                Assert.False(tree.Ribboned);
                Assert.Equal(1, Game.Ribbons());

                // The returned ribbon is tied again. Then 400 Wood fills the inventory, so untying
                // has nowhere to put the ribbon.
                Game.Me.UseHotbarItem(Game.Me.GetInventory().GetAllItems()[0]);
                Game.Give("Wood", 400);
                Game.Me.AltInteract();
                Assert.Contains("Ribbon taken off (your inventory is full: it's at your feet)", Game.Messages);
                ItemDrop dropped = Assert.Single(Object.FindObjectsOfType<ItemDrop>());
                Assert.True(TreeRibbonsPlugin.IsRibbon(dropped.m_itemData));
                // The dropped ribbon lies 1.5 m along -z at a height of 1. Positions are compared
                // as strings so rounding in the default Vector3 format absorbs float noise.
                Assert.Equal(new Vector3(0f, 1f, -1.5f).ToString(), dropped.transform.position.ToString());
            }
        }

        [Theory]
        [InlineData(false, false, false)]
        [InlineData(false, true, true)]
        [InlineData(true, true, false)]
        public void UnderWhoTiedItOnlyTheOneWhoTiedItOrAnAdminTakesItOffAndAWardStopsEveryone(bool ward, bool admin, bool allowed)
        {
            using (new Game())
            {
                TreeRibbon tree = Game.Tree();
                tree.Tie(Game.Me, Game.Give(TreeRibbonsPlugin.ItemPrefabName, 1));
                // The mode is switched after tying, so the stored tier's name and id decide who
                // may untie.
                TreeRibbonsPlugin.WhoUnties.Value = WhoCanUntie.WhoTiedIt;
                Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin = admin;
                if (ward) World.Ward(0f, 0f, 3f);
                // The tier is refused only by the ward.
                Assert.Equal(!ward, tree.MayUntie(Game.Me, false, out _));
                World.SwitchPlayer("Other");
                // After switching to another player, only an admin may untie, and only with no
                // ward. A ward's refusal message wins over the owner message.
                Assert.Equal(allowed, tree.MayUntie(Game.Me, false, out string why));
                Assert.Equal(allowed ? null : ward ? "A ward here keeps you from taking the ribbon off" : "Only Ralf can take this ribbon off", why);
                // Data with id 0 and an empty name has no owner, so anyone not stopped by a ward
                // may untie.
                TreeRibbon.Write(tree.GetComponent<ZNetView>(), new RibbonData { By = 0L, Name = "" });
                Assert.Equal(!ward, tree.MayUntie(Game.Me, false, out _));
            }
        }

        [Fact]
        public void HoverTextSaysWhoTiedItAndHowToTakeItOffOrWhyNot()
        {
            using (new Game())
            {
                Game.Tree();
                // Before any ribbon the looked-at tree gives no hover text.
                Assert.Equal("", Game.Me.GetHoverText());
                Game.Me.UseHotbarItem(Game.Give(TreeRibbonsPlugin.ItemPrefabName, 1));
                Game.Click();
                Assert.Equal("Beech\n<color=#ff8a75>Tied with a ribbon</color> <color=#c0c0c0>(Ralf)</color>\n" +
                    "[<color=yellow><b>Left Shift + E</b></color>] Take the ribbon off", Game.Me.GetHoverText());
                // With protection off, a marker line is added. The ward swaps the take-off hint
                // for the reason it is refused.
                TreeRibbonsPlugin.Protect.Value = false;
                World.Ward(0f, 0f, 3f);
                Assert.Equal("Beech\n<color=#ff8a75>Tied with a ribbon</color> <color=#c0c0c0>(Ralf)</color>\n" +
                    "<color=#c0c0c0>Only a marker here: it can still be cut down</color>\n" +
                    "<color=#c0c0c0>A ward here keeps you from taking the ribbon off</color>", Game.Me.GetHoverText());
            }
        }

        [Fact]
        public void HoverTextOfASaplingAndOfAThingWithHoverTextGetsTheRibbonLines()
        {
            using (new Game())
            {
                TreeRibbonsPlugin.AimHeight.Value = false;
                Game.Tree("Beech_Sapling", 0.3f);
                Game.Me.UseHotbarItem(Game.Give(TreeRibbonsPlugin.ItemPrefabName, 2));
                // The sapling keeps its own name and health lines, and the ribbon lines follow
                // them.
                Assert.StartsWith("Beech Sapling\n(Healthy)\n<color=#ff8a75>Tied with a ribbon", Game.Me.GetHoverText());
                World.Spawn("FirTree_oldLog", 0f, 3f);
                Game.Me.LookAt(new Vector3(0f, 0.25f, 3f));
                // The remaining ribbon stack is used on the log the player now faces, since
                // AimHeight is off.
                Game.Me.UseHotbarItem(Game.Me.GetInventory().GetAllItems()[0]);
                Assert.StartsWith("Old log\n<color=#ff8a75>Tied with a ribbon", Game.Me.GetHoverText());
            }
        }

        [Theory]
        [InlineData(5f, 0f, 90f)]
        [InlineData(-5f, 0f, 270f)]
        [InlineData(0f, 0f, 0f)]
        public void KnotAngleIsTheCompassAngleOfThePlayerRoundTheTree(float x, float z, float angle)
        {
            // The player's y of 3 plays no part. An offset of +x gives 90, -x gives 270, and no
            // offset gives 0.
            Assert.Equal(angle, Ribbons.KnotAngle(new Vector3(1f, 0f, 1f), new Vector3(1f + x, 3f, 1f + z)), 3);
        }
    }
}
