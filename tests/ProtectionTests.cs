/*
 * Checks that a ribboned tree, stump, log or sapling takes no harm by any route the game uses, and
 * how blocked hits are shown and logged. It also checks what happens with protection off: the tree
 * falls and its ribbon drops. Other tests cover how a ribboned sapling passes its ribbon to the
 * tree it grows into, and how trees are named. Harm ends a frame, so anything destroyed is gone
 * before the checks.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TreeRibbons.Tests
{
    public class ProtectionTests
    {
        /// <summary>
        /// Messages from tying are cleared so the checks see only those caused by harm.
        /// </summary>
        private static TreeRibbon Ribboned(string prefab = "Beech1", float height = 1.2f)
        {
            TreeRibbon tree = Game.Tree(prefab, height);
            tree.Tie(Game.Me, Game.Give(TreeRibbonsPlugin.ItemPrefabName, 1));
            MessageHud.Messages.Clear();
            return tree;
        }

        /// <summary>
        /// Stumps carry their health on Destructible rather than TreeBase.
        /// </summary>
        private static float Health(Component c) => c.GetComponent<TreeBase>()?.m_health ?? c.GetComponent<Destructible>().m_health;

        // One way of harm, as the game deals it.
        private static void Harm(string route, GameObject tree)
        {
            // 30 damage from a creature, which each route delivers through a different entry
            // point.
            var hit = new HitData { m_hitType = HitData.HitType.EnemyHit, m_damage = 30f };
            var d = tree.GetComponent<IDestructible>();
            switch (route)
            {
                // A swing is a real attack with whatever the player holds, aimed where Game.Tree
                // set the view.
                case "swing": Game.Click(); break;
                case "damage": d.Damage(hit); break;
                // Calls the handler for damage sent over the network directly, with sender 0.
                case "remote": if (d is TreeBase t) t.RPC_Damage(0L, hit); else ((Destructible)d).RPC_Damage(0L, hit); break;
                case "destroy": ((Destructible)d).Destroy(hit); break;
                case "fire": new GameObject("fire").AddComponent<Fire>().DoDamage(d); break;
                case "spark":
                    Collider c = tree.GetComponentInChildren<Collider>();
                    // The spark route burns only where Cinder.CanBurn allows it at the collider.
                    if (Cinder.CanBurn(c, c.transform.position)) new GameObject("fire").AddComponent<Fire>().DoDamage(d);
                    break;
            }
            Frames.EndFrame();
        }

        [Theory]
        [InlineData("swing", "Beech1")]
        [InlineData("damage", "Beech1")]
        [InlineData("remote", "Beech1")]
        [InlineData("fire", "Beech1")]
        [InlineData("spark", "Beech1")]
        [InlineData("damage", "FirTree_small")]
        [InlineData("remote", "Beech_Stub")]
        [InlineData("destroy", "Beech_Stub")]
        public void HarmStopsAtARibbonedTreeAndLandsOnOthers(string route, string prefab)
        {
            using (new Game())
            {
                Game.Me.EquipItem(Game.Give("AxeBronze", 1));
                TreeRibbon guarded = Ribboned(prefab, 0.3f);
                float full = Health(guarded);
                Harm(route, guarded.gameObject);
                Assert.True(guarded.GetComponent<ZNetView>().IsValid());
                Assert.Equal(full, Health(guarded));
                // The guarded tree is moved off so a bare one of the same kind takes its place in
                // front of the player. The bare tree's health is compared with the guarded one's
                // full health, and a bare tree destroyed outright also passes.
                guarded.transform.position = new Vector3(9f, 0f, 9f);
                TreeRibbon bare = Game.Tree(prefab, 0.3f);
                Harm(route, bare.gameObject);
                Assert.True(bare == null || Health(bare) < full);
            }
        }

        [Fact]
        public void ASwingAtARibbonedTreeLeavesNoMarkAndSaysSoNowAndThen()
        {
            using (var game = new Game())
            {
                Game.Me.EquipItem(Game.Give("AxeBronze", 1));
                TreeRibbon tree = Ribboned();
                // Hits from a creature, a falling tree and something falling give no on-screen
                // message; only the player's swing does.
                foreach (HitData.HitType kind in new[] { HitData.HitType.EnemyHit, HitData.HitType.Tree, HitData.HitType.Impact })
                    tree.GetComponent<TreeBase>().Damage(new HitData { m_hitType = kind, m_damage = 100f });
                Assert.Empty(MessageHud.Messages);
                Game.Click();
                // Two swings at once show the message once. After 3.1 s a third swing shows it
                // again, and with the setting off a fourth shows none.
                Game.Click();
                Assert.Equal("This tree has a ribbon; it can't be cut", Game.Messages);
                Frames.Run(3.1f);
                Game.Click();
                Assert.Equal(2, MessageHud.Messages.Count);
                TreeRibbonsPlugin.HitMessage.Value = false;
                Frames.Run(3.1f);
                Game.Click();
                Assert.Equal(2, MessageHud.Messages.Count);
                // None of these hits took anything off its health of 60.
                Assert.Equal(60f, tree.GetComponent<TreeBase>().m_health);
                // Three lines are logged: one for the creature's hit and two for swings by the
                // local player.
                Assert.Equal(new[] { "Protected beech at (0, 0) from a creature's hit.", "Protected beech at (0, 0) from a player's hit by Ralf.", "Protected beech at (0, 0) from a player's hit by Ralf." },
                    game.LogFile.Split('\n').Where(l => l.Contains("Protected")).Select(l => l.Substring(l.IndexOf("] ") + 2)));
            }
        }

        [Fact]
        public void TheProtectionLogStopsAfterEightLines()
        {
            using (var game = new Game())
            {
                TreeBase tree = Ribboned().GetComponent<TreeBase>();
                // Ten turret hits 2.1 s apart log only eight lines, and the eighth says no more
                // will follow.
                for (int i = 0; i < 10; i++)
                {
                    tree.Damage(new HitData { m_hitType = HitData.HitType.Turret });
                    Frames.Run(2.1f);
                }
                string[] lines = game.LogFile.Split('\n').Where(l => l.Contains("Protected")).ToArray();
                Assert.Equal(8, lines.Length);
                Assert.EndsWith("from a turret. (No more of these in the log.)", lines[7].TrimEnd());
            }
        }

        [Theory]
        [InlineData(HitData.HitType.PlayerHit, "a player's hit")]
        [InlineData(HitData.HitType.EnemyHit, "a creature's hit")]
        [InlineData(HitData.HitType.Tree, "a falling tree")]
        [InlineData(HitData.HitType.Impact, "something falling on it")]
        [InlineData(HitData.HitType.CinderFire, "fire")]
        [InlineData(HitData.HitType.Burning, "fire")]
        [InlineData(HitData.HitType.Structural, "a falling building")]
        [InlineData(HitData.HitType.Catapult, "a catapult")]
        [InlineData(HitData.HitType.Turret, "a turret")]
        [InlineData(HitData.HitType.Fall, "a hit")]
        public void HowNamesEachKindOfHit(HitData.HitType kind, string how)
        {
            Assert.Equal(how, Protection.How(new HitData { m_hitType = kind }));
            // A fall and a null hit both read as just a hit.
            Assert.Equal("a hit", Protection.How(null));
        }

        [Theory]
        [InlineData("Beech1", "swing")]
        [InlineData("Beech_Stub", "destroy")]
        public void WithProtectionOffARibbonedTreeIsCutAndItsRibbonDrops(string prefab, string route)
        {
            using (var game = new Game())
            {
                Game.Me.EquipItem(Game.Give("AxeBronze", 1));
                TreeRibbon tree = Ribboned(prefab, 0.3f);
                // Protection is switched off after tying, so the tree is still ribboned; at most
                // two rounds of harm must bring it down.
                TreeRibbonsPlugin.Protect.Value = false;
                for (int i = 0; i < 2 && tree != null; i++) Harm(route, tree.gameObject);
                Assert.True(tree == null);
                ItemDrop dropped = Assert.Single(Object.FindObjectsOfType<ItemDrop>());
                Assert.Equal("Tree ribbon", dropped.m_itemData.m_shared.m_name);
                // The ribbon drops 0.8 m above the tree's base.
                Assert.Equal(new Vector3(0f, 0.8f, 0f).ToString(), dropped.transform.position.ToString());
                Assert.Contains("A ribboned " + Ribbons.Friendly(prefab).ToLowerInvariant() + " was cut down; its ribbon dropped where it stood.", game.LogFile);
                Assert.DoesNotContain(Object.FindObjectsOfType<MeshRenderer>(), r => r.name.StartsWith("sylero"));
            }
        }

        [Fact]
        public void DropIfGoneDropsOnlyOnceTheTreesViewIsGone()
        {
            using (new Game())
            {
                GameObject tree = World.Spawn("Beech1", 0f, 0f);
                // The tree's view is still valid, so nothing drops; once the scene destroys it,
                // exactly one ribbon drops.
                Ribbons.DropIfGone(tree, Vector3.zero);
                Assert.Empty(Object.FindObjectsOfType<ItemDrop>());
                ZNetScene.instance.Destroy(tree);
                Ribbons.DropIfGone(tree, Vector3.zero);
                Assert.Single(Object.FindObjectsOfType<ItemDrop>());
            }
        }

        [Fact]
        public void SmallTreesStumpsLogsAndSaplingsTakeRibbonsAndASaplingsStaysOnItsTree()
        {
            using (var game = new Game())
            {
                // Each prefab is tied at 0.2 m and, except the sapling, moved aside so the next
                // one spawns in front of the player. The sapling stays to be grown.
                foreach (string prefab in new[] { "FirTree_small", "Beech_Stub", "FirTree_oldLog", "Beech_Sapling" })
                {
                    TreeRibbon small = Ribboned(prefab, 0.2f);
                    Assert.Equal(prefab == "Beech_Sapling" ? RibbonKind.Sapling : RibbonKind.Small, small.Kind);
                    Assert.Same(small, Ribbons.Guarding(small.gameObject));
                    if (prefab != "Beech_Sapling") small.transform.position = new Vector3(5f, 0f, 5f);
                }
                // A carrot sapling grows into no tree, so it gets no ribbon component.
                Assert.Null(World.Spawn("sapling_carrot", 2f, 2f).GetComponent<TreeRibbon>());
                // The sapling is reached from what the player hovers, through Guarding, and made
                // to grow at once.
                GameObject grown = Ribbons.Guarding(Game.Me.GetHoverObject(5f, out _, out _).transform.parent.gameObject).GetComponent<Plant>().Grow();
                Frames.EndFrame();
                TreeRibbon tree = Ribbons.Guarding(grown);
                Assert.Equal(RibbonKind.Tree, tree.Kind);
                // The grown tree keeps who tied the sapling, but its tie height reads -1, and its
                // ribbon is drawn on the new trunk.
                Assert.Equal(1001L, tree.Data().By);
                Assert.Equal(-1f, tree.Data().Height);
                Assert.NotNull(grown.transform.Find("trunk").Find("sylero_tree_ribbon"));
                Assert.Contains("A ribboned sapling grew into a tree at (0, 0); the ribbon stays on it.", game.LogFile);
            }
        }

        [Fact]
        public void GrowsIntoTreeReadsTheGrownPrefabsOncePerName()
        {
            using (new Game())
            {
                Plant sapling = World.Spawn("Beech_Sapling", 0f, 0f).GetComponent<Plant>();
                // The answer is kept per sapling name: changing its grown prefabs to a carrot
                // still reads true, while none at all reads false.
                Assert.True(Ribbons.GrowsIntoTree(sapling));
                Assert.False(Ribbons.GrowsIntoTree(World.Spawn("sapling_carrot", 1f, 0f).GetComponent<Plant>()));
                sapling.m_grownPrefabs = new[] { ZNetScene.instance.GetPrefab("Pickable_Carrot") };
                Assert.True(Ribbons.GrowsIntoTree(sapling));
                sapling.m_grownPrefabs = null;
                Assert.False(Ribbons.GrowsIntoTree(sapling));
            }
        }

        [Theory]
        [InlineData("Beech1", "Beech")]
        [InlineData("SwampTree1_log", "Old ancient tree log")]
        [InlineData("YggaShoot_small1", "Small yggdrasil shoot")]
        [InlineData("Birch_Sapling", "Birch sapling")]
        [InlineData("sapling_carrot", "Sapling")]
        [InlineData("Oak1_Stub", "Oak stump")]
        [InlineData("stubbe_log", "Stump")]
        [InlineData("OldLog", "Old log")]
        [InlineData("small_bush", "Small tree")]
        [InlineData(null, "Tree")]
        public void FriendlyNamesATreeFromItsPrefab(string prefab, string name)
        {
            // Known prefabs give readable names; other saplings, stumps and small plants fall back
            // to a general word, and null gives Tree.
            Assert.Equal(name, Ribbons.Friendly(prefab));
        }
    }
}
