using System;
using System.Collections.Generic;
using UnityEngine;

namespace TreeRibbons
{
	/// Pure geometry for the ribbon tied around a tree. No game references.
	///
	/// The cloth is one thin cross section that follows the bark.
	internal static class RibbonDesign
	{
		/// Where the knot is tied. Chest height is the real constant; the clamp only
		/// applies to something too short to reach it.
		internal const float ChestHeight = 1.3f;

		/// How wide the cloth is, and how thick.
		internal const float BandWidth = 0.05f;
		internal const float ClothThickness = 0.003f;

		/// How far a hanging end reaches.
		internal const float EndLength = 0.20f;

		/// Where the outline ends on either side.
		internal const float MinRadius = 0.015f;
		internal const float MaxRadius = 15f;

		/// Angles around the trunk.
		internal const int Bins = 64;

		/// The chest height, scaled down for anything shorter than about 2.4
		/// metres. The clamp keeps it off the ground either way.
		internal static float TieHeight(float height)
		{
			if (!(height > 0f)) return ChestHeight;
			// NaN, zero and negative heights all fail height > 0 and fall back to chest height.
			// For example, 2 m gives 1.1, 3 m gives 1.3 (the cap), and 0.01 m gives 0.0055, which
			// is lifted to 0.03.
			return Mathf.Clamp(Mathf.Min(ChestHeight, height * 0.55f), 0.03f, ChestHeight);
		}

		/// The cloth is uniform in texture space, so it is the same on every tree.
		/// Kept so call sites are unchanged.
		internal static float Width(float radius) { return BandWidth; }
		internal static float Thickness(float radius) { return ClothThickness; }

		internal static float TailLength(float radius) { return EndLength; }

		/// The radius cap scales with the tree for scales between 1 and 1000, so the
		/// outline can be clamped into the scaled range at attach time.
		internal static float MaxRadiusFor(float scale)
		{
			// A scale of 2 gives 30. A scale of exactly 1 or exactly 1000 keeps the plain 15.
			return scale > 1f && scale < 1000f ? MaxRadius * scale : MaxRadius;
		}

		/// Among casts with at least six hits, or as many as the best one has, the one
		/// with the widest radius. Returns -1 when nothing is on the trunk.
		internal static int PickTrunk(IList<int> hits, IList<float> radii)
		{
			// For hits {3, 8, 7}, max is 8 and need is 6, so the wider of the last two wins. For
			// hits {2, 4}, need drops to 4 and only the second qualifies.
			int max = 0;
			for (var i = 0; i < hits.Count; i++) max = Math.Max(max, hits[i]);
			if (max == 0) return -1;
			int need = max >= 6 ? 6 : max;
			int best = -1;
			for (var i = 0; i < hits.Count; i++)
				if (hits[i] >= need && (best < 0 || radii[i] > radii[best])) best = i;
			return best;
		}

		private static Vector3 Out(float rad)
		{
			return new Vector3((float)Math.Sin(rad), 0f, (float)Math.Cos(rad));
		}

		internal static float[] Round(float radius)
		{
			var r = new float[Bins];
			for (var i = 0; i < Bins; i++) r[i] = radius;
			return r;
		}

		/// The bin holding an outward direction, rounded to the nearest, so a ray cast
		/// out along (sin(md), 0, cos(md)) is stored in the bin of that angle.
		internal static int BinOf(float dx, float dz)
		{
			float a = (float)Math.Atan2(dx, dz);
			if (a < 0f) a += Mathf.PI * 2f;
			// Atan2(dx, dz) uses the same sin/cos order as Out, so a direction and its bin agree.
			// An angle just under 2π rounds up to Bins, and % wraps it back to 0. For example, (1,
			// 0) gives π/2, which is bin 16 of 64.
			return (int)Math.Round(a / (Mathf.PI * 2f) * Bins) % Bins;
		}

