using System;
using System.Collections.Generic;
using UnityEngine;

namespace TreeRibbons
{
    /// <summary>What one ribbon says: who tied it, their name, which way their knot faces, and how high it hangs.</summary>
    internal sealed class RibbonData
    {
        /// <summary>
        /// Player ID; 0 means nobody in particular, and MayUntie then lets anyone with ward access
        /// untie it.
        /// </summary>
        internal long By;
        internal string Name = "";
        internal float Dir;
        /// <summary>
        /// −1 means no height was aimed: the ribbon goes at its default height.
        /// </summary>
        internal float Height = -1f;
    }

    internal static class Ribbons
    {
        /// <summary>The ribbon's key in the tree's saved data.</summary>
        internal static readonly int KeyOn = "sylero_ribbon".GetStableHashCode();
        internal static readonly int KeyBy = "sylero_ribbon_by".GetStableHashCode();
        internal static readonly int KeyName = "sylero_ribbon_name".GetStableHashCode();
        internal static readonly int KeyDir = "sylero_ribbon_dir".GetStableHashCode();
        internal static readonly int KeyHeight = "sylero_ribbon_height".GetStableHashCode();
        internal const float MessageEvery = 3f;

        /// <summary>Every tree set up for ribbons. Checked in a slow round robin instead of each one having its own timer.</summary>
        internal static readonly List<TreeRibbon> All = new List<TreeRibbon>();
        private static int s_next;
        /// <summary>Trees a frame checks at most.</summary>
        private const int PerFrame = 200;
        internal static int LookVersion;
        private static int s_failLogged;
        internal static void Register(TreeRibbon r)
        {
            // A tree that already has a slot (Index 0 or more) isn't added twice.
            if (r == null || r.Index >= 0)
            {
                return;
            }
            r.Index = All.Count;
            All.Add(r);
        }

        internal static void Unregister(TreeRibbon r)
        {
            int i = r.Index;
            r.Index = -1;
            // A stale or wrong Index (the list was reordered by a swap) falls back to a linear
            // search; a tree not in the list is left alone.
            if (i < 0 || i >= All.Count || !ReferenceEquals(All[i], r))
            {
                i = All.IndexOf(r);
                if (i < 0)
                {
                    return;
                }
            }
            RemoveAt(i);
        }

        /// <summary>
        /// Swaps the last tree into slot i and drops the end, so removal is O(1) but order isn't
        /// kept; the moved tree's Index is updated so it can still find itself.
        /// </summary>
        private static void RemoveAt(int i)
        {
            int last = All.Count - 1;
            TreeRibbon moved = All[last];
            All[i] = moved;
            if (moved != null)
            {
                moved.Index = i;
            }
            All.RemoveAt(last);
        }

