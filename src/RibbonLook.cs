using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TreeRibbons
{
    /// \brief The ribbon's look: fits it to the tree and gives it its own mesh and cloth. The cloth copies a wooden piece's
    /// material, or the bark's own swaying material when the ribbon rides on the bark.
    internal static class RibbonLook
    {
        // The cloth: one material for every ribbon, made on first use.
        private static Material s_material;
        private static bool s_noMaterial;
        internal const float OddWidth = 8f; // a ribbon fit wider than this says so

        /// \brief One fitted tree: the ribbon's middle, its outline's radius at 64 directions (m), whether it is fitted
        /// to the tree at all, whether to its model and on which part, and the tree's own top.
        internal sealed class Fit { internal Vector3 Center; internal float[] Outline; internal bool Measured; internal bool FromModel; internal float Top; internal MeshRenderer Bark; }
        /// \brief Returns the decorated tree as a child of it (nothing saved), or nothing when no fit was made.
        internal static GameObject Make(GameObject tree, float knotDegrees, float height, bool anyway, bool preview, out Fit fit)
        {
            fit = null;
            if (tree == null) return null;
            fit = Measure(tree, height);
            // With anyway set, an unmeasured fit is still drawn, as the small round ring that
            // Measure starts from.
            if (!fit.Measured && !anyway) return null;
            Material barkSway = null;
            Transform above = null;
            // A missing setting counts as on, so the ribbon sways with the tree unless the option
            // is there and switched off.
            if (TreeRibbonsPlugin.SwayWithTree == null || TreeRibbonsPlugin.SwayWithTree.Value)
            {
                // The ribbon jiggles with the tree with stuff from the tree
                if (fit.FromModel && fit.Bark != null)
                {
                    // Swaying is tried only when the fit came from the model and named a bark
                    // part; a fit from a collider alone always rides fixed.
                    barkSway = SwayMaterial(BarkMaterial(fit.Bark));
                    // The ribbon goes under the bark's part only when a swaying cloth was made,
                    // because only that material moves its points with the wind.
                    if (barkSway != null) above = fit.Bark.transform;
                }
            }
            Material cloth = barkSway ?? Material();
            if (cloth == null) return null;
            // The shape is built around the origin, relative to fit.Center; Into or the ribbon's
            // own position later places it in the world.
            RibbonShape shape = RibbonDesign.Build(fit.Outline, knotDegrees, MaxRadiusOf(tree));
            // This runs before ToMesh, so the mesh's points and bounds are already in the part's
            // local space.
            if (above != null) Into(shape, fit.Center, above);
            Mesh mesh = ToMesh(shape);
            GameObject ribbon = new GameObject(preview ? "sylero_tree_ribbon_preview" : "sylero_tree_ribbon");
            if (above != null)
            {
                // Under the bark's own part, so the game's wind moves it too
                ribbon.layer = above.gameObject.layer;
                // SetParent with false keeps the local values that are set next, so the ribbon
                // takes the part's frame exactly and its points, already moved into that frame,
                // land where they were measured.
                ribbon.transform.SetParent(above, false);
                ribbon.transform.localPosition = Vector3.zero;
                ribbon.transform.localRotation = Quaternion.identity;
                ribbon.transform.localScale = Vector3.one;
                // The wind moves the drawn points away from the mesh: a bit of slack so the ribbon isn't culled early
                Bounds box = mesh.bounds;
                Vector3 ls = above.lossyScale;
                // The part's average scale turns world metres into its local units. For example,
                // at scale 0.5, s is 0.5 and the box grows by 4 local units, which is 2 m of world
                // size, or 1 m on each side. The floor keeps a zero scale from dividing by zero.
                float s = Mathf.Max(0.0001f, (Mathf.Abs(ls.x) + Mathf.Abs(ls.y) + Mathf.Abs(ls.z)) / 3f);
                box.Expand(2f / s);
                mesh.bounds = box;
            }
            else
            {
                // Nothing framed the middle, so no part was borrowed: the ribbon rides where it was measured
                ribbon.layer = tree.layer;
                // The shape is relative to the centre, so placing the object at fit.Center with no
                // rotation or scale puts each point where it was fitted.
                ribbon.transform.SetPositionAndRotation(fit.Center, Quaternion.identity);
                ribbon.transform.localScale = Vector3.one;
            }
            ribbon.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = ribbon.AddComponent<MeshRenderer>();
            mr.sharedMaterial = cloth;
            mr.shadowCastingMode = preview ? ShadowCastingMode.Off : ShadowCastingMode.On;
            mr.receiveShadows = true;
            ribbon.AddComponent<OwnedMesh>().Mesh = mesh;
            return ribbon;
        }
        /// \brief Carries the ribbon, built around center, into the part's local space where the game's wind works,
        /// the normals turned through the transpose of the part's matrix.
        private static void Into(RibbonShape shape, Vector3 center, Transform under)
        {
            Matrix4x4 toPart = under.worldToLocalMatrix;
            // Normals going from world to local need the inverse transpose of worldToLocal, which
            // is the plain transpose of localToWorld. This keeps them right under an uneven scale.
            Matrix4x4 normalTurn = under.localToWorldMatrix.transpose;
            // Points are offset by the centre first, because the shape is centre-relative, and are
            // then taken from world space into the part's space.
            for (int v = 0; v < shape.V.Count; v++) shape.V[v] = toPart.MultiplyPoint3x4(center + shape.V[v]);
            for (int v = 0; v < shape.N.Count; v++)
            {
                Vector3 n = normalTurn.MultiplyVector(shape.N[v]);
                // A normal squashed to nothing by a zero scale becomes up rather than NaN.
                shape.N[v] = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
            }
        }
        /// \brief The ribbon's mesh from its shape.
        private static Mesh ToMesh(RibbonShape shape)
        {
            Mesh mesh = new Mesh();
            mesh.name = "sylero_tree_ribbon";
            mesh.SetVertices(shape.V);
            mesh.SetNormals(shape.N);
            mesh.SetUVs(0, shape.UV);
            mesh.SetTriangles(shape.T, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
        /// \brief The first of the part's materials that isn't leaves, needles and the like; the materials are only read.
        private static Material BarkMaterial(MeshRenderer r)
        {
            if (r == null) return null;
            foreach (Material m in r.sharedMaterials)
            {
                if (m == null) continue;
                string n = m.name.ToLowerInvariant();
                bool bark = true;
                foreach (string not in s_notBark) if (n.Contains(not)) { bark = false; break; }
                if (bark) return m;
            }
            return null;
        }
        /// \brief One ribbon cloth per swaying bark material: a copy of the bark's material carrying the ribbon's texture,
        /// or nothing when the bark doesn't sway.
        internal static Material SwayMaterial(Material bark)
        {
            // Only bark whose shader has _SwayDistance sways. Other bark gives null, and the
            // caller then uses the plain cloth.
            if (bark == null || bark.shader == null || !bark.HasProperty("_SwayDistance")) return null;
            // A cached null also returns here, so a bark material that failed once is not tried
            // again.
            if (s_sway.TryGetValue(bark, out var made)) return made;
            Material cloth = Material();
            if (cloth == null) return null;
            try
            {
                Material m = new Material(bark);
                m.name = "sylero_tree_ribbon_cloth_sway";
                m.mainTexture = cloth.mainTexture;
                m.mainTextureScale = Vector2.one;
                m.mainTextureOffset = Vector2.zero;
                if (m.HasProperty("_Color")) m.color = Color.white;
                // The bark's own maps would show through the ribbon texture, so they are cleared,
                // along with moss and emission below.
                foreach (string p in new [] { "_BumpMap", "_MetalTex", "_EmissiveTex" })
                    if (m.HasProperty(p)) m.SetTexture(p, null);
                if (m.HasProperty("_MossAlpha")) m.SetFloat("_MossAlpha", 0f);
                if (m.HasProperty("_MossBlend")) m.SetFloat("_MossBlend", 0f);
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                // Bounded by where the bark materials come from: a handful serve the whole world.
                if (s_sway.Count > 64) s_sway.Clear();
                s_sway[bark] = m;
                if (s_swayLogged.Count < 16 && s_swayLogged.Add(bark.name))
                    FileLog.Info(TreeRibbonsPlugin.Log, "Ribbons on " + bark.name + " sway with it (" + bark.shader.name + ").");
                return m;
            }
            catch (Exception e)
            {
                TreeRibbonsPlugin.Log.LogDebug("A swaying ribbon cloth couldn't be made: " + e.Message);
                // Null is stored on purpose, so the failure is remembered and later ribbons on
                // this bark skip straight to the plain cloth.
                s_sway[bark] = null;
                return null;
            }
        }
        /// \brief Usable colliders of the tree (not triggers, not viewblock), the top of all its colliders
        /// (of its renderers when none is usable), and how far the usable ones reach.
        private static List<Collider> Solid(GameObject tree, out float top, out float reach)
        {
            List<Collider> keep = new List<Collider>();
            top = float.NegativeInfinity;
            // The reach is at least 0.5 m, so Trace always starts its rays some way outside the
            // middle.
            reach = 0.5f;
            foreach (Collider c in tree.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                var b = c.bounds;
                // The top is taken before the viewblock skip, so viewblock colliders still count
                // toward the tree's height even though they are never measured.
                top = Mathf.Max(top, b.max.y);
                if (IsViewBlock(c.gameObject)) continue;
                keep.Add(c);
                reach = Mathf.Max(reach, Mathf.Max(b.extents.x, b.extents.z));
            }
            // The renderers are consulted only when no collider is usable. If none exists either,
            // the top stays at negative infinity and Measure falls back to fixed heights.
            if (keep.Count == 0)
            {
                // No usable colliders: the top comes from the renderers
                foreach (Renderer r in tree.GetComponentsInChildren<Renderer>())
                    if (r != null && (r is MeshRenderer || r is SkinnedMeshRenderer))
                        top = Mathf.Max(top, r.bounds.max.y);
            }
            return keep;
        }
        /// \brief Fits the ribbon to the tree at the given height above its foot (below zero: the usual tie height). The bark's cut
        /// comes first, round the collider taken as the trunk or round the foot, then the trunk's own ring in that cut, then the
        /// collider alone; with none of them the fit stays a small round one, unmeasured.
        internal static Fit Measure(GameObject tree, float height)
        {
            Fit fit = new Fit();
            Vector3 foot = tree.transform.position;
            List<Collider> solid = Solid(tree, out float top, out float reach);
            // A top at or below the foot counts as zero height.
            float tall = top > foot.y ? top - foot.y : 0f;
            // With no usable top, the tree is taken as 2.6 m tall.
            fit.Top = top > foot.y ? top : foot.y + 2.6f;
            // A given height is kept 3 cm clear of the foot and of the top. For example, with tall
            // 10 and height 20, y becomes foot + 9.97. With tall 0, the upper bound falls back to
            // 0.03, so y becomes foot + 0.03.
            float y = foot.y + (height >= 0f ? Mathf.Clamp(height, 0.03f, Math.Max(0.03f, tall - 0.03f)) : RibbonDesign.TieHeight(tall));
            fit.Center = new Vector3(foot.x, y, foot.z);
            // This is the unmeasured fallback ring. At scale 1 its radius is 0.12 m; at scale 0.1
            // it is 0.12 × 0.3 = 0.036 m; it never goes above 0.5 m.
            fit.Outline = RibbonDesign.Round(Mathf.Clamp(0.12f * Mathf.Max(0.3f, tree.transform.lossyScale.x), RibbonDesign.MinRadius, 0.5f));
            bool traced = Trace(solid, reach, fit.Center, out Vector3 trunkMid, out float[] trunkOutline);
            List<Vector2> cut = BarkCut(tree, y);
            Vector3 mid = traced ? trunkMid : fit.Center;
            // FromBark writes into the outline it is given, so it works on a copy, and the traced
            // outline stays whole for the collider-only fit further down.
            float[] outline = (float[])(traced ? trunkOutline : fit.Outline).Clone();
            if (FromBark(cut, ref mid, outline, traced, out MeshRenderer bark))
            {
                fit.FromModel = true;
                fit.Bark = bark;
                return NoteOdd(tree, Done(tree, fit, mid, outline), y - foot.y,
                    traced ? "the bark round the middle of the collider taken as its trunk" : "the bark round its foot", solid);
            }
            Vector2 near = traced ? new Vector2(trunkMid.x, trunkMid.z) : new Vector2(foot.x, foot.z);
            if (RibbonDesign.TrunkRing(cut, near, out Vector2 ringMid, out float ringRadius))
            {
                Vector3 ringCenter = new Vector3(ringMid.x, y, ringMid.y);
                float[] ring = RibbonDesign.Round(Mathf.Clamp(ringRadius, RibbonDesign.MinRadius, MaxRadiusOf(tree)));
                // The trunk ring is not a collider, so no inner zone is passed and every near line
                // may count.
                if (FromBark(cut, ref ringCenter, ring, false, out MeshRenderer ringBark))
                {
                    fit.FromModel = true;
                    fit.Bark = ringBark;
                    return NoteOdd(tree, Done(tree, fit, ringCenter, ring), y - foot.y,
                        "the bark round the trunk's own ring (" + (ringRadius * 2f).ToString("0.0") + " m across)", solid);
                }
            }
            if (traced)
                return NoteOdd(tree, Done(tree, fit, trunkMid, trunkOutline), y - foot.y, "the collider taken as its trunk", solid);
            // Nothing fitted, so the result stays unmeasured with the small round outline, centred
            // at the foot at height y.
            return fit;
        }
        /// \brief Logs a fit wider than a trunk once per prefab, for up to ten prefabs: where it was measured, what from,
        /// and what the eight rays hit.
        private static Fit NoteOdd(GameObject tree, Fit fit, float above, string how, List<Collider> colliders)
        {
            try
            {
                float widest = 0f;
                foreach (float r in fit.Outline) widest = Math.Max(widest, r);
                // The limit grows with the tree's scale but never shrinks below 8 m. For example,
                // at scale 2 only fits wider than 16 m are logged.
                if (widest * 2f <= OddWidth * Math.Max(1f, ScaleOf(tree)) || s_oddLogged.Count >= 10) return fit;
                string prefab = Utils.GetPrefabName(tree);
                if (!s_oddLogged.Add(prefab)) return fit;
                List<string> hit = new List<string>();
                // s_traceHits and s_traceRadii line up with the collider list from the last Trace,
                // which is the same list Measure passes in here.
                for (int i = 0; i < colliders.Count && i < s_traceHits.Length; i++)
                {
                    Collider c = colliders[i];
                    if (c == null || s_traceHits[i] == 0) continue;
                    MeshCollider mc = c as MeshCollider;
                    Vector3 size = c.bounds.size;
                    hit.Add(c.name + " (" + LayerMask.LayerToName(c.gameObject.layer) + ", " + c.GetType().Name + (mc != null && mc.convex ? " convex" : "") +
                        ", hit from " + s_traceHits[i] + " of 8 sides, " + (s_traceRadii[i] * 2f).ToString("0.0") + " m across there, " +
                        size.x.ToString("0.0") + " x " + size.y.ToString("0.0") + " x " + size.z.ToString("0.0") + " m" +
                        (i == s_traceTrunk ? ", taken as the trunk" : "") + ")");
                }
                TreeRibbonsPlugin.Log.LogWarning("Ribbon on " + prefab + " at " + Ribbons.Where(tree.transform.position) + " came out " + (widest * 2f).ToString("0.0") +
                    " m across, wider than a trunk: measured " + above.ToString("0.00") + " m above its foot (tree scale " + tree.transform.lossyScale.x.ToString("0.00") +
                    "), from " + how + (fit.Bark != null ? " on its part " + fit.Bark.name : "") + ". Colliders the eight rays hit: " +
                    (hit.Count > 0 ? string.Join("; ", hit.ToArray()) : "none") + " (" + colliders.Count + " measured, viewblock left out).");
            }
            catch (Exception e)
            {
                TreeRibbonsPlugin.Log.LogDebug("Logging an odd ribbon fit failed: " + e.Message);
            }
            return fit;
        }
        /// \brief Casts eight rays in towards the middle at each collider, takes the one that looks most like a trunk, and measures
        /// its outline at 64 directions round the circle fitted to its hits. False when no collider looks like a trunk.
        private static bool Trace(List<Collider> colliders, float reach, Vector3 center, out Vector3 mid, out float[] outline)
        {
            mid = center;
            outline = null;
            s_traceTrunk = -1;
            // These are reset first, so an early return never leaves the previous tree's numbers
            // for the odd-fit log.
            s_traceHits = s_noHits;
            s_traceRadii = s_noRadii;
            if (colliders.Count == 0) return false;
            // The rays start twice the widest collider half-size plus 0.5 m out, kept between 1
            // and 80 m. For example, the minimum reach of 0.5 gives 1.5 m.
            reach = Mathf.Clamp(reach * 2f + 0.5f, 1f, 80f);
            var hits = new List<Vector3>[colliders.Count];
            for (int i = 0; i < colliders.Count; i++) hits[i] = new List<Vector3>();
            for (int side = 0; side < 8; side++)
            {
                float angle = side * Mathf.PI / 4f;
                // Eight directions 45° apart in the horizontal plane; each ray points back in
                // toward the centre.
                Vector3 dir = new Vector3((float)Math.Sin(angle), 0f, (float)Math.Cos(angle));
                Ray ray = new Ray(center + dir * reach, -dir);
                for (int i = 0; i < colliders.Count; i++)
                    if (colliders[i].Raycast(ray, out RaycastHit got, reach)) hits[i].Add(got.point);
            }
            int[] counts = new int[colliders.Count];
            float[] radii = new float[colliders.Count];
            for (int i = 0; i < colliders.Count; i++)
            {
                counts[i] = hits[i].Count;
                // A collider whose hits can't be fitted to a circle gets radius 0, which its log
                // line shows.
                radii[i] = RibbonDesign.Circle(hits[i], out Vector3 _, out float r) ? r : 0f;
            }
            int trunk = RibbonDesign.PickTrunk(counts, radii);
            s_traceHits = counts;
            s_traceRadii = radii;
            s_traceTrunk = trunk;
            // The circle is fitted again here to get its middle, which the loop above discarded.
            if (trunk < 0 || !RibbonDesign.Circle(hits[trunk], out Vector3 ringMid, out float ringRadius)) return false;
            // The fitted middle is kept at the ribbon's height, so every outline ray stays level.
            ringMid.y = center.y;
            outline = new float[RibbonDesign.Bins];
            Collider chosen = colliders[trunk];
            // The rays start three radii plus 1 m out, so they begin outside the collider. For
            // example, radius 0.4 gives a start of 2.2 m, and a hit 1.8 m along the ray gives an
            // outline radius of 0.4 m.
            float start = ringRadius * 3f + 1f;
            for (int i = 0; i < RibbonDesign.Bins; i++)
            {
                float angle = i * Mathf.PI * 2f / RibbonDesign.Bins;
                Vector3 dir = new Vector3((float)Math.Sin(angle), 0f, (float)Math.Cos(angle));
                // A direction that misses takes the fitted circle's radius, and a hit never gives
                // less than 1.5 cm.
                outline[i] = chosen.Raycast(new Ray(ringMid + dir * start, -dir), out RaycastHit got, start) ? Mathf.Max(RibbonDesign.MinRadius, start - got.distance) : ringRadius;
            }
            mid = ringMid;
            return true;
        }
        // --- The model ---

        /// \brief The render model's cut at height y: two points per bark triangle the height crosses, from the LOD0 renderers
        /// (all mesh renderers without an LOD group), viewblock left out. Meshes must be readable; materials are pure reads.
        private static List<Vector2> BarkCut(GameObject tree, float y)
        {
            // The list is shared and reused, so what this returns is overwritten by the next call;
            // FromBark must read it before then.
            var lines = s_lines;
            lines.Clear();
            s_lineFrom.Clear();
            try
            {
                var vis = Visible(tree);
                for (int ri = 0; ri < vis.Count; ri++)
                {
                    MeshRenderer mr = vis[ri];
                    if (!mr.enabled || !mr.gameObject.activeInHierarchy) continue;
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    Mesh mesh = mf != null ? mf.sharedMesh : null;
                    if (mesh == null || !mesh.isReadable) continue;
                    var b = mr.bounds;
                    if (b.max.y < y || b.min.y > y) continue; // this part doesn't reach the height
                    Bark bark = BarkOf(mesh, mr.sharedMaterials);
                    var v = bark.V; var tris = bark.T;
                    if (s_world.Length < v.Length) s_world = new Vector3[v.Length];
                    Matrix4x4 l2w = mf.transform.localToWorldMatrix;
                    for (int i = 0; i < v.Length; i++) s_world[i] = l2w.MultiplyPoint3x4(v[i]);
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        if (RibbonDesign.Cut(s_world[tris[i]], s_world[tris[i + 1]], s_world[tris[i + 2]], y, out Vector2 p, out Vector2 q))
                        {
                            // Each line is two points but gets one entry here, so line k's points
                            // sit at 2k and 2k+1.
                            lines.Add(p); lines.Add(q); s_lineFrom.Add(ri);
                        }
                    }
                }
            }
            catch { lines.Clear(); s_lineFrom.Clear(); } // a hostile mesh or material must fall back to the collider, not lose the spawn
            return lines;
        }
        /// \brief Fits the outline to the cut lines near mid: the nearest line in each direction, the middle moved up to three times
        /// to the found points' centre while that finds no fewer. True when three quarters of the directions found bark; then mid and
        /// outline hold the fit and from the part most near lines came from. Round a collider, lines well inside it don't count.
        private static bool FromBark(List<Vector2> all, ref Vector3 mid, float[] outline, bool fromCollider, out MeshRenderer from)
        {
            from = null;
            // At least three lines, six points, are needed before a fit is tried.
            if (all == null || all.Count < 6) return false;
            float widest = 0f;
            foreach (float r in outline) widest = Math.Max(widest, r);
            // Lines are kept within a square this far from the middle. For example, a widest
            // radius of 0.4 m gives 1.3 m.
            float range = widest * 2.5f + 0.3f;
            List<Vector2> near = s_near;
            near.Clear();
            s_nearFrom.Clear();
            for (int i = 0; i + 1 < all.Count; i += 2)
            {
                Vector2 p = all[i];
                Vector2 q = all[i + 1];
                if (Math.Max(p.x, q.x) < mid.x - range || Math.Min(p.x, q.x) > mid.x + range ||
                    Math.Max(p.y, q.y) < mid.z - range || Math.Min(p.y, q.y) > mid.z + range) continue;
                near.Add(p); near.Add(q);
                // i/2 is the line's index; -1 marks a line with no recorded part.
                s_nearFrom.Add(i / 2 < s_lineFrom.Count ? s_lineFrom[i / 2] : -1);
            }
            if (near.Count < 6) return false;
            // With 64 directions, at least 48 must find bark.
            int enough = outline.Length * 3 / 4;
            float[] found = new float[outline.Length];
            Vector2 start = new Vector2(mid.x, mid.z);
            Vector2 at = start;
            float[] inside = fromCollider ? new float[outline.Length] : null;
            if (inside != null)
                for (int i = 0; i < inside.Length; i++) inside[i] = outline[i] * 0.6f;
            int hits = RibbonDesign.Nearest(near, at, range, inside, found);
            for (int step = 0; step < 3 && hits >= enough; step++)
            {
                Vector2 centre = RibbonDesign.Centroid(at, found);
                if ((centre - at).sqrMagnitude < 0.0001f) break;
                float[] again = new float[outline.Length];
                float[] insideThere = null;
                if (inside != null)
                {
                    float moved = (centre - start).magnitude;
                    insideThere = new float[inside.Length];
                    // The inner zone shrinks by how far the middle has moved, so a shifted middle
                    // never excludes bark that lies outside the collider.
                    for (int i = 0; i < inside.Length; i++) insideThere[i] = Math.Max(0f, inside[i] - moved);
                }
                int hitsThere = RibbonDesign.Nearest(near, centre, range, insideThere, again);
                // A move is kept only if it finds at least as many directions, which stops the
                // middle from drifting off the trunk.
                if (hitsThere < hits) break;
                at = centre;
                found = again;
                hits = hitsThere;
            }
            if (hits < enough) return false;
            int count = outline.Length;
            for (int i = 0; i < count; i++)
            {
                if (found[i] > 0f) { outline[i] = found[i]; continue; }
                // No bark this way: the wider of the nearest found directions on either side
                float left = 0f, right = 0f;
                // The search goes at most half the circle each way, up to 31 steps at 64
                // directions. A direction with no found neighbour keeps its earlier outline value.
                for (int k = 1; k < count / 2 && (left == 0f || right == 0f); k++)
                {
                    if (left == 0f && found[(i - k + count) % count] > 0f) left = found[(i - k + count) % count];
                    if (right == 0f && found[(i + k) % count] > 0f) right = found[(i + k) % count];
                }
                float fill = Math.Max(left, right);
                if (fill > 0f) outline[i] = fill;
            }
            // Only the horizontal middle moves; the height is kept.
            mid = new Vector3(at.x, mid.y, at.y);
            var votes = new Dictionary<int, int>();
            int best = -1, bestVotes = 0;
            foreach (int part in s_nearFrom)
            {
                if (part < 0) continue;
                votes.TryGetValue(part, out int n);
                votes[part] = ++n;
                if (n > bestVotes) { bestVotes = n; best = part; }
            }
            // best indexes s_visible, which still holds this tree's renderers from the BarkCut
            // just before.
            if (best >= 0 && best < s_visible.Count) from = s_visible[best];
            return true;
        }
        // Each mesh is read once and kept, indexed only where its material isn't leaves, needles and the like.
        private sealed class Bark { internal Vector3[] V; internal int[] T; }
        private static readonly Dictionary<Mesh, Bark> s_bark = new Dictionary<Mesh, Bark>();
        private static readonly string[] s_notBark = { "leaf", "leaves", "needle", "branch", "twig", "foliage",
                                                      "card", "canopy", "bush", "moss", "vine" };
        private static Bark BarkOf(Mesh m, Material[] mats)
        {
            if (s_bark.TryGetValue(m, out var got) && got != null) return got;
            // The whole cache is dropped once it holds more than 64 meshes.
            if (s_bark.Count > 64) s_bark.Clear();
            var tris = new List<int>();
            for (int sub = 0; sub < m.subMeshCount; sub++)
            {
                if (m.GetTopology(sub) != MeshTopology.Triangles) continue;
                // A submesh without a material counts as bark, because the empty name matches none
                // of the words.
                string n = sub < mats.Length && mats[sub] != null ? mats[sub].name.ToLowerInvariant() : "";
                bool bark = true;
                foreach (string not in s_notBark) if (n.Contains(not)) { bark = false; break; }
                if (!bark) continue;
                tris.AddRange(m.GetTriangles(sub));
            }
            // All vertices are kept so the submesh indices stay valid; only the triangle list is
            // narrowed to bark.
            var b = new Bark { V = m.vertices, T = tris.ToArray() };
            s_bark[m] = b;
            return b;
        }
        private static readonly List<MeshRenderer> s_visible = new List<MeshRenderer>();
        // The LOD0 mesh renderers, or all of them when there are none; viewblock left out. The list is reused.
        private static List<MeshRenderer> Visible(GameObject tree)
        {
            s_visible.Clear();
            LODGroup lg = tree.GetComponentInChildren<LODGroup>();
            LOD[] lods = lg != null ? lg.GetLODs() : null;
            if (lods != null && lods.Length > 0 && lods[0].renderers != null)
            {
                foreach (Renderer r in lods[0].renderers)
                    if (r is MeshRenderer mr && r != null && !IsViewBlock(r.gameObject)) s_visible.Add(mr);
            }
            if (s_visible.Count == 0)
                foreach (MeshRenderer r in tree.GetComponentsInChildren<MeshRenderer>())
                    if (r != null && !IsViewBlock(r.gameObject)) s_visible.Add(r);
            return s_visible;
        }
        // The viewblock layer or name; the layer is looked up once.
        internal static bool IsViewBlock(GameObject go)
        {
            if (go == null) return false;
            // -2 means the layer is not looked up yet. NameToLayer gives -1 when the layer doesn't
            // exist, and then only the name test applies.
            if (s_viewblock == -2) s_viewblock = LayerMask.NameToLayer("viewblock");
            return (s_viewblock >= 0 && go.layer == s_viewblock) || go.name == "viewblock";
        }
        private static int s_viewblock = -2;
        private static readonly List<Vector2> s_lines = new List<Vector2>();
        private static readonly List<Vector2> s_near = new List<Vector2>();
        // Which visible renderer drew each cut line (-1: unknown), so the fit can name the part it rests on:
        private static readonly List<int> s_lineFrom = new List<int>();
        private static readonly List<int> s_nearFrom = new List<int>();
        private static Vector3[] s_world = new Vector3[0];
        private static HashSet<string> s_fitLogged = new HashSet<string>();

        /// \brief Why the trunk pick chose what it did, kept for an odd ribbon's log line: how many of the eight rays hit each
        /// collider and how wide the piece fitted there.
        private static readonly HashSet<string> s_oddLogged = new HashSet<string>();
        private static readonly int[] s_noHits = new int[0];
        private static readonly float[] s_noRadii = new float[0];
        private static int[] s_traceHits = s_noHits;
        private static float[] s_traceRadii = s_noRadii;
        private static int s_traceTrunk = -1;
        private static HashSet<string> s_bigLogged = new HashSet<string>();
        private static readonly Dictionary<Material, Material> s_sway = new Dictionary<Material, Material>();
        private static readonly HashSet<string> s_swayLogged = new HashSet<string>();

        private static float ScaleOf(GameObject tree)
        {
            Vector3 s = tree.transform.lossyScale;
            return Math.Max(Math.Abs(s.x), Math.Abs(s.z));
        }
        private static float MaxRadiusOf(GameObject tree) => RibbonDesign.MaxRadiusFor(ScaleOf(tree));
        private static Fit Done(GameObject tree, Fit fit, Vector3 mid, float[] outline)
        {
            float maxR = MaxRadiusOf(tree);
            int wide = 0;
            // Directions past 15 m are counted before the clamp, so the log can say how many were
            // cut back.
            for (int i = 0; i < outline.Length; i++) { if (outline[i] > RibbonDesign.MaxRadius) wide++; outline[i] = Mathf.Clamp(outline[i], RibbonDesign.MinRadius, maxR); }
            // Smoothing runs after clamping, so it never reintroduces an outlier.
            fit.Outline = RibbonDesign.Smooth(outline);
            fit.Center = mid;
            fit.Measured = true;
            // Logged once per prefab and kind of fit, for up to 40; a wide fit once per prefab, for up to 10.
            string prefab = Utils.GetPrefabName(tree);
            float largest = 0f, smallest = float.MaxValue;
            // The ×200 turns a radius in metres into a width in centimetres; for example, 0.25 m
            // gives 50 cm.
            foreach (float r in fit.Outline) { largest = Math.Max(largest, r); smallest = Math.Min(smallest, r); }
            // The key ends in /m or /c, so each prefab can log once for a model fit and once for a
            // collider fit.
            if (s_fitLogged.Count < 40 && s_fitLogged.Add(prefab + (fit.FromModel ? "/m" : "/c")))
                TreeRibbonsPlugin.Log.LogInfo("Ribbon on " + prefab + ": fitted to its " + (fit.FromModel ? "model" : "collider") + ", " + (smallest * 200f).ToString("0") + "-" + (largest * 200f).ToString("0") + " cm across.");
            if (wide > 0 && s_bigLogged.Count < 10 && s_bigLogged.Add(prefab))
                TreeRibbonsPlugin.Log.LogInfo("Ribbon on " + prefab + " at " + Ribbons.Where(tree.transform.position) + " (tree scale " + ScaleOf(tree).ToString("0.00") + "): fitted to its " +
                    (fit.FromModel ? "model" : "collider") + ", " + (smallest * 200f).ToString("0") + "-" + (largest * 200f).ToString("0") + " cm across; " + wide + " of " + outline.Length +
                    " directions reach past " + RibbonDesign.MaxRadius.ToString("0") + " m from its middle, " +
                    (maxR > RibbonDesign.MaxRadius ? "kept (this tree's trunk may reach " + maxR.ToString("0") + " m)." : "cut to " + RibbonDesign.MaxRadius.ToString("0") + " m (a tree at its own size)."));
            return fit;
        }

        /// \brief The ribbon's cloth: a copy of a wooden piece's material (or of the Standard shader) carrying the ribbon's own
        /// plain texture; nothing when none can be made.
        internal static Material Material()
        {
            // s_noMaterial is set after a failure, so later calls return null at once instead of
            // trying again.
            if (s_material != null || s_noMaterial) return s_material;
            try
            {
                Material source = null;
                if (ZNetScene.instance != null)
                    source = PieceMaterial(ZNetScene.instance.GetPrefab("piece_chest_wood"))
                        ?? PieceMaterial(ZNetScene.instance.GetPrefab("wood_floor")); // the first wooden piece that has one
                FileLog.Info(TreeRibbonsPlugin.Log, "Ribbon cloth: " + (source != null ? source.name + " (" + (source.shader != null ? source.shader.name : "?") + ")" : "the Standard shader") + ".");
                Material m;
                if (source != null) m = new Material(source);
                else
                {
                    // Diffuse is used only when Standard isn't found; with neither, the ribbon has
                    // no material and is not drawn.
                    Shader sh = Shader.Find("Standard") ?? Shader.Find("Diffuse");
                    if (sh == null) { s_noMaterial = true; TreeRibbonsPlugin.Log.LogWarning("No material found to draw ribbons with; ribbons work but aren't drawn."); return null; }
                    m = new Material(sh);
                }
                m.name = "sylero_tree_ribbon_cloth";
                // A 64 × 64 texture with mipmaps, repeated along the ribbon.
                Texture2D plain = new Texture2D(64, 64, TextureFormat.RGBA32, true);
                plain.name = "sylero_tree_ribbon_cloth";
                plain.wrapMode = TextureWrapMode.Repeat;
                plain.filterMode = FilterMode.Bilinear;
                // Apply is needed after SetPixels32 for the pixels and mipmaps to reach the GPU.
                plain.SetPixels32(RibbonDesign.ClothPixels(64));
                plain.Apply();
                m.mainTexture = plain;
                m.mainTextureScale = Vector2.one;
                m.mainTextureOffset = Vector2.zero;
                if (m.HasProperty("_Color")) m.color = Color.white;
                foreach (string p in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap", "_DetailAlbedoMap", "_DetailNormalMap", "_SpecGlossMap" })
                    if (m.HasProperty(p)) m.SetTexture(p, null);
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                // The keywords are turned off as well as the maps cleared, so the shader stops
                // sampling the normal and emission maps.
                m.DisableKeyword("_NORMALMAP");
                m.DisableKeyword("_EMISSION");
                s_material = m;
                return m;
            }
            catch (Exception e)
            {
                s_noMaterial = true;
                TreeRibbonsPlugin.Log.LogWarning("Making the ribbon's cloth failed; ribbons work but aren't drawn: " + e.Message);
                return null;
            }
        }

        /// \brief A piece's material: the first with the Custom/Piece shader, else the first other one, never one with snow
        /// in its names. Null when the prefab has nothing of the sort — the caller falls back to the Standard shader.
        internal static Material PieceMaterial(GameObject prefab)
        {
            if (prefab == null) return null;
            Material fallback = null;
            foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material m = mr != null ? mr.sharedMaterial : null;
                if (m == null) continue;
                string shader = m.shader != null ? m.shader.name : "";
                string names = (m.name + "|" + mr.gameObject.name + "|" + shader).ToLowerInvariant();
                // The test covers the material's name, the object's name and the shader's name
                // together.
                if (names.Contains("snow")) continue; // a covered surface is the last thing the ribbon should carry
                // A Custom/Piece material wins at once, even when a fallback was already noted
                // earlier.
                if (shader == "Custom/Piece") return m; // the wooden surface proper
                if (fallback == null) fallback = m;
            }
            return fallback;
        }
    }
}