		/// Linear between neighbouring bins, wrapping at the end.
		internal static float RadiusAt(float[] outline, float ang)
		{
			float f = ang / (Mathf.PI * 2f) * Bins;
			// This brings negative or over-long angles back into [0, Bins). For example, f = -1
			// becomes 63.
			f -= (float)Math.Floor(f / Bins) * Bins;
			// % Bins guards against f landing exactly on Bins after float rounding.
			int lo = (int)Math.Floor(f) % Bins;
			int hi = (lo + 1) % Bins;
			float t = f - (float)Math.Floor(f);
			return outline[lo] * (1f - t) + outline[hi] * t;
		}

		/// A max over each angle and its two neighbours, then the 1-2-1 angular smooth,
		/// never going inside the outline itself.
		internal static float[] Smooth(float[] outline)
		{
			int bins = outline.Length;
			var sharp = new float[bins];
			for (var a = 0; a < bins; a++)
				sharp[a] = Math.Max(outline[a], Math.Max(outline[(a + bins - 1) % bins], outline[(a + 1) % bins]));

			var smooth = new float[bins];
			for (var a = 0; a < bins; a++)
			{
				float reach = (sharp[(a + bins - 1) % bins] + 2f * sharp[a] + sharp[(a + 1) % bins]) * 0.25f;
				// The final Max keeps every bin at or outside the measured bark.
				smooth[a] = Math.Max(outline[a], reach);
			}
			return smooth;
		}

		internal static RibbonShape Build(float radius, float knotDegrees)
		{
			return Build(Round(radius), knotDegrees);
		}

		internal static RibbonShape Build(float[] outline, float knotDegrees)
		{
			return Build(outline, knotDegrees, MaxRadius);
		}

		internal static RibbonShape Build(float[] outline, float knotDegrees, float maxRadius)
		{
			var s = new RibbonShape();
			// Just above its own outline, so the cloth clips where the bark does.
			var band = new float[outline.Length];
			for (var i = 0; i < band.Length; i++)
				band[i] = Mathf.Clamp(outline[i], MinRadius, Math.Max(MinRadius, maxRadius)) + ClothThickness;

			float width = BandWidth;
			float thick = ClothThickness;
			float knot = knotDegrees * Mathf.Deg2Rad;
			Band(s, band, width, thick, knot);

			var d = Out(knot);
			var up = Vector3.up;
			var side = Vector3.Cross(up, d);

			float knotZ = width * 0.62f;
			float knotX = width * 0.56f;
			float knotY = Mathf.Max(thick * 2.5f, width * 0.30f);
			float R = RadiusAt(band, knot) + knotY;
			var center = d * R;

			Knot(s, center, side, up, d, knotZ, knotX, knotY);

			// EndLength is used here as a plain factor on the knot depth, not as a length.
			var start = center - up * (knotX * 0.30f) + d * (knotY * EndLength);
			Tail(s, start, side, up, d, -1f, EndLength, width * 0.75f, thick, knotY);
			Tail(s, start, side, up, d, 1f, EndLength * 0.85f, width * 0.75f, thick, knotY);
			return s;
		}

