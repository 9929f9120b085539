using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace TreeRibbons
{
    // Keeps ribboned trees from harm: every way a tree, small tree, stump, log or
    // sapling gets damaged or destroyed is stopped while the ribbon guards it. With
    // protection off, a ribboned tree that is destroyed drops its ribbon where it stood.
    [HarmonyPatch]
    internal static class Protection
    {
        // Every tree gets its ribbon component.
        [HarmonyPostfix, HarmonyPatch(typeof(TreeBase), "Awake")]
        static void TreeAwake(TreeBase __instance)
        {
            if (__instance != null) Ribbons.Attach(__instance.gameObject, RibbonKind.Tree);
        }

        // Every Destructible that is not a tree: saplings that grow into trees, and
        // small trees, stumps and logs.
        [HarmonyPostfix, HarmonyPatch(typeof(Destructible), "Awake")]
        static void DestructibleAwake(Destructible __instance)
        {
            try
            {
                // Trees that also carry a Destructible already get their ribbon from
                // TreeBase.Awake, so they are skipped here to avoid a second one.
                if (__instance == null || __instance.GetComponent<TreeBase>() != null) return;
                Plant plant = __instance.GetComponent<Plant>();
                // A plant counts only if it grows into a tree; other plants get no ribbon at all.
                if (plant != null) { if (Ribbons.GrowsIntoTree(plant)) Ribbons.Attach(__instance.gameObject, RibbonKind.Sapling); }
                else if (__instance.GetDestructibleType() == DestructibleType.Tree) Ribbons.Attach(__instance.gameObject, RibbonKind.Small);
            }
            catch { /* a field that has moved means no handling, not a broken one */ }
        }

        // Where weapon swings land.
        [HarmonyPrefix, HarmonyPatch(typeof(Attack), "AddHitPoint")]
        static bool SwingHit(GameObject go, Humanoid ___m_character)
        {
            // Stopping the swing where it lands means no hit effect and no mark at all, not only
            // no damage.
            TreeRibbon ribbon = Ribbons.Guarding(go);
            if (ribbon == null) return true;
            Ribbons.Blocked(ribbon, ___m_character, "a swing");
            // Returning false from a Harmony prefix skips the original method, so the hit point is
            // never added.
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(TreeBase), "Damage")]
        static bool TreeHit(TreeBase __instance, HitData hit)
        {
            return Pass(__instance, hit);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Destructible), "Damage")]
        static bool SmallTreeHit(Destructible __instance, HitData hit)
        {
            return Pass(__instance, hit);
        }

        // False stops the hit on a guarded tree.
        static bool Pass(Component tree, HitData hit)
        {
            // Guarding returns null for a tree without a ribbon or with protection off, and the
            // hit goes on as usual.
            TreeRibbon ribbon = tree != null ? Ribbons.Guarding(tree.gameObject) : null;
            if (ribbon == null) return true;
            Character attacker = null;
            // A missing or failing attacker lookup leaves the attacker null; the hit is still
            // stopped.
            try { attacker = hit != null ? hit.GetAttacker() : null; } catch { }
            Ribbons.Blocked(ribbon, attacker, How(hit));
            return false;
        }

        // The one line a hit gets in the log and on the console.
        internal static string How(HitData hit)
        {
            if (hit == null) return "a hit";
            switch (hit.m_hitType)
            {
                case HitData.HitType.PlayerHit: return "a player's hit";
                case HitData.HitType.EnemyHit: return "a creature's hit";
                case HitData.HitType.Tree: return "a falling tree";
                case HitData.HitType.Impact: return "something falling on it";
                case HitData.HitType.CinderFire: return "fire";
                case HitData.HitType.Burning: return "fire";
                case HitData.HitType.Structural: return "a falling building";
                case HitData.HitType.Catapult: return "a catapult";
                case HitData.HitType.Turret: return "a turret";
                default: return "a hit";
            }
        }

        // A hit that arrives as an RPC is stopped too; with protection off, the
        // state says whether the tree carried a ribbon before the hit.
        [HarmonyPrefix, HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        static bool TreeDamage(TreeBase __instance, HitData hit, out bool __state)
        {
            __state = false;
            if (__instance == null) return true;
            // With protection off the hit goes through, and the state records whether a ribbon was
            // on the tree so the postfix can drop it.
            if (!Ribbons.ProtectOn)
            {
                var ribbon = __instance.GetComponent<TreeRibbon>();
                __state = ribbon != null && ribbon.Ribboned;
                return true;
            }
            // Checked again on the RPC, since a hit can arrive here without passing through the
            // local Damage patch.
            return Pass(__instance, hit);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        static void TreeDamaged(TreeBase __instance, bool __state)
        {
            // Only trees that carried a ribbon before the hit drop it, and only if the hit
            // actually destroyed them.
            if (__state && __instance != null) Ribbons.DropIfGone(__instance.gameObject, __instance.transform.position);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        static bool SmallTreeDamage(Destructible __instance, HitData hit)
        {
            return Pass(__instance, hit);
        }

        // Stumps, logs and saplings leave through their own Destroy.
        [HarmonyPrefix, HarmonyPatch(typeof(Destructible), "Destroy")]
        static bool SmallTreeDestroy(Destructible __instance, HitData hit, out bool __state)
        {
            __state = false;
            if (__instance == null) return true;
            // Same as for trees: stumps, logs and saplings drop their ribbon once destroyed when
            // protection is off.
            if (!Ribbons.ProtectOn)
            {
                var ribbon = __instance.GetComponent<TreeRibbon>();
                __state = ribbon != null && ribbon.Ribboned;
                return true;
            }
            return Pass(__instance, hit);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Destructible), "Destroy")]
        static void SmallTreeDestroyed(Destructible __instance, bool __state)
        {
            if (__state && __instance != null) Ribbons.DropIfGone(__instance.gameObject, __instance.transform.position);
        }

        // Fire damage on a guarded tree.
        [HarmonyPrefix, HarmonyPatch(typeof(Fire), "DoDamage")]
        static bool FireHit(IDestructible toHit)
        {
            Component c = toHit as Component;
            TreeRibbon ribbon = c != null ? Ribbons.Guarding(c.gameObject) : null;
            if (ribbon == null) return true;
            Ribbons.Blocked(ribbon, null, "fire");
            return false;
        }

        // A spark doesn't catch on a ribboned tree.
        [HarmonyPostfix, HarmonyPatch(typeof(Cinder), "CanBurn")]
        static void NoFireOnRibbons(Collider collider, ref bool __result)
        {
            // A spark that could not burn already, or protection switched off, is left alone.
            if (!__result || collider == null || !Ribbons.ProtectOn) return;
            try
            {
                // GetComponentInParent finds the ribbon when the collider sits on a child object
                // of the tree.
                TreeRibbon ribbon = collider.GetComponentInParent<TreeRibbon>();
                if (ribbon == null || !ribbon.Ribboned) return;   // not a tree, or not ribboned.
                __result = false;
                Ribbons.Blocked(ribbon, null, "a spark");
            }
            catch { /* a field that has moved means plain fire behaviour, not a broken one */ }
        }

        // The ribbon's lines in the hover text.
        [HarmonyPostfix, HarmonyPatch(typeof(HoverText), "GetHoverText")]
        static void HoverTextLines(HoverText __instance, ref string __result)
        {
            AddLines(__instance, ref __result);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Plant), "GetHoverText")]
        static void PlantLines(Plant __instance, ref string __result)
        {
            AddLines(__instance, ref __result);
        }

        static void AddLines(Component c, ref string text)
        {
            try
            {
                if (c == null) return;
                TreeRibbon ribbon = c.GetComponentInParent<TreeRibbon>();
                if (ribbon == null || !ribbon.Ribboned) return;
                // Only ribboned trees get the extra lines; any other hover text is returned
                // unchanged.
                text = text + Ribbons.Localize(ribbon.Lines());
            }
            catch { /* a field that has moved means no line, not a broken game */ }
        }
    }

    // A ribboned sapling keeps its ribbon on the tree it grows into.
    [HarmonyPatch]
    internal static class SaplingRibbons
    {
        [HarmonyPrefix, HarmonyPatch(typeof(Plant), "Grow")]
        static void Growing(Plant __instance, out RibbonData __state)
        {
            __state = null;
            try
            {
                TreeRibbon ribbon = __instance != null ? __instance.GetComponent<TreeRibbon>() : null;
                if (ribbon != null) __state = ribbon.Data();
                // A height of -1 goes with the copied ribbon data onto the grown tree rather than
                // the sapling's aimed height.
                if (__state != null) __state.Height = -1f;
            }
            catch { }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Plant), "Grow")]
        static void Grown(Plant __instance, GameObject __result, RibbonData __state)
        {
            if (__state == null || __result == null) return;
            try
            {
                ZNetView view = __result.GetComponent<ZNetView>();
                // Writing needs a valid network view; a grown tree without one keeps no ribbon.
                if (view == null || !view.IsValid()) return;
                TreeRibbon.Write(view, __state);
                TreeRibbon ribbon = __result.GetComponent<TreeRibbon>();
                // The ribbon is refreshed straight away so the new tree is guarded and drawn
                // without waiting for a later check.
                if (ribbon != null) ribbon.Check(true);
                Ribbons.Note("A ribboned sapling grew into a tree at " + Ribbons.Where(__result.transform.position) + "; the ribbon stays on it.");
            }
            catch (Exception e)
            {
                TreeRibbonsPlugin.Log.LogWarning("Keeping a sapling's ribbon on its tree failed: " + e.Message);
            }
        }
    }
}
