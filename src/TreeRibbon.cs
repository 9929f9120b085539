using System;
using UnityEngine;

namespace TreeRibbons
{
    internal enum RibbonKind { Tree, Small, Sapling }
    /// <summary>Who can take the ribbon off again.</summary>
    public enum WhoCanUntie { WardAccess, WhoTiedIt }

    /// <summary>
    /// Put on a tree (a tree, a small tree or a sapling) so a player can tie a ribbon on it. Shows the ribbon on the
    /// tree (RibbonLook) and answers for the tree: its hover text, tying the ribbon on and taking it off again.
    /// </summary>
    public class TreeRibbon : MonoBehaviour, Hoverable, Interactable
    {
        internal RibbonKind Kind;
        internal int Index = -1;
        private ZNetView m_nview;
        private bool m_wanted;
        /// <summary>
        /// Max value so the first Check always reads the data, whatever revision the tree starts
        /// at.
        /// </summary>
        private uint m_seen = uint.MaxValue;
        /// <summary>
        /// −1 never equals LookVersion, which starts at 0 and only goes up, so the first Check
        /// reads the look too.
        /// </summary>
        private int m_lookVersion = -1;
        /// <summary>
        /// NaN never compares close to anything, so the first wanted look is always built.
        /// </summary>
        private float m_dir = float.NaN;
        private float m_height = -1f;
        private GameObject m_look;
        private float m_nextTry;
        private int m_tries;
        private bool m_measured;
        private int m_guesses;
        private Vector3 m_builtAt;
        private Vector3 m_builtScale;
        private string m_name;

        internal void Init(ZNetView nview, RibbonKind kind)
        {
            m_nview = nview;
            Kind = kind;
            // The first drawing waits a second after setup.
            m_nextTry = Time.time + 1f;
            Ribbons.Register(this);
        }

        private void OnDestroy()
        {
            Ribbons.Unregister(this);
            Clear();
        }

        private void OnDisable()
        {
            // The look is hidden and shown with the tree rather than destroyed, so it needn't be
            // built again.
            if (m_look != null)
            {
                m_look.SetActive(false);
            }
        }

        private void OnEnable()
        {
            if (m_look != null)
            {
                m_look.SetActive(true);
            }
        }

        private bool Valid
        {
            get { return m_nview != null && m_nview.IsValid(); }
        }

        /// <summary>Whether this tree is ribboned.</summary>
        internal bool Ribboned
        {
            get { return Valid && m_nview.GetZDO().GetBool(Ribbons.KeyOn, false); }
        }

        /// <summary>Who tied the ribbon round this tree. Kept in the tree's own data, so it survives a relog.</summary>
        internal string TiedBy
        {
            get { return Valid ? m_nview.GetZDO().GetString(Ribbons.KeyName, "") : ""; }
        }

        /// <summary>Who tied it, their name, which way their knot faces, and how high it sits: or null when there is no
        /// ribbon.</summary>
        internal RibbonData Data()
        {
            return Ribboned ? new RibbonData
            {
                By = m_nview.GetZDO().GetLong(Ribbons.KeyBy, 0L),
                Name = m_nview.GetZDO().GetString(Ribbons.KeyName, ""),
                Dir = m_nview.GetZDO().GetFloat(Ribbons.KeyDir, 0f),
                Height = m_nview.GetZDO().GetFloat(Ribbons.KeyHeight, -1f)
            } : null;
        }

        /// <summary>A ribbon on (data) or off (null) set on the tree's data, taking ownership of the tree first.</summary>
        internal static void Write(ZNetView nview, RibbonData data)
        {
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            // Writes only stick from the owner, so ownership is taken first.
            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }
            ZDO zdo = nview.GetZDO();
            // Every key is written each time, so an untie leaves no old id or name behind.
            zdo.Set(Ribbons.KeyOn, data != null);
            zdo.Set(Ribbons.KeyBy, data != null ? data.By : 0L);
            zdo.Set(Ribbons.KeyName, data != null ? (data.Name ?? "") : "");
            // Direction is left as it was on untie; Ribboned is what decides whether it's read.
            if (data != null)
            {
                zdo.Set(Ribbons.KeyDir, data.Dir);
            }
            zdo.Set(Ribbons.KeyHeight, data != null ? data.Height : -1f);
        }

        internal string Describe()
        {
            return GetHoverName().ToLowerInvariant() + " at " + Ribbons.Where(transform.position);
        }