		/// Width tracks the bark, so the cloth runs tight to the trunk instead of leaving a
		/// gap between the two. A gentle vertical wave is added on top so the band is not
		/// perfectly level.
		private static void Band(RibbonShape s, float[] outline, float w, float t, float knot)
		{
			float trunkMax = 0f;
			foreach (var v in outline) trunkMax = Math.Max(trunkMax, v);
			// Denser where the trunk is wider, so the many-sided waviness there stays smooth.
			int n = Mathf.Clamp((int)Math.Round(trunkMax * 80f), Bins, 256);
			int[] prev = null;
			float U = 0f;
			Vector3 prevM = Vector3.zero;

			// i runs to n inclusive, so the last ring repeats angle 0 with U carried on past the
			// wrap and the texture has no jump at the seam.
			for (var i = 0; i <= n; i++)
			{
				float a = (float)i / n * Mathf.PI * 2f;
				var radial = Out(a);
				float r = RadiusAt(outline, a);

				float irr = w * 0.08f * (float)Math.Sin(a * 2f + knot);
				// The inner face sits on the outline, the outer face t beyond it along
				// the same radial.
				var m = radial * r;
				var v = radial * (r + t);

				// U grows by arc length over twice the width, and V spans the width. One texture
				// repeat therefore covers a piece twice as long as it is wide.
				if (i > 0) U += (v - prevM).magnitude / (w * 2f);
				prevM = v;

				var bBot = Vector3.up * (irr - w * 0.5f);
				var bTop = Vector3.up * (irr + w * 0.5f);
				// There are four vertex pairs (outer, inner, top, bottom), each with its own
				// normal so the edges stay hard. Pair f is at indices 2f and 2f+1.
				var cur = new[]
				{
					s.Add(v + bBot, radial, new Vector2(U, 0f)),
					s.Add(v + bTop, radial, new Vector2(U, 1f)),
					s.Add(m + bBot, -radial, new Vector2(U, 0f)),
					s.Add(m + bTop, -radial, new Vector2(U, 1f)),

					s.Add(m + bTop, Vector3.up, new Vector2(U, 1f)),
					s.Add(v + bTop, Vector3.up, new Vector2(U, 1f)),
					s.Add(m + bBot, Vector3.down, new Vector2(U, 0f)),
					s.Add(v + bBot, Vector3.down, new Vector2(U, 0f))
				};
				if (prev != null)
				{
					// Skipping a face hands the whole band to the trunk and leaves
					// a pale end where the faces parted.
					for (var f = 0; f < 4; f++)
						s.Quad(prev[f * 2], prev[f * 2 + 1], cur[f * 2 + 1], cur[f * 2]);
				}
				prev = cur;
			}
		}

		private static void Knot(RibbonShape s, Vector3 center, Vector3 side, Vector3 up,
			Vector3 o, float a, float b, float c)
		{
			int start = s.V.Count;
			// Slices run in latitude from -π/2 to π/2 and rings run in longitude. The extra vertex
			// per row duplicates the seam so UVs reach 1.
			int slices = 7, rings = 12;
			for (var i = 0; i <= slices; i++)
			{
				float v = -Mathf.PI * 0.5f + i / (float)slices * Mathf.PI;
				float cv = (float)Math.Cos(v), sv = (float)Math.Sin(v);
				for (var j = 0; j <= rings; j++)
				{
					float u = j / (float)rings * Mathf.PI * 2f;
					float cu = (float)Math.Cos(u), su = (float)Math.Sin(u);
					float bx = cv * cu, by = cv * su;
					var pos = center + side * (a * bx) + up * (b * sv) + o * (c * by);
					var n = (side * (bx / a) + up * (sv / b) + o * (by / c)).normalized;
					// The normal only collapses when a radius is zero; it then falls back to
					// straight up or down.
					if (n.sqrMagnitude < 0.5f) n = sv >= 0f ? up : -up;
					s.Add(pos, n, new Vector2(j / (float)rings, i / (float)slices));
				}
			}
			for (var i = 0; i < slices; i++)
				for (var j = 0; j < rings; j++)
				{
					int p0 = start + i * (rings + 1) + j;
					// Each row holds rings + 1 vertices, so the next row starts that far on.
					s.Quad(p0, p0 + 1, p0 + (rings + 1) + 1, p0 + (rings + 1));
				}
		}

