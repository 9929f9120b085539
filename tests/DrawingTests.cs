/*
 * Ties ribbons in a running test world and checks what gets drawn: where the ribbon mesh hangs and
 * which material it copies. It also checks how turning off sway or display redraws or removes it,
 * how a tree with no fit is retried, and how moving, hiding, untying or destroying a tree changes
 * the drawing. The drawn object is read from the tree's private m_look field, and its mesh is
 * measured in world space. Time is advanced with Frames.Run so the mod's later checks can act.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace TreeRibbons.Tests
{
    public class DrawingTests
    {
        /// <summary>
        /// The field is read by reflection. The `&amp;&amp; g` test turns a destroyed object into
        /// null, so Assert.Null also holds once the drawing is removed.
        /// </summary>
        private static GameObject Look(TreeRibbon tree) =>
            (GameObject)typeof(TreeRibbon).GetField("m_look", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tree) is GameObject g && g ? g : null;

        /// <summary>
        /// The tree stands at the origin and the player two metres off on -z, holding one ribbon.
        /// The height argument is where the ribbon is tied.
        /// </summary>
        private static TreeRibbon Tied(string prefab = "Beech1", float height = 1.3f)
        {
            TreeRibbon tree = Game.Tree(prefab);
            tree.Tie(Game.Me, Game.Give(TreeRibbonsPlugin.ItemPrefabName, 1), height);
            return tree;
        }

        // The drawn mesh's points in the world.
        private static Vector3[] Points(GameObject look)
        {
            // Vertices are local to the drawn object, so they are carried into the world before
            // widths and heights are measured.
            Matrix4x4 m = look.transform.localToWorldMatrix;
            return look.GetComponent<MeshFilter>().sharedMesh.vertices.Select(v => m.MultiplyPoint3x4(v)).ToArray();
        }

        [Fact]
        public void ARibbonIsDrawnRoundTheTrunkInACopyOfTheBarksMaterial()
        {
            using (var game = new Game())
            {
                TreeRibbon tree = Tied();
                GameObject look = Look(tree);
                // With sway on, the ribbon is a child of the tree's part named trunk, so it moves
                // with that part.
                Assert.Same(tree.transform.Find("trunk"), look.transform.parent);
                Material cloth = look.GetComponent<MeshRenderer>().sharedMaterial;
                Assert.Equal("sylero_tree_ribbon_cloth_sway", cloth.name);
                Assert.Equal("Custom/Vegetation", cloth.shader.name);
                Assert.Equal("sylero_tree_ribbon_cloth", cloth.mainTexture.name);
                Vector3[] points = Points(look);
                // About 0.6 m across at about the 1.3 m tie height; the log line gives 58-60 cm
                // for the same fit.
                Assert.InRange(points.Max(p => p.x) - points.Min(p => p.x), 0.58f, 0.66f);
                Assert.InRange(points.Average(p => p.y), 1.1f, 1.35f);
                // The point farthest from the trunk's axis is the knot. It lies on -z, towards
                // where the player stood.
                Vector3 far = points.OrderBy(p => p.x * p.x + p.z * p.z).Last();
                Assert.True(far.z < -0.3f && Math.Abs(far.x) < 0.1f, "the knot faces the one who tied it: " + far);
                Assert.Contains("Ribbon cloth: chest_wood_mat (Custom/Piece).", game.LogFile);
                Assert.Contains("Ribbons on beech_bark sway with it (Custom/Vegetation).", game.LogFile);
                Assert.Contains("Ribbon on Beech1: fitted to its model, 58-60 cm across.", game.LogFile);
            }
        }

        [Fact]
        public void WithoutSwayRibbonsAreDrawnAgainInThePiecesClothAndTreesWithoutAModelFitTheirCollider()
        {
            using (var game = new Game())
            {
                TreeRibbon beech = Tied();
                GameObject swaying = Look(beech);
                // The change of setting is acted on within 0.1 s. A new object is drawn with no
                // parent and with the piece shader instead of the tree's.
                TreeRibbonsPlugin.SwayWithTree.Value = false;
                Frames.Run(0.1f);
                GameObject still = Look(beech);
                Assert.NotSame(swaying, still);
                Assert.Null(still.transform.parent);
                Assert.Equal("sylero_tree_ribbon_cloth", still.GetComponent<MeshRenderer>().sharedMaterial.name);
                Assert.Equal("Custom/Piece", still.GetComponent<MeshRenderer>().sharedMaterial.shader.name);
                // The beech is moved aside so the birch spawned at the origin is the one the
                // player aims at.
                beech.transform.position = new Vector3(9f, 0f, 9f);
                Assert.NotNull(Look(Tied("Birch1")));
                Assert.Contains("Ribbon on Birch1: fitted to its collider, 50-50 cm across.", game.LogFile);
            }
        }

        [Fact]
        public void ATreeWithNoFitIsTriedAgainAndDrawnAsARingAfterThreeTries()
        {
            using (new Game())
            {
                TreeRibbon tree = Tied("SwampTree1");
                // Nothing is drawn after 5.5 s, yet one second later a ring about 0.27 m across
                // is.
                Frames.Run(5.5f);
                Assert.Null(Look(tree));
                Frames.Run(1f);
                Vector3[] ring = Points(Look(tree));
                Assert.InRange(ring.Max(p => p.x) - ring.Min(p => p.x), 0.24f, 0.3f);
            }
        }

        [Fact]
        public void ShowRibbonsOffDrawsNoneAndTheTreesStayGuarded()
        {
            using (new Game())
            {
                TreeRibbon tree = Tied();
                // Hiding ribbons removes every drawn ribbon object, but Guarding still finds the
                // tree, and turning them back on draws it again.
                TreeRibbonsPlugin.ShowRibbons.Value = false;
                Frames.Run(0.1f);
                Assert.Null(Look(tree));
                Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<MeshRenderer>(), r => r.name.StartsWith("sylero"));
                Assert.Same(tree, Ribbons.Guarding(tree.gameObject));
                TreeRibbonsPlugin.ShowRibbons.Value = true;
                Frames.Run(0.1f);
                Assert.NotNull(Look(tree));
            }
        }

        [Fact]
        public void ADedicatedServerDrawsNoRibbon()
        {
            using (new Game(dedicated: true))
            {
                TreeRibbon tree = World.Spawn("Beech1", 0f, 0f).GetComponent<TreeRibbon>();
                // The ribbon data is written straight onto the tree's network view with no player
                // involved. After two seconds the tree counts as ribboned, yet nothing is drawn.
                TreeRibbon.Write(tree.GetComponent<ZNetView>(), new RibbonData { By = 7L, Name = "Someone" });
                Frames.Run(2f);
                Assert.True(tree.Ribboned);
                Assert.Null(Look(tree));
            }
        }

        [Fact]
        public void AMovedOrHiddenTreeIsDrawnAgainAndARibbonTakenOffOrATreeDestroyedLeavesNothing()
        {
            using (var game = new Game())
            {
                TreeRibbon tree = Tied();
                GameObject first = Look(tree);
                // Scaling the tree by 1.5 drops the drawing within 0.2 s and redraws it by 0.7 s.
                // It is then 0.85 to 0.95 m across, about 1.5 times the unscaled 0.58 to 0.66.
                tree.transform.localScale = Vector3.one * 1.5f;
                Frames.Run(0.2f);
                Assert.Null(Look(tree));
                Frames.Run(0.5f);
                Vector3[] points = Points(Look(tree));
                Assert.InRange(points.Max(p => p.x) - points.Min(p => p.x), 0.85f, 0.95f);

                // Switching off the part the ribbon hangs on makes the next check draw it on a
                // part still shown and log why.
                tree.transform.Find("trunk").gameObject.SetActive(false);
                Frames.Run(0.1f);
                Assert.True(Look(tree).activeInHierarchy);
                Assert.Contains("was drawn on a part of it that is now switched off (trunk, ribbon on trunk); drawn again on what shows now.", game.LogFile);

                Assert.True(tree.Untie(Game.Me));
                Assert.Null(Look(tree));
                // The inventory's first item is tied again. Destroying the tree through the scene
                // must then leave no drawn ribbon behind.
                tree.Tie(Game.Me, Game.Me.GetInventory().GetAllItems()[0]);
                ZNetScene.instance.Destroy(tree.gameObject);
                Frames.Run(0.1f);
                Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<MeshRenderer>(), r => r.name.StartsWith("sylero"));
            }
        }

        [Fact]
        public void WhileAimingThePreviewIsDrawnWhereTheClickWouldTieIt()
        {
            using (new Game())
            {
                // The player aims at 1.6 m on the trunk and selects the ribbon without clicking.
                TreeRibbon tree = Game.Tree(height: 1.6f);
                Game.Me.UseHotbarItem(Game.Give(TreeRibbonsPlugin.ItemPrefabName, 1));
                Frames.Run(0.1f);
                // The preview is a child of the tree, casts no shadow and tops out between 1.6 and
                // 1.7 m, where a click would tie it. No real drawing exists yet.
                MeshRenderer preview = tree.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "sylero_tree_ribbon_preview");
                Assert.Equal(ShadowCastingMode.Off, preview.shadowCastingMode);
                Assert.InRange(Points(preview.gameObject).Max(p => p.y), 1.6f, 1.7f);
                Assert.Null(Look(tree));
            }
        }

        [Fact]
        public void CheckDrawsAgainOnlyWhenTheRibbonItsWayHeightOrTheLookChanged()
        {
            using (new Game())
            {
                TreeRibbon tree = Tied();
                GameObject first = Look(tree);
                // Check(true) with nothing changed keeps the same object. After LookChanged, or
                // after new data with a different direction, Check draws a new one.
                tree.Check(true);
                Assert.Same(first, Look(tree));
                Ribbons.LookChanged();
                tree.Check();
                GameObject second = Look(tree);
                Assert.NotSame(first, second);
                TreeRibbon.Write(tree.GetComponent<ZNetView>(), new RibbonData { By = 1001L, Name = "Ralf", Dir = 90f, Height = 1.3f });
                tree.Check();
                Assert.NotSame(second, Look(tree));
            }
        }

        [Fact]
        public void TheRoundRobinRegistersOnceUnregistersBySwappingAndDropsDestroyedTrees()
        {
            using (new Game())
            {
                TreeRibbon a = World.Spawn("Beech1", 0f, 0f).GetComponent<TreeRibbon>();
                TreeRibbon b = World.Spawn("Beech1", 3f, 0f).GetComponent<TreeRibbon>();
                TreeRibbon c = World.Spawn("Beech1", 6f, 0f).GetComponent<TreeRibbon>();
                // Spawning already registers each tree, so registering a again adds no second
                // entry.
                Ribbons.Register(a);
                Assert.Equal(new[] { a, b, c }, Ribbons.All);
                // Removing a moves the last tree, c, into its slot, so c takes index 0 and a is
                // marked -1.
                Ribbons.Unregister(a);
                Assert.Equal(new[] { c, b }, Ribbons.All);
                Assert.Equal(0, c.Index);
                Assert.Equal(-1, a.Index);
                // A destroyed component put back into the list is dropped both at the end of a
                // frame and by Tick.
                Ribbons.All.Add(a);
                UnityEngine.Object.Destroy(a);
                Frames.EndFrame();
                Assert.Equal(new[] { c, b }, Ribbons.All);
                Ribbons.All.Add(a);
                Ribbons.Tick();
                Assert.Equal(new[] { c, b }, Ribbons.All);
            }
        }
    }
}
