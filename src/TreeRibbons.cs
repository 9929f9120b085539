using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace TreeRibbons
{
  // ==========================================================================
  //  Aiming a ribbon at a trunk: where the one in hand is going, drawn before committing
  // ==========================================================================

  // While aiming, a preview shows where the ribbon would go on the trunk under the sights; a left click
  // ties it there, a right click (or block) puts it away. Aiming ends by itself the moment the player
  // takes something else in hand, sits down, gets on a ship's helm or a zipline, walks off, or spends
  // 6 s without looking at a trunk; a left click with nothing under the sights ties nothing and doesn't
  // reach the game.
  [HarmonyPatch]
  internal static class RibbonAim
  {
    internal static bool Active { get; private set; }

    internal static void Toggle(Player p)
    {
      if (Active) { Stop("Ribbon put away"); return; }
      Start(p);
    }

    internal const float Reach = 5f;

    // How long with no trunk under the sights before aiming gives up.
    internal const float GiveUpAfter = 6;

    // How far the player may walk from the spot last aimed at on a trunk.
    internal const float WalkedAway = 10;

    private static GameObject s_preview;
    private static TreeRibbon s_tree;        // what the preview was last measured for
    private static float s_height = float.NaN, s_dir = float.NaN, s_nextBuild;
    private static int s_mask;

    // What Start recorded as "in hand" and as "mounted", for the later checks to compare against.
    private static ItemDrop.ItemData s_right, s_left;
    private static bool s_heldOn;

    // When this aiming session began, for the logs.
    private static float s_startedAt;
    private static int s_endLogged;         // capped, like the rest of the per-aim logs here
    private static int s_missLogged;

    // The trunk the player was last looking at and when.
    private static float s_lastAimedAt;
    private static Vector3 s_lastTreeAt;
    private static Vector3 s_aimedAt;       // where the last Aim landed

    private static void Start(Player p)
    {
      Active = true; s_tree = null; s_height = float.NaN;
      Hands(p, out s_right, out s_left);
      s_heldOn = HoldsOn(p);
      s_startedAt = s_lastAimedAt = Time.time;
      // Starting with no trunk in view measures walking away from where the player stood instead.
      s_lastTreeAt = Aim(p, out _, out _) ? s_aimedAt : p.transform.position;
      p.Message(MessageHud.MessageType.Center, "Aim at a trunk: left click ties the ribbon there, right click puts it away");
    }

    // Something changed around the player since Start that isn't the aiming itself, returning why, or null
    // while it's the same: mounted something, taken something else in hand, or walked away from where it
    // last saw a trunk.
    private static string MovedOn(Player p)
    {
      // Only a change to holding on counts; if Start already found the player attached, staying
      // attached doesn't end it.
      if (!s_heldOn && HoldsOn(p)) return "took hold of something (sat down, a ship's helm, a zipline)";
      Hands(p, out ItemDrop.ItemData right, out ItemDrop.ItemData left);
      // Compares references, so swapping in another item of the same kind still ends aiming.
      if (right != s_right || left != s_left) return "took something else in hand";
      float away = Vector3.Distance(p.transform.position, s_lastTreeAt);
      if (away > WalkedAway)
        return "walked " + away.ToString("0") + " m away from the spot last aimed at on a trunk";
      return null;
    }

    // Attached to something or using a doodad (ladder, seat, rope, a ship's helm).
    private static bool HoldsOn(Player p) => p.IsAttached() || p.GetDoodadController() != null;

    // What is in either hand right now, read by name because the fields are not public; if they can't be
    // found, the check is skipped and a warning logged once.
    private static void Hands(Player p, out ItemDrop.ItemData right, out ItemDrop.ItemData left)
    {
      right = null; left = null;
      // Lookup is tried once per game run; after a failure it isn't retried.
      if (!s_handsTried)
      {
        s_handsTried = true;
        try { s_rightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem"); s_leftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem"); }
        catch (Exception e) { s_leftItem = null; s_rightItem = null;
          TreeRibbonsPlugin.Log.LogWarning("Can't see what a player holds, so aiming a ribbon doesn't end on taking something in hand: " + e.Message); }
      }
      // A null accessor leaves both hands null, so the comparison in MovedOn always matches and
      // never ends aiming.
      if (s_rightItem == null || s_leftItem == null || p == null) return;
      right = s_rightItem(p); left = s_leftItem(p);
    }
    private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_rightItem, s_leftItem;
    private static bool s_handsTried;

    // Aiming ended by itself: logged a few times, then put away with a notice.
    private static void Ended(string why)
    {
      // Only the first five self-endings are logged per game run; the counter isn't reset per
      // session.
      if (s_endLogged < 5) { s_endLogged++;
        TreeRibbonsPlugin.Log.LogInfo("Aiming a ribbon ended by itself after " + (Time.time - s_startedAt).ToString("0.0") + " s: the player " + why + "." +
          (s_endLogged >= 5 ? " (No more of these in the log.)" : ""));
      }
      Stop("Ribbon put away");
    }

    // `why` is the notice, or null to end it quietly.
    internal static void Stop(string why)
    {
      Active = false; Hide(); s_tree = null;
      if (why != null) Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, why);
    }
    private static void Hide() { if (s_preview != null) UnityEngine.Object.Destroy(s_preview); s_preview = null; }

    // Each frame while aiming: shows the preview where the click would tie the ribbon.
    internal static void Tick()
    {
      if (!Active) return;
      try
      {
        Player p = Player.m_localPlayer;
        // A null setting is treated as enabled; only an explicit false ends aiming.
        if (p == null || p.IsDead() || (TreeRibbonsPlugin.AimHeight != null && !TreeRibbonsPlugin.AimHeight.Value)) { Stop(null); return; }
        // Ends quietly rather than with a notice.
        if (p.InPlaceMode()) { Stop(null); return; }     // placing a piece owns every click by now
        if (Ribbon(p) == null) { Stop("You have no ribbons left"); return; }
        string moved = MovedOn(p);
        if (moved != null) { Ended(moved); return; }
        // While a menu, the inventory or the map is open, nothing is shown and the give-up timer waits.
        if (InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) { Hide(); s_tree = null; s_lastAimedAt = Time.time; return; }
        bool aimed = Aim(p, out TreeRibbon tree, out float height);
        // Every successful aim moves the walk-away anchor, so the player may drift along a row of
        // trees without ending.
        if (aimed) { s_lastAimedAt = Time.time; s_lastTreeAt = s_aimedAt; }
        else if (Time.time - s_lastAimedAt > GiveUpAfter)
          { Ended("looked at no trunk for " + GiveUpAfter.ToString("0") + " s"); return; }
        // A trunk that already carries a ribbon gets no preview, but looking at it still counts as
        // aiming and holds off the give-up.
        if (!aimed || tree.Ribboned) { Hide(); s_tree = null; return; }
        float dir = Ribbons.KnotAngle(tree.transform.position, p.transform.position);
        // Re-laid only when where it's going changed, and at most every 0.05 s.
        if (s_preview != null && tree == s_tree && Math.Abs(height - s_height) < 0.015f && Math.Abs(Mathf.DeltaAngle(dir, s_dir)) < 8f) return;
        // Rebuilds are also spaced at least 0.05 s apart, so sweeping the gaze across a trunk
        // rebuilds at most about 20 times a second.
        if (Time.time < s_nextBuild) return;
        s_nextBuild = Time.time + 0.05f;
        Hide(); s_tree = tree; s_height = height; s_dir = dir;
        // Floored as Place floors it, so a trunk aimed at below the tree's foot shows where the click ties.
        s_preview = RibbonLook.Make(tree.gameObject, dir, Math.Max(0.03f, height), true, true, out _);
      }
      catch (Exception e) { TreeRibbonsPlugin.Log.LogWarning("Showing where the ribbon goes failed: " + e.Message); Stop(null); }
    }

    // What the camera's gaze lands on if it's a tree within Reach of the player, and where on it, as a
    // height above the tree's foot; a miss means no preview and no click.
    internal static bool Aim(Player p, out TreeRibbon tree, out float height)
    {
      tree = null; height = -1;
      GameCamera cam = GameCamera.instance;
      if (cam == null) return false;
      // The mask is built once on first use; zero marks it as not yet built.
      if (s_mask == 0) s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
      Transform t = cam.transform;
      // The ray reaches 60 m so it stops on whatever is really in front of the camera; only
      // afterwards is the hit point held to Reach from the player, since the camera sits behind
      // the player.
      if (!Physics.Raycast(t.position, t.forward, out RaycastHit hit, Reach * 12, s_mask, QueryTriggerInteraction.Ignore)) return false;
      // GetComponentInParent lets a hit on any child collider of the tree count.
      tree = hit.collider != null ? hit.collider.GetComponentInParent<TreeRibbon>() : null;
      // Distance is measured from the player's feet to the hit point, not from the camera.
      if (tree == null || Vector3.Distance(p.transform.position, hit.point) > Reach) { tree = null; return false; }
      height = hit.point.y - tree.transform.position.y;
      s_aimedAt = hit.point;
      return true;
    }

    // The player's first ribbon in the inventory, or null when there is none.
    internal static ItemDrop.ItemData Ribbon(Player p)
    {
      Inventory inv = p != null ? p.GetInventory() : null;
      return inv?.GetAllItems().Find(TreeRibbonsPlugin.IsRibbon);
    }

    // A left click while aiming: ties the ribbon where the player looks.
    private static void Place(Player p)
    {
      if (!Aim(p, out TreeRibbon tree, out float height))
      {
        p.Message(MessageHud.MessageType.Center, "Aim at a tree's trunk");
        // Same cap as Ended, three lines per game run.
        if (s_missLogged < 3) { s_missLogged++;
          TreeRibbonsPlugin.Log.LogInfo("A left click while aiming a ribbon found no trunk within " + Reach.ToString("0") + " m, so it tied nothing and didn't " +
            "reach the game (aiming for " + (Time.time - s_startedAt).ToString("0.0") + " s; it ends by itself after " + GiveUpAfter.ToString("0") +
            " s without a trunk)." + (s_missLogged >= 3 ? " (No more of these in the log.)" : ""));
        }
        return;
      }
      ItemDrop.ItemData item = Ribbon(p);
      if (item == null) { Stop("You have no ribbons left"); return; }
      // The height is floored at 0.03, so a hit at or below the tree's foot still ties just above
      // it.
      tree.Tie(p, item, Math.Max(0.03f, height));
      // Tied: aiming ends.
      if (tree.Ribboned) { Hide(); Active = false; s_tree = null; }
    }

    // While aiming, the local player's attack, secondary attack and block inputs are taken over:
    // left click ties where it shows, right click or block puts it away.
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    [HarmonyPrefix]
    private static void Controls(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
    {
      if (!Active || __instance != Player.m_localPlayer) return;
      try
      {
        string moved = MovedOn(__instance);
        // Checked here too, since this can run before Tick on the same frame and a left click must
        // not tie after the player has moved on.
        if (moved != null) Ended(moved);
        // A left click takes priority when the same frame also has block or a right click.
        else if (attack) Place(__instance);
        else if (block | secondaryAttack) Stop("Ribbon put away");
      }
      catch (Exception e) { TreeRibbonsPlugin.Log.LogWarning("Tying the aimed ribbon failed: " + e.Message); Stop(null); }
      // Runs on every path, including after Place, Stop and Ended, so no click, right click or
      // block meant for aiming ever reaches the game; the handler itself reads the flags before
      // they are cleared here.
      attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
    }
  }

  // A mesh being built: vertices with normals and UVs, and triangles wound so each face points along
  // its vertices' normals.
  internal sealed class RibbonShape
  {
    internal readonly List<Vector3> V = new List<Vector3>(), N = new List<Vector3>();
    internal readonly List<Vector2> UV = new List<Vector2>();
    internal readonly List<int> T = new List<int>();
    internal int Add(Vector3 p, Vector3 n, Vector2 uv) { V.Add(p); N.Add(n); UV.Add(uv); return V.Count - 1; }
    // Wound so the face points with the vertices' normals.
    internal void Tri(int a, int b, int c)
    { if (Vector3.Dot(Vector3.Cross(V[b] - V[a], V[c] - V[a]), N[a] + N[b] + N[c]) >= 0) { T.Add(a); T.Add(b); T.Add(c); } else { T.Add(a); T.Add(c); T.Add(b); } }
    /// <summary>
    /// Split along the a–c diagonal; each half is wound on its own, so a non-planar quad can end up
    /// with halves facing differently.
    /// </summary>
    internal void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }
  }
}