		/// The end hangs away from the trunk rather than hugging it, and is cut along its
		/// own length instead of stopping flat. Two ribbons hang at different angles.
		private static void Tail(RibbonShape s, Vector3 start, Vector3 side, Vector3 up,
			Vector3 o, float dir, float length, float width, float t, float knot)
		{
			int pts = 6;
			var path = new Vector3[pts];
			for (var p = 0; p <= pts - 1; p++)
			{
				float f = p / (float)(pts - 1);
				path[p] = start
					- up * (length * f)
					+ side * (dir * (length * 0.24f * f + width * EndLength))
					+ o * (knot * 0.25f + length * 0.12f * f * f);
			}

			int[] prevFront = null, prevBack = null;
			Vector3 prevTangent = -up, prevO = o, prevSide = side;
			for (var p = 0; p <= pts - 1; p++)
			{
				// The last point has no next point, so it reuses the previous segment's direction.
				var seg = (p < pts - 1 ? path[p + 1] - path[p] : path[p] - path[p - 1]).normalized;
				// This removes the part of o along the segment, so the cloth normal stays square
				// to the tail as it bends.
				var no = (o - seg * Vector3.Dot(o, seg)).normalized;
				var cutSide = Vector3.Cross(seg, no).normalized;
				float hw = width * (1f - 0.1f * p / (pts - 1)) * 0.5f;
				var tip = path[p];
				// Only the centre vertex is pulled back at the tip, which sinks the middle of the
				// end into a notch.
				if (p == pts - 1) tip = tip - seg * (width * 0.45f);

				// This uses the same U scale as the band, so the weave matches across the knot.
				float uu = p / (float)(pts - 1) * length / (width * 2f);
				var le = path[p] - cutSide * hw;
				var ce = tip;
				var re = path[p] + cutSide * hw;

				var front = new[]
				{
					s.Add(le + no * (t * 0.5f), no, new Vector2(uu, 0f)),
					s.Add(ce + no * (t * 0.5f), no, new Vector2(uu, 0.5f)),
					s.Add(re + no * (t * 0.5f), no, new Vector2(uu, 1f))
				};
				var back = new[]
				{
					s.Add(le - no * (t * 0.5f), -no, new Vector2(uu, 0f)),
					s.Add(ce - no * (t * 0.5f), -no, new Vector2(uu, 0.5f)),
					s.Add(re - no * (t * 0.5f), -no, new Vector2(uu, 1f))
				};
				if (prevFront != null)
				{
					s.Quad(prevFront[0], prevFront[1], front[1], front[0]);
					s.Quad(prevFront[1], prevFront[2], front[2], front[1]);
					s.Quad(prevBack[0], prevBack[1], back[1], back[0]);
					s.Quad(prevBack[1], prevBack[2], back[2], back[1]);

					// Without these the trunk shows through the sides of the cloth.
					Edge(s, path[p - 1] - prevSide * (width * (1f - 0.1f * (p - 1) / (pts - 1)) * 0.5f), le, prevO, no, t, -cutSide);
					Edge(s, path[p - 1] + prevSide * (width * (1f - 0.1f * (p - 1) / (pts - 1)) * 0.5f), re, prevO, no, t, cutSide);
				}
				prevFront = front;
				prevBack = back;
				prevTangent = seg;
				prevO = no;
				prevSide = cutSide;
			}

			// The tip is cut into a notch: two edges meeting at a point set back along
			// the last segment.
			var notch = path[pts - 1] - prevTangent * (width * 0.45f);
			float half = width * 0.9f * 0.5f;
			var leftC = path[pts - 1] - prevSide * half;
			var rightC = path[pts - 1] + prevSide * half;
			CutEdge(s, leftC, notch, prevO, t, prevTangent);
			CutEdge(s, notch, rightC, prevO, t, prevTangent);
		}

		private static void Edge(RibbonShape s, Vector3 a, Vector3 b,
			Vector3 na, Vector3 nb, float t, Vector3 outward)
		{
			int p0 = s.Add(a + na * (t * 0.5f), outward, Vector2.zero);
			int p1 = s.Add(a - na * (t * 0.5f), outward, Vector2.zero);
			int p2 = s.Add(b - nb * (t * 0.5f), outward, Vector2.zero);
			int p3 = s.Add(b + nb * (t * 0.5f), outward, Vector2.zero);
			s.Quad(p0, p1, p2, p3);
		}

		private static void CutEdge(RibbonShape s, Vector3 a, Vector3 b, Vector3 n,
			float t, Vector3 along)
		{
			// The edge runs perpendicular to the cut, so its face normal comes from the cut
			// direction crossed with the cloth's own normal. Using the radial normal here
			// tilted the pair off-perpendicular and let the trunk through.
			var dir = b - a;
			var outward = Vector3.Cross(n, dir).normalized;
			// The side normal is flipped so that it points down the tail, the way the tip faces.
			if (Vector3.Dot(outward, along) < 0f) outward = -outward;

			int p0 = s.Add(a + n * (t * 0.5f), outward, Vector2.zero);
			int p1 = s.Add(a - n * (t * 0.5f), outward, Vector2.zero);
			int p2 = s.Add(b - n * (t * 0.5f), outward, Vector2.zero);
			int p3 = s.Add(b + n * (t * 0.5f), outward, Vector2.zero);
			s.Quad(p0, p1, p2, p3);
		}

