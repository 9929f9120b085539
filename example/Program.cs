// The start: does the host's part. It loads the plug-in through the BepInEx stand-in into a new
// world, then reads commands, one a line, from the keyboard or a file, and prints all that the
// game shows: messages, hover text and the log's lines. Each command takes one frame.
// Flags: --dedicated (a server: no screen, no player), --without ITEM,ITEM (items left out).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using TreeRibbons;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Path of the disk log, set once the plug-in is loaded; it is the same file that
    /// Chainloader.Load gives its DiskLogListener.
    /// </summary>
    static string s_log;
    /// <summary>
    /// Byte offset in the log up to which lines have already been printed, so each PrintLog shows
    /// only what is new.
    /// </summary>
    static long s_logRead;

    static int Main(string[] args)
    {
        // Everything the run writes lands under a game folder beside the starting folder,
        // including the BepInEx folder with its config and log.
        string game = Path.Combine(Directory.GetCurrentDirectory(), "game");
        Directory.CreateDirectory(game);
        Directory.SetCurrentDirectory(game);
        // Must be set before the plug-in is loaded, since the plug-in's constructor builds its
        // config path from Paths.
        Paths.GameRootPath = game;
        bool dedicated = args.Contains("--dedicated");
        int w = Array.IndexOf(args, "--without");
        // The value after --without is a comma-separated list; with the flag missing or given
        // last, no item is left out.
        string[] without = w >= 0 && w + 1 < args.Length ? args[w + 1].Split(',') : new string[0];
        // The script is the first argument that is neither a flag nor the --without value: with
        // --without Resin,Wood run.txt, without is [Resin, Wood] and script is run.txt.
        string script = args.FirstOrDefault(a => !a.StartsWith("--") && (w < 0 || a != args[w + 1]));
        // The working folder has just become game, so the script's path is taken from its parent,
        // the folder the program started in; with no script, commands come from the keyboard.
        TextReader input = script != null ? new StreamReader(Path.GetFullPath(Path.Combine("..", script))) : Console.In;

        World.Reset();
        // Hooked before loading, so messages shown during start-up are printed too; each further
        // line of a multi-line message is indented under '>   '.
        MessageHud.Shown += (type, text) => Console.WriteLine("> [" + type + "] " + text.Replace("\n", "\n>   "));
        // With console off, no console listener is added, so log lines reach the screen once, only
        // through PrintLog reading the file.
        var plugin = Chainloader.Load<TreeRibbonsPlugin>(console: false);
        s_log = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
        World.Start(dedicated, without);
        Frames.Step(0.02f);
        PrintLog();
        Console.WriteLine("Config: " + plugin.Config.ConfigFilePath);

        string line;
        // Runs until the input ends or a quit line; blank and # lines are skipped and take no
        // frame.
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // Commands are echoed only when read from a script, since typed ones are already on
            // the screen.
            if (script != null) Console.WriteLine("$ " + line);
            if (line == "quit") break;
            // A failing command prints its message after '!' and the loop goes on, for example one
            // with too few words or a number that doesn't parse; the frame after it still runs.
            try { Run(plugin, line, line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) { Console.WriteLine("! " + e.Message); }
            Frames.Step(0.02f);
            PrintLog();
        }
        // Unloading destroys the plug-in's object and ends the frame, and the log is read once
        // more to show lines written while it shut down.
        Chainloader.Unload(plugin);
        PrintLog();
        return 0;
    }

    /// <summary>
    /// Invariant culture, so '1.5' reads as one and a half whatever the machine's locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void Run(BaseUnityPlugin plugin, string line, string[] a)
    {
        // On a dedicated server there is no player, so p is null and a command that uses it
        // throws, which Main catches.
        Player p = Player.m_localPlayer;
        // Taken once, before the command runs, within 5 m; a command that turns the player would
        // still see the old target here, so look asks again after turning.
        GameObject under = p != null ? p.GetHoverObject(5f, out _, out _) : null;
        switch (a[0])
        {
            case "spawn": Say(World.Spawn(a[1], F(a[2]), F(a[3])) != null ? "spawned " + a[1] : "no prefab " + a[1]); break;
            case "move": p.transform.position = new Vector3(F(a[1]), 0f, F(a[2])); break;
            case "look": p.LookAt(new Vector3(F(a[1]), F(a[2]), F(a[3]))); Say("looking at " + (p.GetHoverObject(5f, out _, out _)?.transform.parent?.name ?? "nothing")); break;
            case "give": Say(p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(a[1]), int.Parse(a[2])) ? "given" : "not given: no such item, or no room"); break;
            case "craft": p.Craft(a[1]); break;
            case "use":
                // Matches the first item whose drop prefab has the typed name, not its display
                // name.
                ItemDrop.ItemData item = p.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == a[1]);
                if (item != null) p.UseHotbarItem(item); else Say("no " + a[1] + " in the inventory");
                break;
            // Sets attack for left and secondaryAttack for right, for this one call.
            case "click": p.SetControls(a[1] == "left", false, a[1] == "right", false, false, false); break;
            case "take": p.AltInteract(); break;
            case "hover": Say("hover: " + p.GetHoverText().Replace("\n", "\n  ")); break;
            case "hit": Hit(a[1], p, under); break;
            case "grow": under.GetComponentInParent<Plant>().Grow(); break;
            case "ward": World.Ward(F(a[1]), F(a[2]), F(a[3])); break;
            case "set":
            case "sync":
                // The key is all text between the command word and the first '=', and the value is
                // all text after it, so keys may hold spaces: 'set Ribbon Height = 1.5' gives key
                // 'Ribbon Height' and value '1.5'. A line with no '=' gives a negative length and
                // throws.
                string key = line.Substring(a[0].Length, line.IndexOf('=') - a[0].Length).Trim(), value = line.Substring(line.IndexOf('=') + 1).Trim();
                if (a[0] == "sync") Say(SynchronizationManager.Instance.Synchronize(key, value) ? "synced" : "no admin-only setting " + key);
                else plugin.Config.Entries.First(e => e.Key == key).SetSerializedValue(value);
                break;
            case "admin": SynchronizationManager.Instance.PlayerIsAdmin = a[1] == "on"; break;
            case "player": World.SwitchPlayer(a[1]); break;
            // Any word but 'on' turns the state off.
            case "state": State(p, a[1], a[2] == "on"); break;
            case "tree": Tree(under, a); break;
            case "wait": Frames.Run(F(a[1])); break;
            case "inventory": Inventory(p); break;
            case "world": Show(); break;
            default: Say("unknown command " + a[0]); break;
        }
    }

    static void Say(string text) => Console.WriteLine(text);

    static void Hit(string kind, Player p, GameObject under)
    {
        IDestructible d = under?.GetComponentInParent<IDestructible>();
        if (d == null) { Say("nothing to hit there"); return; }
        // Every hit built here does 30 damage and names the player as attacker, unless the kind
        // below changes that.
        var hit = new HitData { m_damage = 30f, m_attacker = p };
        switch (kind)
        {
            case "remote":
                hit.m_hitType = HitData.HitType.PlayerHit;
                // remote calls the damage RPC directly as a player's hit with sender 0; anything
                // that isn't a TreeBase is cast to Destructible.
                if (d is TreeBase t) t.RPC_Damage(0L, hit); else ((Destructible)d).RPC_Damage(0L, hit);
                break;
            case "fire": Burn(d); break;
            case "spark":
                // Asks again for the collider and point, which Cinder.CanBurn needs.
                p.GetHoverObject(5f, out Collider c, out Vector3 at);
                if (Cinder.CanBurn(c, at)) Burn(d); else Say("the spark doesn't catch");
                break;
            case "destroy": ((Destructible)d).Destroy(null); break;
            default:
                // Other kinds name a HitType, matched without regard to case; creature and tree
                // are short for EnemyHit and Tree, so 'hit structural' gives Structural, and an
                // unknown word throws.
                hit.m_hitType = Enum.Parse<HitData.HitType>(kind switch { "creature" => "EnemyHit", "tree" => "Tree", _ => kind }, true);
                // A creature's hit comes from a new Character named Greydwarf instead of the
                // player.
                if (kind == "creature") (hit.m_attacker = new GameObject("Greydwarf").AddComponent<Character>()).m_name = "Greydwarf";
                d.Damage(hit);
                break;
        }
    }

    static void Burn(IDestructible d)
    {
        // A throwaway Fire burns with its own damage field rather than the hit built above, and is
        // destroyed right after.
        var fire = new GameObject("fire").AddComponent<Fire>();
        fire.DoDamage(d);
        UnityEngine.Object.Destroy(fire.gameObject);
    }

    static void State(Player p, string what, bool on)
    {
        switch (what)
        {
            case "sit": p.m_attached = on; break;
            case "hold": p.m_doodadController = on ? "a ship's helm" : null; break;
            case "place": p.m_placeMode = on; break;
            case "dead": p.m_dead = on; break;
            case "menu": Menu.s_open = on; break;
            case "inventory": InventoryGui.s_open = on; break;
            case "map": Minimap.s_open = on; break;
        }
    }

    // The tree under the sights: its trunk part switched, or the tree moved or scaled.
    static void Tree(GameObject under, string[] a)
    {
        // The hovered collider's parent is taken as the tree, expected to have a child called
        // trunk.
        Transform tree = under.transform.parent;
        if (a[1] == "part") tree.Find("trunk").gameObject.SetActive(a[2] == "on");
        if (a[1] == "scale") tree.localScale = Vector3.one * F(a[2]);
        if (a[1] == "move") tree.position = new Vector3(F(a[2]), 0f, F(a[3]));
    }

    static void Inventory(Player p)
    {
        foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
        {
            ItemDrop.SharedData s = i.m_shared;
            Sprite icon = s.m_icons.FirstOrDefault();
            Say("  " + s.m_name + " x" + i.m_stack + " (" + i.m_dropPrefab.name + ", weight " + s.m_weight + ", stacks to " + s.m_maxStackSize +
                (s.m_teleportable ? ", teleportable" : "") + (icon != null ? ", icon " + icon.texture.width + "x" + icon.texture.height : "") + ")");
        }
        Say("  in hand: " + (p.GetRightItem()?.m_shared.m_name ?? "nothing"));
    }

    /// <summary>
    /// Hashed keys under which a tree's ZDO keeps ribbon data, read back by Show.
    /// </summary>
    static readonly int KeyOn = "sylero_ribbon".GetStableHashCode(), KeyName = "sylero_ribbon_name".GetStableHashCode();
    static readonly int KeyHeight = "sylero_ribbon_height".GetStableHashCode(), KeyDir = "sylero_ribbon_dir".GetStableHashCode();

    static void Show()
    {
        foreach (Component c in UnityEngine.Object.FindObjectsOfType<IDestructible>())
        {
            ZDO zdo = c.GetComponent<ZNetView>().GetZDO();
            if (zdo == null) continue;
            // Anything that isn't a TreeBase is cast to Destructible for its health.
            float health = c is TreeBase t ? t.m_health : ((Destructible)c).m_health;
            // Ribbon details show only when the on flag is set; a missing height prints as -1.00,
            // and the knot direction prints in whole degrees.
            Say("  " + Utils.GetPrefabName(c.gameObject) + " at " + c.transform.position + ", health " + health +
                (zdo.GetBool(KeyOn) ? ", ribbon by " + zdo.GetString(KeyName) + " at " + zdo.GetFloat(KeyHeight, -1f).ToString("0.00") + " m, knot " + zdo.GetFloat(KeyDir).ToString("0") + "°" : ""));
        }
        foreach (ItemDrop i in UnityEngine.Object.FindObjectsOfType<ItemDrop>()) Say("  on the ground: " + i.m_itemData.m_shared.m_name + " at " + i.transform.position);
        foreach (MeshRenderer r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
        {
            if (!r.name.StartsWith("sylero_tree_ribbon")) continue;
            Mesh m = r.GetComponent<MeshFilter>().sharedMesh;
            Transform under = r.transform.parent;
            // The box starts at the first vertex rather than at the origin, so it bounds only the
            // mesh, in world space.
            var box = new Bounds(r.transform.localToWorldMatrix.MultiplyPoint3x4(m.vertices[0]), Vector3.zero);
            foreach (Vector3 v in m.vertices) box.Encapsulate(r.transform.localToWorldMatrix.MultiplyPoint3x4(v));
            // Width comes from the box's x size in metres, so 0.12 m prints as '12 cm across'; a
            // renderer with no parent is reported as in the world.
            Say("  drawn: " + r.name + (under != null ? " under " + under.parent?.name + "/" + under.name : " in the world") + " at " + box.center +
                ", " + m.vertexCount + " vertices, " + m.GetTriangles(0).Length / 3 + " triangles, " + (box.size.x * 100f).ToString("0") + " cm across, " +
                r.sharedMaterial.name + (r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.Off ? ", no shadow" : ""));
        }
    }

    static void PrintLog()
    {
        // Before the first line is logged there is no file, and nothing is printed.
        if (!File.Exists(s_log)) return;
        // ReadWrite sharing lets the file be opened while the disk listener may still append to
        // it.
        using (var f = new FileStream(s_log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            f.Seek(s_logRead, SeekOrigin.Begin);
            string text = new StreamReader(f).ReadToEnd();
            // The offset moves by the UTF-8 bytes just read: after 120 bytes, the next call seeks
            // to 120 and reads only later lines.
            s_logRead += System.Text.Encoding.UTF8.GetByteCount(text);
            // Empty pieces are dropped and a trailing carriage return is removed, so Windows line
            // ends print cleanly.
            foreach (string l in text.Split('\n', StringSplitOptions.RemoveEmptyEntries)) Say(l.TrimEnd('\r'));
        }
    }
}