        public string GetHoverName()
        {
            // The name is worked out once and kept for the life of this component.
            if (m_name != null)
            {
                return m_name;
            }
            string n = null;
            try
            {
                HoverText ht = GetComponent<HoverText>();
                if (ht != null && !string.IsNullOrEmpty(ht.m_text))
                {
                    n = Ribbons.Localize(ht.m_text);
                }
                Plant plant = GetComponent<Plant>();
                if (string.IsNullOrEmpty(n) && plant != null)
                {
                    n = Ribbons.Localize(plant.GetHoverName());
                }
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(n))
            {
                n = Ribbons.Friendly(Utils.GetPrefabName(gameObject));
            }
            m_name = n;
            return n;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>What's said when it's pointed at: the tree, that it's tied with a ribbon, and for the local player
        /// whether they can take the ribbon off.</summary>
        public string GetHoverText()
        {
            if (!Ribboned)
            {
                return "";
            }
            // Localized as a whole so the $KEY_ tokens in Lines turn into the player's bindings.
            return Ribbons.Localize(GetHoverName() + Lines());
        }

        /// <summary>The ribbon lines (who tied it and what the tree does about it) and, when there's a player to see
        /// them, how to take the ribbon off or why it can't be done.</summary>
        internal string Lines()
        {
            if (!Ribboned)
            {
                return "";
            }
            string by = TiedBy;
            string text = "\n<color=#ff8a75>Tied with a ribbon</color>" + (by.Length > 0 ? " <color=#c0c0c0>(" + by + ")</color>" : "");
            if (!Ribbons.ProtectOn)
            {
                text += "\n<color=#c0c0c0>Only a marker here: it can still be cut down</color>";
            }
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return text;
            }
            string why;
            if (MayUntie(me, false, out why))
            {
                // The game's own key names, so a changed binding shows as it is.
                text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Take the ribbon off";
            }
            else
            {
                text += "\n<color=#c0c0c0>" + why + "</color>";
            }
            return text;
        }