        internal static bool NoScreen
        {
            get
            {
                try
                {
                    // A dedicated server shows nothing, so ribbon looks are never built there; if
                    // the check throws, a screen is assumed.
                    return ZNet.instance != null && ZNet.instance.IsDedicated();
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>Whoever's look is in use just changed: each tree checks itself once, so each looks the new one up once.</summary>
        internal static void LookChanged()
        {
            LookVersion++;
        }

        /// <summary>Checks the next slice of trees, a frame at a time, so each gets its turn without a timer of its own.</summary>
        internal static void Tick()
        {
            // Count is read once: trees added or removed while checking don't change how many
            // turns this frame gets, so one frame checks at most 200.
            int count = All.Count;
            if (count == 0)
            {
                return;
            }
            int todo = Math.Min(count, PerFrame);
            for (int done = 0; done < todo && All.Count > 0; done++)
            {
                // The list can shrink mid-loop when a destroyed tree is dropped, so the cursor
                // wraps back to the start here rather than running off the end.
                if (s_next >= All.Count)
                {
                    s_next = 0;
                }
                TreeRibbon r = All[s_next];
                // Unity's == says null for a destroyed component too; such a tree never
                // unregistered, so it's dropped here and the cursor stays put for whatever was
                // swapped into its slot.
                if (r == null)
                {
                    // A destroyed component isn't a real null, so its slot number can still be
                    // cleared; a true null has nothing to clear.
                    if (!ReferenceEquals(r, null))
                    {
                        r.Index = -1;
                    }
                    RemoveAt(s_next);
                }
                else
                {
                    // The cursor moves on before Check runs, so a tree whose check throws can't
                    // hold up the rest of the list.
                    s_next++;
                    try
                    {
                        r.Check(false);
                    }
                    catch (Exception e)
                    {
                        // Only the first three failures, counted together with those from Attach,
                        // reach the log; after that they pass silently.
                        if (s_failLogged++ < 3)
                        {
                            TreeRibbonsPlugin.Log.LogWarning("Checking a tree's ribbon failed: " + e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>Sets a tree up for ribbons, once, when it has a networked view with data.</summary>
        internal static void Attach(GameObject go, RibbonKind kind)
        {
            try
            {
                if (go == null || go.GetComponent<TreeRibbon>() != null)
                {
                    return;
                }
                ZNetView nview = go.GetComponent<ZNetView>();
                if (nview == null || nview.GetZDO() == null)
                {
                    return;
                }
                go.AddComponent<TreeRibbon>().Init(nview, kind);
            }
            catch (Exception e)
            {
                if (s_failLogged++ < 3)
                {
                    TreeRibbonsPlugin.Log.LogWarning("Setting up a tree for ribbons failed: " + e.Message);
                }
            }
        }

        private static readonly Dictionary<string, bool> s_growsIntoTree = new Dictionary<string, bool>();
        /// <summary>
        /// The answer is cached by the plant object's name, so every plant of one name is taken to
        /// grow the same way; a plant whose grown prefabs are null isn't cached.
        /// </summary>
        internal static bool GrowsIntoTree(Plant plant)
        {
            if (plant == null || plant.m_grownPrefabs == null)
            {
                return false;
            }
            string name = plant.gameObject.name;
            bool found;
            if (s_growsIntoTree.TryGetValue(name, out found))
            {
                return found;
            }
            found = false;
            foreach (GameObject grown in plant.m_grownPrefabs)
            {
                if (grown != null && grown.GetComponent<TreeBase>() != null)
                {
                    found = true;
                    break;
                }
            }
            s_growsIntoTree[name] = found;
            return found;
        }

        /// <summary>That protection is what the settings say it is.</summary>
        internal static bool ProtectOn
        {
            get
            {
                // With no setting bound yet, protection counts as on.
                return TreeRibbonsPlugin.Protect == null || TreeRibbonsPlugin.Protect.Value;
            }
        }

        /// <summary>The ribbon on this exact tree, if there is one and protection is on, or null. Protection is decided
        /// from the ribbon itself, so nobody has to list anything.</summary>
        internal static TreeRibbon Guarding(GameObject go)
        {
            if (go == null || !ProtectOn)
            {
                return null;
            }
            TreeRibbon r = go.GetComponent<TreeRibbon>();
            return r != null && r.Ribboned ? r : null;
        }

        /// <summary>The ribbon set a strike off: tell the player, now and then, and say it in the log for the first few.</summary>
        internal static void Blocked(TreeRibbon r, Character attacker, string how)
        {
            try
            {
                Player me = Player.m_localPlayer;
                // Only strikes by the local player raise the screen message, at most once every
                // three seconds (MessageEvery).
                if (me != null && attacker != null && attacker == me &&
                    (TreeRibbonsPlugin.HitMessage == null || TreeRibbonsPlugin.HitMessage.Value) &&
                    Time.time >= s_nextMessage)
                {
                    s_nextMessage = Time.time + MessageEvery;
                    me.Message(MessageHud.MessageType.Center, "This tree has a ribbon; it can't be cut");
                }
                // Log lines stop after LogFirst (8); the eighth says so.
                if (s_logged >= LogFirst)
                {
                    return;
                }
                // Several hits can land on one tree; say it once for that run of hits, not once a hit.
                if (ReferenceEquals(r, s_lastLogged) && Time.time - s_lastLoggedAt < 2f)
                {
                    return;
                }
                s_lastLogged = r;
                s_lastLoggedAt = Time.time;
                s_logged++;
                string by = attacker != null ? " by " + Localize(attacker.GetHoverName()) : "";
                TreeRibbonsPlugin.Log.LogInfo("Protected " + (r != null ? r.Describe() : "a tree") + " from " + how + by + "." +
                    (s_logged == LogFirst ? " (No more of these in the log.)" : ""));
            }
            catch
            {
            }
        }
        private static float s_nextMessage;
        private static int s_logged;
        private static TreeRibbon s_lastLogged;
        private static float s_lastLoggedAt;
        internal const int LogFirst = 8;

        /// <summary>Logs what happened to a ribbon, for the first few times only.</summary>
        private static int s_eventsLogged;
        internal static void Note(string text)
        {
            if (s_eventsLogged >= LogFirst)
            {
                return;
            }
            s_eventsLogged++;
            TreeRibbonsPlugin.Log.LogInfo(text + (s_eventsLogged == LogFirst ? " (No more of these in the log.)" : ""));
        }

        /// <summary>One ribbon back in the player's hand, or put down at their feet while their inventory is full.</summary>
        internal static bool GiveBack(Player p)
        {
            GameObject item = TreeRibbonsPlugin.Item;
            if (item == null || p == null)
            {
                return false;
            }
            if (p.GetInventory().AddItem(item, 1))
            {
                return true;
            }
            // Put down half a metre in front of the player and a metre up; false tells the caller
            // it didn't go into the inventory.
            UnityEngine.Object.Instantiate(item, p.transform.position + p.transform.forward * 0.5f + Vector3.up, Quaternion.identity);
            return false;
        }

        /// <summary>Drops a ribbon where a ribboned tree stood, once that tree is gone (its view no longer valid).</summary>
        internal static void DropIfGone(GameObject tree, Vector3 at)
        {
            try
            {
                if (tree == null)
                {
                    return;
                }
                ZNetView nview = tree.GetComponent<ZNetView>();
                // A valid view means the tree still stands, so nothing is dropped.
                if (nview != null && nview.IsValid())
                {
                    return;
                }
                GameObject item = TreeRibbonsPlugin.Item;
                if (item == null)
                {
                    return;
                }
                UnityEngine.Object.Instantiate(item, at + Vector3.up * 0.8f, Quaternion.identity);
                Note("A ribboned " + Friendly(Utils.GetPrefabName(tree)).ToLowerInvariant() +
                    " was cut down; its ribbon dropped where it stood.");
            }
            catch (Exception e)
            {
                TreeRibbonsPlugin.Log.LogDebug("Dropping a ribbon failed: " + e.Message);
            }
        }

        /// <summary>
        /// Compass angle of the player round the tree in degrees, 0 to 360, measured from +z toward
        /// +x: a player due +x gives 90, due −z gives 180. Standing on the trunk gives 0.
        /// </summary>
        internal static float KnotAngle(Vector3 tree, Vector3 player)
        {
            float x = player.x - tree.x;
            float z = player.z - tree.z;
            if (x * x + z * z < 1e-6f)
            {
                return 0f;
            }
            float angle = (float)(Math.Atan2(x, z) * 180.0 / Math.PI);
            // Atan2 gives −180 to 180; a negative angle is moved up, so −90 becomes 270.
            return angle < 0f ? angle + 360f : angle;
        }

        /// <summary>A tree from its prefab's name, for the messages. (Unknown ones are just a tree.)</summary>
        internal static string Friendly(string prefab)
        {
            string p = (prefab ?? "").ToLowerInvariant();
            // Prefix order matters only where one name could start with another; an unknown prefix
            // stays "Tree" and takes the plain wording below.
            string kind =
                p.StartsWith("beech") ? "Beech" :
                p.StartsWith("birch") ? "Birch" :
                p.StartsWith("oak") ? "Oak" :
                p.StartsWith("fir") ? "Fir" :
                p.StartsWith("pine") ? "Pine" :
                p.StartsWith("swamptree") ? "Ancient tree" :
                p.StartsWith("ygga") ? "Yggdrasil shoot" : "Tree";
            if (p.Contains("sapling"))
            {
                return kind == "Tree" ? "Sapling" : kind + " sapling";
            }
            // Checked before "log" and "small", so a name holding several of these words gets the
            // first match in this order.
            if (p.Contains("stub") || p.Contains("stump"))
            {
                return kind == "Tree" ? "Stump" : kind + " stump";
            }
            if (p.Contains("log"))
            {
                return kind == "Tree" ? "Old log" : "Old " + kind.ToLowerInvariant() + " log";
            }
            if (p.Contains("small"))
            {
                return kind == "Tree" ? "Small tree" : "Small " + kind.ToLowerInvariant();
            }
            return kind;
        }

        /// <summary>For deciding who may take a ribbon off a stranger's tree.</summary>
        internal static bool IsAdmin()
        {
            try
            {
                return Jotunn.Managers.SynchronizationManager.Instance != null && Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin;
            }
            catch
            {
                return false;
            }
        }

        internal static string Localize(string text)
        {
            try
            {
                return Localization.instance != null ? Localization.instance.Localize(text) : text;
            }
            catch
            {
                return text;
            }
        }

        internal static string Where(Vector3 p)
        {
            // Only x and z, rounded to whole metres, as a map position.
            return "(" + p.x.ToString("0") + ", " + p.z.ToString("0") + ")";
        }
    }
}