		/// Where the cast ring sits: the mean of the hit points, with the radius of the
		/// farthest of them from it in the horizontal plane.
		internal static bool Circle(IList<Vector3> points, out Vector3 center, out float radius)
		{
			center = Vector3.zero;
			radius = 0f;
			// Fewer than three points cannot define a ring, so the outs stay zero.
			if (points == null || points.Count < 3) return false;

			float sx = 0f, sy = 0f, sz = 0f;
			foreach (var v in points) { sx += v.x; sy += v.y; sz += v.z; }
			center = new Vector3(sx / points.Count, sy / points.Count, sz / points.Count);

			foreach (var v in points)
			{
				float dx = v.x - center.x, dz = v.z - center.z;
				radius = Mathf.Max(radius, (float)Math.Sqrt(dx * dx + dz * dz));
			}
			return radius > 0.001f;
		}

		/// The segment where a horizontal plane at y cuts a triangle, or nothing at all.
		/// A cut that degenerates to a point is dropped.
		internal static bool Cut(Vector3 a, Vector3 b, Vector3 c, float y, out Vector2 p, out Vector2 q)
		{
			q = p = Vector2.zero;
			int n = 0;
			Edge(a, b, y, ref n, ref p, ref q);
			Edge(b, c, y, ref n, ref p, ref q);
			Edge(c, a, y, ref n, ref p, ref q);
			// A vertex lying exactly on y counts as below it, because of the strict >. Touching a
			// plane at a corner therefore yields at most one point and is rejected.
			return n == 2 && (p - q).sqrMagnitude > 1e-12f;
		}

		private static void Edge(Vector3 u, Vector3 v, float y, ref int n, ref Vector2 p, ref Vector2 q)
		{
			bool ua = u.y > y, vb = v.y > y;
			if (ua == vb || n >= 2) return;
			// ua differs from vb here, so v.y never equals u.y and the divide is defined.
			float t = (y - u.y) / (v.y - u.y);
			var h = new Vector2(u.x + (v.x - u.x) * t, u.z + (v.z - u.z) * t);
			if (n == 0) p = h; else q = h;
			n++;
		}

		/// For each angle bin, the distance from mid to the nearest segment a ray crosses
		/// within limit and beyond that bin's floor; 0 where none is hit. Returns how many
		/// bins were hit.
		internal static int Nearest(IList<Vector2> lines, Vector2 mid, float limit, float[] floor, float[] dist)
		{
			int hit = 0;
			for (var i = 0; i < dist.Length; i++)
			{
				// Bin i points along (sin, cos), the same convention as Out and BinOf.
				double t = i * Math.PI * 2f / dist.Length;
				float dx = (float)Math.Sin(t), dz = (float)Math.Cos(t);
				float best = float.MaxValue;
				for (var e = 0; e + 1 < lines.Count; e += 2)
				{
					float ax = lines[e].x - mid.x, az = lines[e].y - mid.y;
					float bx = lines[e + 1].x - lines[e].x, bz = lines[e + 1].y - lines[e].y;
					float den = dx * bz - dz * bx;
					if (Math.Abs(den) < 1e-9f) continue;
					// tt is the distance along the unit ray, and uu is the fraction along the
					// segment. Both come from 2D cross products over den.
					float tt = (ax * bz - az * bx) / den;
					float uu = (ax * dz - az * dx) / den;
					// Hits within 1 mm of mid are ignored, so a segment passing through the origin
					// does not count.
					if (uu < 0f || uu > 1f || tt <= 1e-3f || tt > limit) continue;
					if (floor != null && tt <= floor[i]) continue;
					if (tt < best) best = tt;
				}
				dist[i] = best < float.MaxValue ? best : 0f;
				if (dist[i] > 0f) hit++;
			}
			return hit;
		}