        /// <summary>Using a ribbon on the tree: starts aiming its height when that's on, or ties it at once.</summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (!TreeRibbonsPlugin.IsRibbon(item))
            {
                return false;
            }
            Player p = user as Player;
            // Only the local player acts here; others' uses are left to their own game.
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer))
            {
                return false;
            }
            // With no setting bound, aiming counts as on.
            if (TreeRibbonsPlugin.AimHeight == null || TreeRibbonsPlugin.AimHeight.Value)
            {
                RibbonAim.Toggle(p);
                return true;
            }
            // No aiming: the ribbon goes at its default height.
            try
            {
                return Tie(p, item);
            }
            catch (Exception e)
            {
                TreeRibbonsPlugin.Log.LogWarning("Tying a ribbon failed: " + e.Message);
                // True even on failure, so the game treats the use as handled.
                return true;
            }
        }

        /// <summary>Place modifier + [E] on the tree: takes the ribbon off it, when the player may.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a single alt press unties; holding or plain use does nothing here.
            if (hold || !alt)
            {
                return false;
            }
            Player p = user as Player;
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer) || !Ribboned)
            {
                return false;
            }
            try
            {
                return Untie(p);
            }
            catch (Exception e)
            {
                TreeRibbonsPlugin.Log.LogWarning("Taking a ribbon off failed: " + e.Message);
                return true;
            }
        }

        /// <summary>Ties a ribbon on this tree, with the knot facing the player and at the given height, and uses one
        /// of them up.</summary>
        internal bool Tie(Player p, ItemDrop.ItemData item, float height = -1f)
        {
            if (!Valid)
            {
                return true;
            }
            // Small trees and saplings take ribbons too, unless the settings say only standing trees do.
            if (Kind != RibbonKind.Tree && TreeRibbonsPlugin.AlsoSmall != null && !TreeRibbonsPlugin.AlsoSmall.Value)
            {
                p.Message(MessageHud.MessageType.Center, "Ribbons only go on standing trees here");
                return true;
            }
            if (Ribboned)
            {
                p.Message(MessageHud.MessageType.Center, "This tree has a ribbon already. " +
                    "$KEY_AltPlace + $KEY_Use takes it off");
                return true;
            }
            // A ward the player has no access to keeps the ribbon off.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true))
            {
                p.Message(MessageHud.MessageType.Center, "A ward here keeps you from tying a ribbon");
                return true;
            }
            Write(m_nview, new RibbonData
            {
                By = p.GetPlayerID(),
                Name = p.GetPlayerName(),
                Dir = Ribbons.KnotAngle(transform.position, p.transform.position),
                Height = height
            });
            // The data is written before the item is taken, so a write that can't happen (invalid
            // view, returned above) costs nothing.
            p.GetInventory().RemoveOneItem(item);
            p.Message(MessageHud.MessageType.Center, Ribbons.ProtectOn
                ? "Ribbon tied: nothing can harm this tree now"
                : "Ribbon tied (here ribbons only mark trees)");
            // Drawn at once rather than on the tree's next turn in the round robin.
            Check(true);
            Ribbons.Note("Ribbon tied round the " + Describe() + " by " + p.GetPlayerName() + ".");
            return true;
        }

        /// <summary>Takes the ribbon off this tree, when the player may: and gives it back (or drops it at their
        /// feet, when their inventory's full).</summary>
        internal bool Untie(Player p)
        {
            if (!Valid || !Ribboned)
            {
                return false;
            }
            string why;
            if (!MayUntie(p, true, out why))
            {
                p.Message(MessageHud.MessageType.Center, why);
                return true;
            }
            Write(m_nview, null);
            // With no ribbon item to give, it counts as kept, so the player isn't told to look at
            // their feet.
            bool kept = Ribbons.GiveBack(p) || TreeRibbonsPlugin.Item == null;
            p.Message(MessageHud.MessageType.Center, kept
                ? "Ribbon taken off"
                : "Ribbon taken off (your inventory is full: it's at your feet)");
            Check(true);
            Ribbons.Note("Ribbon taken off the " + Describe() + " by " + p.GetPlayerName() + ".");
            return true;
        }

        /// <summary>
        /// When a player may take the ribbon off this tree: when the settings allow only whoever tied it, that player
        /// (or an admin), and on top of that only with ward access here.
        /// </summary>
        internal bool MayUntie(Player p, bool flash, out string why)
        {
            why = null;
            if (TreeRibbonsPlugin.WhoUnties != null && TreeRibbonsPlugin.WhoUnties.Value == WhoCanUntie.WhoTiedIt && Valid)
            {
                long by = m_nview.GetZDO().GetLong(Ribbons.KeyBy, 0L);
                // A ribbon with no id of who tied it (0) passes this check; admins always pass it.
                if (by != 0L && by != p.GetPlayerID() && !Ribbons.IsAdmin())
                {
                    string name = TiedBy;
                    why = "Only " + (name.Length > 0 ? name : "the one who tied it") + " can take this ribbon off";
                    return false;
                }
            }
            // The ward check applies to everyone, the one who tied it and admins too.
            if (!PrivateArea.CheckAccess(transform.position, 0f, flash))
            {
                why = "A ward here keeps you from taking the ribbon off";
                return false;
            }
            return true;
        }

        /// <summary>Re-reads whether this tree is ribboned and puts up or takes down the ribbon shown: called in turn
        /// for every tree, and at once when this tree's ribbon was just changed.</summary>
        internal void Check(bool now = false)
        {
            if (!Valid)
            {
                Clear();
                return;
            }
            ZDO zdo = m_nview.GetZDO();
            uint rev = zdo.DataRevision;
            // The tree's data or the look in use changed: read it again.
            if (now || rev != m_seen || m_lookVersion != Ribbons.LookVersion)
            {
                m_seen = rev;
                // Another look in use takes the old one down, so it is drawn again in the new one.
                if (m_lookVersion != Ribbons.LookVersion) Clear();
                m_lookVersion = Ribbons.LookVersion;
                bool ribboned = zdo.GetBool(Ribbons.KeyOn, false);
                // Nothing to see on a server that isn't showing a screen, either.
                bool show = (TreeRibbonsPlugin.ShowRibbons == null || TreeRibbonsPlugin.ShowRibbons.Value) && !Ribbons.NoScreen;
                float dir = zdo.GetFloat(Ribbons.KeyDir, 0f);
                float height = zdo.GetFloat(Ribbons.KeyHeight, -1f);
                bool wanted = ribboned && show;
                if (!wanted)
                {
                    Clear();
                    // Failures are forgotten so the next ribbon starts with short retries.
                    m_tries = 0;
                }
                else if (!m_wanted || m_look == null || Math.Abs(dir - m_dir) > 0.5f || Math.Abs(height - m_height) > 0.001f)
                {
                    // A new way or height: the old look is taken down and the new one put up.
                    Clear();
                    m_dir = dir;
                    m_height = height;
                }
                m_wanted = wanted;
                if (now)
                {
                    // Never pushes the next try later, only brings it forward to now.
                    m_nextTry = Mathf.Min(m_nextTry, Time.time);
                }
            }
            // The part the ribbon was drawn on got switched off: draw it again on what shows now.
            if (m_look != null && isActiveAndEnabled && !m_look.activeInHierarchy)
            {
                NoteHidden();
                Clear();
                m_nextTry = Time.time;
                m_tries = 0;
            }
            // A rebuild for a moved or resized tree waits half a second, so a tree still moving
            // isn't rebuilt each turn.
            if (m_look != null && Time.time >= m_nextTry && Moved())
            {
                Clear();
                m_nextTry = Time.time + 0.5f;
                m_tries = 0;
            }
            // A look that wasn't measured is tried again a few times, ten seconds apart.
            if (m_look != null && !m_measured && Time.time >= m_nextTry && m_guesses < 6)
            {
                m_guesses++;
                m_nextTry = Time.time + 10f;
                RibbonLook.Fit fit;
                // The retry replaces the look only when it succeeds; a failed retry keeps the old
                // one.
                GameObject retry = RibbonLook.Make(gameObject, m_dir, m_height, false, false, out fit);
                if (retry != null)
                {
                    Clear();
                    Took(retry, fit);
                }
            }
            if (m_wanted && m_look == null && Time.time >= m_nextTry)
            {
                Build();
            }
        }

        // A ribbon whose look ended up switched off, logged the first few times, for a clue when a kind of tree
        // keeps getting this.
        private static int s_hiddenLogged;
        private void NoteHidden()
        {
            if (s_hiddenLogged >= 5)
            {
                return;
            }
            try
            {
                s_hiddenLogged++;
                Transform switched = m_look.transform.parent;
                // Walks up to the first parent that is switched off, stopping at the tree itself.
                while (switched != null && switched.gameObject.activeSelf && switched != transform)
                {
                    switched = switched.parent;
                }
                TreeRibbonsPlugin.Log.LogInfo("The ribbon on the " + Describe() + " was drawn on a part of it that is now switched off (" +
                    (switched != null ? switched.name : "?") + ", ribbon on " + (m_look.transform.parent != null ? m_look.transform.parent.name : "?") +
                    "); drawn again on what shows now." + (s_hiddenLogged >= 5 ? " (No more of these in the log.)" : ""));
            }
            catch
            {
            }
        }

        /// <summary>Whether the tree's changed where it stands or how big it is since the last look was made, so the
        /// look has to be made again.</summary>
        private bool Moved()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            // Moved means more than a centimetre (squared distance over 1e-4) or a scale more than
            // 1% off; the tiny extra keeps a zero scale from counting any change.
            return (t.position - m_builtAt).sqrMagnitude > 1e-4f ||
                Math.Abs(s.x - m_builtScale.x) > 0.01f * Math.Abs(m_builtScale.x) + 1e-4f ||
                Math.Abs(s.y - m_builtScale.y) > 0.01f * Math.Abs(m_builtScale.y) + 1e-4f ||
                Math.Abs(s.z - m_builtScale.z) > 0.01f * Math.Abs(m_builtScale.z) + 1e-4f;
        }

        private void Took(GameObject look, RibbonLook.Fit fit)
        {
            m_look = look;
            m_measured = fit != null && fit.Measured;
            m_builtAt = transform.position;
            m_builtScale = transform.lossyScale;
            if (!isActiveAndEnabled)
            {
                look.SetActive(false);
            }
        }

        private void Build()
        {
            GameObject look = null;
            RibbonLook.Fit fit = null;
            try
            {
                // After three failed tries Make draws the ribbon anyway, unmeasured.
                look = RibbonLook.Make(gameObject, m_dir, m_height, m_tries >= 3, false, out fit);
            }
            catch (Exception e)
            {
                if (m_tries == 0)
                {
                    TreeRibbonsPlugin.Log.LogDebug("Drawing a ribbon failed: " + e.Message);
                }
            }
            if (look == null)
            {
                m_tries++;
                // Failures retry every 2 seconds for the first five, then every 30.
                m_nextTry = Time.time + (m_tries < 6 ? 2f : 30f);
                return;
            }
            Took(look, fit);
            m_tries = 0;
            // A newly built look gets a fresh set of six measuring retries.
            m_guesses = 0;
        }

        private void Clear()
        {
            if (m_look != null)
            {
                Destroy(m_look);
            }
            m_look = null;
        }
    }

    /// <summary>
    /// Holds a mesh made for a ribbon's look and destroys it when its object is destroyed.
    /// </summary>
    public class OwnedMesh : MonoBehaviour
    {
        internal Mesh Mesh;

        private void OnDestroy()
        {
            // A mesh made in code isn't freed with its object, so it's destroyed here along with
            // it.
            if (Mesh != null)
            {
                Destroy(Mesh);
            }
        }
    }
}
