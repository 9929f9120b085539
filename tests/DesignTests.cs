/*
 * Checks the pure geometry of RibbonDesign without a world. It covers tie height, picking the
 * trunk among hit parts, and the 64-bin outline round a trunk with its smoothing. It also covers
 * the plane cuts and circle fit that measure a trunk, the ray search and centroid that find the
 * middle of a slice, and the ribbon mesh built from an outline. Cut lines are passed as a flat
 * list of Vector2 endpoints taken two at a time, as s_square and Ring build them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TreeRibbons.Tests
{
    public class DesignTests
    {
        /// <summary>
        /// An unknown height (NaN) and a 3 m tree both tie at the full 1.3. A 2 m tree ties at 1.1
        /// and a 1 cm tree at 0.03, so only shorter trees are tied lower.
        /// </summary>
        [Theory]
        [InlineData(float.NaN, 1.3f)]
        [InlineData(2f, 1.1f)]
        [InlineData(3f, 1.3f)]
        [InlineData(0.01f, 0.03f)]
        public void TieHeightIsChestHeightScaledDownForShortTrees(float tall, float height)
        {
            Assert.Equal(height, RibbonDesign.TieHeight(tall), 4);
        }

        /// <summary>
        /// In the first row, part 1 has the most hits, but part 2, with 7 hits, is wider and wins.
        /// Part 0 is widest of all, yet its 3 hits are too few. In the second row the 9-wide part
        /// is dropped for its 2 hits, and no hits at all give -1.
        /// </summary>
        [Theory]
        [InlineData(new[] { 3, 8, 7 }, new[] { 1f, 0.2f, 0.5f }, 2)]
        [InlineData(new[] { 2, 4 }, new[] { 9f, 0.1f }, 1)]
        [InlineData(new[] { 0, 0 }, new[] { 1f, 1f }, -1)]
        public void PickTrunkTakesTheWidestOfThoseHitEnough(int[] hits, float[] radii, int trunk)
        {
            Assert.Equal(trunk, RibbonDesign.PickTrunk(hits, radii));
        }

        [Fact]
        public void BinOfAndRadiusAtAgreeAndWrap()
        {
            // Bins count from +z turning towards +x: +z is bin 0, +x bin 16 and -z bin 32, so a
            // quarter turn is 16 of the 64 bins.
            Assert.Equal(0, RibbonDesign.BinOf(0f, 1f));
            Assert.Equal(16, RibbonDesign.BinOf(1f, 0f));
            Assert.Equal(32, RibbonDesign.BinOf(0f, -1f));
            // An angle a hair below zero lands in bin 0, not bin 63.
            Assert.Equal(0, RibbonDesign.BinOf(-0.001f, 1f));
            // With radius i stored in bin i the answer reads straight off. At 16.5 steps it is
            // halfway between 16 and 17. At 63.5 steps it is halfway between 63 and the wrapped
            // bin 0, giving 31.5, and minus one step wraps to bin 63.
            float[] outline = Enumerable.Range(0, 64).Select(i => (float)i).ToArray();
            float step = Mathf.PI * 2f / 64f;
            Assert.Equal(16f, RibbonDesign.RadiusAt(outline, 16 * step), 3);
            Assert.Equal(16.5f, RibbonDesign.RadiusAt(outline, 16.5f * step), 3);
            Assert.Equal(31.5f, RibbonDesign.RadiusAt(outline, 63.5f * step), 3);
            Assert.Equal(63f, RibbonDesign.RadiusAt(outline, -step), 3);
        }

        [Fact]
        public void SmoothNeverGoesInsideTheOutline()
        {
            // A fixed seed keeps the random outline, and so the test, the same on every run.
            var random = new System.Random(3);
            float[] outline = Enumerable.Range(0, 64).Select(_ => 0.2f + (float)random.NextDouble()).ToArray();
            float[] smooth = RibbonDesign.Smooth(outline);
            Assert.All(Enumerable.Range(0, 64), i => Assert.True(smooth[i] >= outline[i]));
            Assert.True(smooth.Max() <= outline.Max());
        }

        [Fact]
        public void CutIsWhereAPlaneCrossesATriangle()
        {
            // The plane y = 1 crosses edge a-b at (1, 1, 0) and edge a-c at (0, 1, 1), giving (x,
            // z) points (1, 0) and (0, 1). Sorting the strings keeps the check from depending on
            // which point comes first.
            Assert.True(RibbonDesign.Cut(new Vector3(0, 0, 0), new Vector3(2, 2, 0), new Vector3(0, 2, 2), 1f, out Vector2 p, out Vector2 q));
            Assert.Equal(new[] { "(1.00, 0.00)", "(0.00, 1.00)" }, new[] { p.ToString(), q.ToString() }.OrderByDescending(s => s));
            // A triangle that only touches the plane at one corner, or lies wholly above it, gives
            // no cut.
            Assert.False(RibbonDesign.Cut(new Vector3(0, 1, 0), new Vector3(1, 2, 0), new Vector3(0, 2, 1), 1f, out _, out _));
            Assert.False(RibbonDesign.Cut(new Vector3(0, 2, 0), new Vector3(1, 2, 0), new Vector3(0, 3, 1), 1f, out _, out _));
        }

        [Fact]
        public void CircleIsTheMeanOfThePointsAndTheFarthestFromIt()
        {
            Assert.False(RibbonDesign.Circle(new[] { Vector3.zero, Vector3.one }, out _, out _));
            // The mean is (2, 1, 2). The radius of 1 holds only when distances are taken across x
            // and z, since the first two points are √2 from it in three dimensions.
            Assert.True(RibbonDesign.Circle(new[] { new Vector3(1, 0, 2), new Vector3(3, 2, 2), new Vector3(2, 1, 1), new Vector3(2, 1, 3) }, out Vector3 c, out float r));
            Assert.Equal(new Vector3(2, 1, 2).ToString(), c.ToString());
            Assert.Equal(1f, r, 4);
        }

        // The four sides of a square two wide round (5, 5), as cut lines.
        private static readonly List<Vector2> s_square = new List<Vector2>
        {
            new Vector2(4, 4), new Vector2(6, 4), new Vector2(6, 4), new Vector2(6, 6),
            new Vector2(6, 6), new Vector2(4, 6), new Vector2(4, 6), new Vector2(4, 4)
        };

        [Fact]
        public void NearestFindsTheClosestLineEachWayBeyondItsFloor()
        {
            var dist = new float[8];
            // Eight directions 45 degrees apart: direction 0 meets a side 1 away and direction 1 a
            // corner √2 away, both within the limit of 3. With a limit of 0.9 nothing is reached.
            Assert.Equal(8, RibbonDesign.Nearest(s_square, new Vector2(5, 5), 3f, null, dist));
            Assert.Equal(1f, dist[0], 4);
            Assert.Equal((float)Math.Sqrt(2), dist[1], 4);
            Assert.Equal(0, RibbonDesign.Nearest(s_square, new Vector2(5, 5), 0.9f, null, dist));
            // A floor of 2 on every even direction discards their sides at distance 1, so only the
            // four diagonals count.
            Assert.Equal(4, RibbonDesign.Nearest(s_square, new Vector2(5, 5), 3f, new[] { 2f, 0, 2f, 0, 2f, 0, 2f, 0 }, dist));
        }

        [Fact]
        public void CentroidMovesTheMiddleToTheCentreOfWhatWasFound()
        {
            var dist = new float[8];
            RibbonDesign.Nearest(s_square, new Vector2(4.5f, 5.5f), 3f, null, dist);
            Vector2 c = RibbonDesign.Centroid(new Vector2(4.5f, 5.5f), dist);
            Assert.True((c - new Vector2(5, 5)).magnitude < 0.05f, c.ToString());
            // With only two directions found, the point stays where it is.
            Assert.Equal(new Vector2(1, 1).ToString(), RibbonDesign.Centroid(new Vector2(1, 1), new[] { 1f, 1f, 0, 0, 0, 0, 0, 0 }).ToString());
        }

        /// <summary>
        /// Builds a regular polygon with the given number of sides round mid, starting at +y and
        /// turning towards +x, and adds each side as its two endpoints.
        /// </summary>
        private static List<Vector2> Ring(Vector2 mid, float r, int sides)
        {
            var lines = new List<Vector2>();
            for (int i = 0; i < sides; i++)
            {
                double a = i * Math.PI * 2 / sides, b = (i + 1) * Math.PI * 2 / sides;
                lines.Add(mid + new Vector2((float)Math.Sin(a), (float)Math.Cos(a)) * r);
                lines.Add(mid + new Vector2((float)Math.Sin(b), (float)Math.Cos(b)) * r);
            }
            return lines;
        }

        [Fact]
        public void TrunkRingIsTheJoinedRingNearestTheCast()
        {
            // The cast point at the origin lies inside the 0.4 ring centred 0.2 away, not inside
            // the far ring of 2 or the tiny square, so that middle and radius come back. A
            // five-sided ring of radius 1 round the cast is not taken.
            List<Vector2> lines = Ring(new Vector2(10, 0), 2f, 12);
            lines.AddRange(Ring(new Vector2(0.2f, 0), 0.4f, 10));
            lines.AddRange(Ring(new Vector2(-3, 0), 0.1f, 4));
            Assert.True(RibbonDesign.TrunkRing(lines, Vector2.zero, out Vector2 mid, out float radius));
            Assert.Equal(0.2f, mid.x, 3);
            Assert.Equal(0.4f, radius, 2);
            Assert.False(RibbonDesign.TrunkRing(Ring(Vector2.zero, 1f, 5), Vector2.zero, out _, out _));
        }

        [Fact]
        public void BuildWindsEveryFaceWithItsNormals()
        {
            RibbonShape shape = RibbonDesign.Build(RibbonDesign.Round(0.3f), 45f);
            Assert.True(shape.T.Count > 0 && shape.T.Count % 3 == 0);
            for (int i = 0; i < shape.T.Count; i += 3)
            {
                int a = shape.T[i], b = shape.T[i + 1], c = shape.T[i + 2];
                Vector3 face = Vector3.Cross(shape.V[b] - shape.V[a], shape.V[c] - shape.V[a]);
                // Each face's winding must agree with the summed normals of its corners, so no
                // face is wound against its shading.
                Assert.True(Vector3.Dot(face, shape.N[a] + shape.N[b] + shape.N[c]) >= 0f);
            }
            // The vertex farthest from the vertical axis is taken as the knot. Its bearing from +z
            // towards +x must stay near the 45 degrees passed to Build.
            Vector3 knot = shape.V.OrderBy(v => v.x * v.x + v.z * v.z).Last();
            Assert.InRange(Math.Atan2(knot.x, knot.z) * 180 / Math.PI, 30, 60);
        }
    }
}