		internal static Vector2 Centroid(Vector2 mid, float[] dist)
		{
			var pts = new List<Vector2>();
			for (int i = 0; i < dist.Length; i++)
			{
				if (dist[i] <= 0) continue;
				double t = i * Math.PI * 2f / dist.Length;
				pts.Add(new Vector2((float)Math.Sin(t) * dist[i], (float)Math.Cos(t) * dist[i]));
			}
			// With fewer than three hits there is no polygon, so mid itself is returned.
			if (pts.Count < 3) return mid;

			double area = 0, cx = 0, cz = 0;
			for (var i = 0; i < pts.Count; i++)
			{
				var a = pts[i]; var b = pts[(i + 1) % pts.Count];
				// This is the shoelace formula over the hits in bin order. area is twice the
				// polygon area, so the centroid divides by 3·area rather than 6A. The centroid is
				// taken relative to mid and then shifted back.
				double cross = (double)a.x * b.y - (double)b.x * a.y;
				area += cross;
				cx += (a.x + b.x) * cross;
				cz += (a.y + b.y) * cross;
			}
			if (Math.Abs(area) < 1e-9) return mid;
			return new Vector2(mid.x + (float)(cx / (3 * area)), mid.y + (float)(cz / (3 * area)));
		}

		/// The trunk's ring, read as a whole rather than one ray at a time. Segments whose
		/// ends lie within 2 cm of each other are joined into sets; of the sets with at
		/// least six segments, the one whose length-weighted middle lies nearest the cast
		/// is the ring, and its radius reaches the farthest end from that middle.
		internal static bool TrunkRing(IList<Vector2> lines, Vector2 near,
			out Vector2 middle, out float radius)
		{
			middle = near;
			radius = 0f;
			int count = lines == null ? 0 : lines.Count / 2;
			// The join below compares every pair of segments, so the cap bounds it. 800 segments
			// means about 320,000 pairs.
			if (count < 6 || count > 800) return false;

			var parent = new int[count];
			for (var i = 0; i < count; i++) parent[i] = i;

			for (var i = 0; i < count; i++)
			for (var e = i + 1; e < count; e++)
			{
				// 4e-4 is 0.02 squared, so ends within 2 cm link two segments. Any of the four end
				// pairings is enough.
				if ((lines[2 * i] - lines[2 * e]).sqrMagnitude > 4e-4f
					&& (lines[2 * i] - lines[2 * e + 1]).sqrMagnitude > 4e-4f
					&& (lines[2 * i + 1] - lines[2 * e]).sqrMagnitude > 4e-4f
					&& (lines[2 * i + 1] - lines[2 * e + 1]).sqrMagnitude > 4e-4f) continue;
				int a = Root(parent, i), b = Root(parent, e);
				// Unions go through Root, which halves paths, so later lookups stay short.
				if (a != b) parent[a] = b;
			}

			var sets = new Dictionary<int, List<int>>();
			for (var i = 0; i < count; i++)
			{
				int root = Root(parent, i);
				List<int> set;
				if (!sets.TryGetValue(root, out set)) sets[root] = set = new List<int>();
				set.Add(i);
			}

			// The connected set whose middle sits closest to the cast is the ring.
			float miss = float.MaxValue;
			foreach (var set in sets.Values)
			{
				// Sets with fewer than six segments are skipped even when nothing larger exists,
				// and the method then returns false.
				if (set.Count < 6) continue;
				double length = 0, sumX = 0, sumZ = 0;
				foreach (var i in set)
				{
					var a = lines[2 * i]; var b = lines[2 * i + 1];
					double l = (b - a).magnitude;
					length += l;
					// Sums are taken relative to near and in double, to keep precision at large
					// world coordinates.
					sumX += (a.x - near.x + b.x - near.x) * 0.5 * l;
					sumZ += (a.y - near.y + b.y - near.y) * 0.5 * l;
				}
				if (length <= 0) continue;
				var ring = new Vector2((float)(near.x + sumX / length), (float)(near.y + sumZ / length));
				float d = (ring - near).magnitude;
				// A tie keeps the set found first, which depends on dictionary order.
				if (d >= miss) continue;
				miss = d;
				middle = ring;
				radius = 0f;
				foreach (var i in set)
					radius = Math.Max(radius, Math.Max((lines[2 * i] - ring).magnitude, (lines[2 * i + 1] - ring).magnitude));
			}
			return miss < float.MaxValue;
		}

		private static int Root(int[] parent, int i)
		{
			// Path halving points each visited node at its grandparent while walking.
			while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
			return i;
		}

		/// Woven cloth: a diagonal weave of alternating pixel pairs over a deliberately
		/// mottled ground so the glancing light has something to land on. The mottle
		/// uses a fixed seed, so every tree ties the same cloth.
		internal static Color32[] ClothPixels(int n)
		{
			var p = new Color32[n * n];
			// The fixed seed and row-major order give the same mottle for a given n.
			var rng = new System.Random(7);
			for (var y = 0; y < n; y++)
				for (var x = 0; x < n; x++)
				{
					float weave = (x + y) % 4 < 2 ? 1.06f : 0.93f;
					weave *= 0.96f + (float)rng.NextDouble() * 0.08f;
					// Darker along both edges, with one lighter thread just inside.
					int edge = Math.Min(y, n - 1 - y);
					// Rows run across the band width, because V spans the width. Rows 0–2 and the
					// last three are darkened, and row 5 from either edge is lightened.
					if (edge < 3) weave *= 0.72f; else if (edge == 5) weave *= 1.22f;
					float r = 0.70f * weave;
					float g = 0.075f * weave;
					float b = 0.060f * weave;
					p[y * n + x] = new Color32(To(r), To(g), To(b), 255);
				}
			return p;
		}

		private static byte To(float v) { return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255); }

		/// A red ribbon and bow on transparency, drawn onto a square in code: a ring for
		/// the bow with its upper part lit, two tails angled away from the middle, and the
		/// knot drawn last on top. Dark outlines keep it readable at icon size.
		internal static Color32[] IconPixels(int n)
		{
			var p = new Color32[n * n];
			var clear = new Color32(0, 0, 0, 0);
			var shade = new Color32(60, 14, 12, 255);
			var red = new Color32(196, 36, 30, 255);
			var lit = new Color32(232, 86, 70, 255);

			float half = n * 0.5f;
			for (var y = 0; y < n; y++)
				for (var x = 0; x < n; x++)
				{
					// Pixel centres are mapped into [-0.5, 0.5) on both axes, so the shapes scale
					// with n.
					float px = (x + 0.5f - half) / n, py = (y + 0.5f - half) / n;
					var c = clear;

					// The bow's ring, lit along its upper part.
					float kx = px / 0.34f, ky = (py - 0.12f) / 0.24f;
					float kd = (float)Math.Sqrt(kx * kx + ky * ky);
					if (kd > 0.62f && kd < 1.0f)
						c = kd > 0.92f || kd < 0.70f ? shade : (py > 0.18f ? lit : red);

					// Two tails hanging from the middle, angled away from it, with a
					// dark outline along their sides and ends.
					foreach (int side in new[] { -1, 1 })
					{
						// tlen grows downward from just above the centre, and the tails stop at
						// 0.44.
						float tlen = -py + 0.02f;
						if (tlen < 0f || tlen > 0.44f) continue;
						float center = side * (0.030f + tlen * 0.42f);
						float tailHalf = 0.065f;
						// Near the tail's centre line the bottom is raised, which cuts a V notch
						// into the end.
						float bottom = Math.Abs(px - center) < tailHalf * 0.6f ? 0.44f - (tailHalf * 0.6f - Math.Abs(px - center)) * 0.7f : 0.44f;
						if (tlen > bottom) continue;
						float d = Math.Abs(px - center);
						if (d >= tailHalf) continue;
						c = d > tailHalf - 0.018f || tlen > bottom - 0.018f ? shade : red;
					}

					// The knot, drawn last so it sits over the rest.
					float u = px / 0.09f, v = py / 0.075f;
					float d2 = u * u + v * v;
					if (d2 < 1.0f)
						c = d2 > 0.70f ? shade : lit;

					p[y * n + x] = c;
				}
			return p;
		}
	}
}
