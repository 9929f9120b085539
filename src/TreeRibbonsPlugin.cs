using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace TreeRibbons
{
    // Tie a ribbon (an item, from the hotbar) round a tree trunk. A ribboned tree
    // then takes no damage or fire until someone with permission takes the ribbon
    // off again.
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class TreeRibbonsPlugin : BaseUnityPlugin
    {
        public const string Guid = "sylero.TreeRibbons";
        public const string ModName = "TreeRibbons";
        public const string Version = "1.0.6";

        // The custom item a player uses from the hotbar: a strip of red cloth, a copy
        // of an ordinary vanilla cloth item with a different name, icon and recipe.
        internal const string ItemPrefabName = "sylero_TreeRibbon";

        internal const string DefaultRecipe = "LeatherScraps:1,Raspberry:2";
        internal const string RulesSection = "1 - Ribbons";
        internal const string DisplaySection = "2 - Display";
        internal const string TyingSection = "3 - Tying";

        internal static ManualLogSource Log;

        // Set by the host.
        internal static ConfigEntry<string> Recipe;
        internal static ConfigEntry<bool> Protect;
        internal static ConfigEntry<bool> AlsoSmall;
        internal static ConfigEntry<WhoCanUntie> WhoUnties;

        // Per player.
        internal static ConfigEntry<bool> ShowRibbons;
        internal static ConfigEntry<bool> HitMessage;
        internal static ConfigEntry<bool> AimHeight;
        internal static ConfigEntry<bool> SwayWithTree;
        internal static GameObject Item;            // The ribbon item's custom prefab.
        internal static string ItemName;            // Its display name, for spotting a dropped copy.

        Harmony m_harmony;

        internal const string HostNote = "Set by the host.";
        internal const string OwnNote = "Each player's own setting.";

        // The cost last written to the log, so an unchanged one is not logged again.
        static string s_appliedRecipe;

        void Awake()
        {
            Log = Logger;
            BindConfig(Config);
            // Saving straight after binding writes every setting, with its default, into the
            // config file, so a host can edit it before the first game.
            Config.Save();

            // Only these two settings change how a drawn ribbon looks, so only they ask the
            // ribbons to redraw.
            ShowRibbons.SettingChanged += delegate { Ribbons.LookChanged(); };
            SwayWithTree.SettingChanged += delegate { Ribbons.LookChanged(); };

            m_harmony = new Harmony(Guid);
            m_harmony.PatchAll(typeof(Protection));
            m_harmony.PatchAll(typeof(SaplingRibbons));
            m_harmony.PatchAll(typeof(RibbonAim));

            // Item setup puts the custom item next to the vanilla ones Jotunn
            // knows about, which has to wait until those are available. It reads
            // the config, so the object setup runs after the bindings.
            PrefabManager.OnVanillaPrefabsAvailable += AddItem;
            // A synced recipe from the host replaces the local one; applying it here keeps a
            // client's workbench cost matching the host's.
            SynchronizationManager.OnConfigurationSynchronized += (sender, e) => { ApplyRecipe(); };
            Recipe.SettingChanged += delegate { ApplyRecipe(); };
            // The recipe exists in the item table only after Jotunn has registered the items, so
            // the first apply has to wait for this.
            ItemManager.OnItemsRegistered += ApplyRecipe;
            FileLog.Info(Log, ModName + " " + Version + " loaded. Ribboned trees " + (Protect.Value ? "cannot be harmed" : "are only marked") + ".");
            Log.LogInfo(ModName + " " + Version + " loaded.");
        }

        void Update()
        {
            Ribbons.Tick();
            RibbonAim.Tick();
        }

        void OnDestroy()
        {
            if (m_harmony != null) m_harmony.UnpatchSelf();
        }

        // A note at the end of the description, so the config window says who owns a setting.
        internal static string WithNote(string description, string note)
        {
            description = (description ?? "").TrimEnd();
            // Keeps the note from being added twice when the description already ends with it, as
            // with a description bound again.
            if (description.EndsWith(note)) return description;
            if (description.Length == 0) return note;
            // A sentence that already ends gets just a space; anything else gets a full stop
            // first, so "Off: no message" becomes "Off: no message. Set by the host."
            return description + (description.EndsWith(".") || description.EndsWith(")") ? " " : ". ") + note;
        }

        // A setting only an admin may change: a config entry tagged IsAdminOnly.
        private static ConfigEntry<T> Synced<T>(ConfigFile cfg, string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            // IsAdminOnly tags the entry for Jotunn's config sync, so the host's value is the one
            // every player uses.
            return cfg.Bind(section, key, value, new ConfigDescription(WithNote(description, HostNote), range, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        // An own setting: each player's own copy.
        private static ConfigEntry<T> Own<T>(ConfigFile cfg, string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            return cfg.Bind(section, key, value, new ConfigDescription(WithNote(description, OwnNote), range));
        }

        internal static void BindConfig(ConfigFile cfg)
        {
            Recipe = Synced(cfg, RulesSection, "Tree ribbon recipe", DefaultRecipe,
                "Cost of one Tree ribbon, made at a workbench, as Item:Amount pairs separated by commas "
                + "(item names are prefab names, like LeatherScraps, Raspberry, LinenThread). A change counts "
                + "at once, also for players already in the game.");
            Protect = Synced(cfg, RulesSection, "Ribboned trees cannot be harmed", true,
                "A tree with a ribbon tied round it takes no damage from anything: axes and other weapons, "
                + "arrows, creatures, other trees falling on it, fire, explosions and other mods. A swing at "
                + "it stops there without a mark, and fire doesn't catch on it. Off: a ribbon only marks a "
                + "tree; it can be cut down like any other, and its ribbon drops where it stood.");
            AlsoSmall = Synced(cfg, RulesSection, "Small trees, stumps and saplings", true,
                "Ribbons can also be tied to small trees, tree stumps and old fallen logs, and to tree "
                + "saplings (the ribbon stays on the tree a sapling grows into). Off: ribbons only go on "
                + "standing trees; ribbons already tied keep working.");
            WhoUnties = Synced(cfg, RulesSection, "Who can take ribbons off", WhoCanUntie.WardAccess,
                "WardAccess: anyone a ward there lets in (anyone, where there is no ward). WhoTiedIt: only the "
                + "player who tied the ribbon, or an admin, and only where a ward lets them in. Tying a ribbon "
                + "always needs a ward's permission.");

            ShowRibbons = Own(cfg, DisplaySection, "Show ribbons", true,
                "Draws a red ribbon round the trunk of every ribboned tree, with a knot and two hanging ends. "
                + "Off: no ribbons are drawn on your screen; the trees stay protected, and looking at one "
                + "still tells you it has a ribbon.");
            SwayWithTree = Own(cfg, DisplaySection, "Ribbons sway with the tree", true,
                "A ribbon moves with its trunk as the wind sways the tree, drawn the way the tree itself is "
                + "drawn. Off: ribbons stay still while the tree sways.");
            AimHeight = Own(cfg, TyingSection, "Aim the ribbon", true,
                "Using a ribbon from the hotbar on a tree shows the ribbon on the trunk where you look, at that "
                + "height, and it follows as you aim: left click ties it there, right click puts it away. "
                + "Aiming also stops by itself when you look at no trunk for " + RibbonAim.GiveUpAfter.ToString("0") + " seconds, walk "
                + "away from the tree, take something else in hand, or sit down or take hold of something. "
                + "Off: it is tied straight away, at chest height, round the tree you look at.");
            HitMessage = Own(cfg, DisplaySection, "Message when you hit one", true,
                "When you hit a ribboned tree, a short message says it can't be cut (at most every " + Ribbons.MessageEvery.ToString("0") + " seconds). Off: no message.");
        }

        void AddItem()
        {
            // Unsubscribes first, so the item is added only once even if the event fires again, as
            // after a return to the main menu.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItem;

            try
            {
                // A cloth item to copy; the first of them that exists in the game.
                string source = null;
                foreach (string candidate in BaseItems)
                {
                    if (PrefabManager.Instance.GetPrefab(candidate) != null) { source = candidate; break; }
                }
                // Without any of the base items the copy cannot be made, so the ribbon is not
                // added at all rather than added broken.
                if (source == null)
                {
                    Log.LogError("No vanilla cloth item found to make the Tree ribbon from. The ribbon is not added.");
                    return;
                }

                var config = new ItemConfig
                {
                    Name = "Tree ribbon",
                    Description = "A strip of red cloth. Use it from your hotbar while looking at a tree, aim at the "
                        + "trunk and left click to tie it round there; that tree is then safe from axes, creatures, "
                        + "falling trees and fire. Shift+E on the tree takes the ribbon off again.",
                    CraftingStation = CraftingStations.Workbench,
                    MinStationLevel = 1,
                    Requirements = ParseRecipe(Recipe.Value),
                    Weight = 0.1f,
                    StackSize = 20
                };

                // The ribbon's own artwork; fall back to a small generated icon
                // if the file is missing.
                Sprite icon = LoadIcon();
                if (icon != null) config.Icons = new[] { icon };

                var item = new CustomItem(ItemPrefabName, source, config);
                if (item.ItemPrefab == null || item.ItemDrop == null)
                {
                    Log.LogError("Could not make the Tree ribbon item (copying " + source + " failed).");
                    return;
                }
                ItemManager.Instance.AddItem(item);
                Item = item.ItemPrefab;

                // These are set on the shared data after the copy, so the values on the ribbon are
                // these and not whatever the copied item carried.
                var data = item.ItemDrop.m_itemData.m_shared;
                // Kept so IsRibbon can still spot a copy whose drop prefab is missing, going by
                // the display name alone.
                ItemName = data.m_name;
                data.m_teleportable = true;
                data.m_maxStackSize = 20;
                data.m_weight = 0.1f;

                FileLog.Info(Log, "Tree ribbon item added (" + Recipe.Value + "; looks like " + source + " on the ground).");
            }
            catch (Exception e)
            {
                Log.LogError("Adding the Tree ribbon item failed: " + e);
            }
        }

        // Cloth items to copy the ribbon from, red fabric first.
        internal static readonly string[] BaseItems = { "JuteRed", "LinenThread", "LeatherScraps" };

        // Items named in the recipe that don't exist, warned about once each.
        private static readonly HashSet<string> s_warned = new HashSet<string>();

        // The ribbon item itself, any instance: held in the hotbar, on the ground
        // or in an inventory.
        internal static bool IsRibbon(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            // The prefab name is checked first; the name check alone would also match any other
            // item sharing the same display name.
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == ItemPrefabName) return true;
            return ItemName != null && item.m_shared.m_name == ItemName;
        }

        // The recipe as Jotunn requirements; a recipe of nothing comes out as one LeatherScraps.
        internal static RequirementConfig[] ParseRecipe(string recipe)
        {
            var list = new List<RequirementConfig>();
            foreach (KeyValuePair<string, int> pair in Parse(recipe))
                list.Add(new RequirementConfig { Item = pair.Key, Amount = pair.Value, Recover = true });
            // An empty or fully invalid recipe never yields a free item: it falls back to a cost
            // of one LeatherScraps.
            if (list.Count == 0)
                list.Add(new RequirementConfig { Item = "LeatherScraps", Amount = 1, Recover = true });
            return list.ToArray();
        }

        // Item:Amount pairs separated by commas; an entry without a name or a positive
        // amount is left out.
        internal static List<KeyValuePair<string, int>> Parse(string recipe)
        {
            var list = new List<KeyValuePair<string, int>>();
            // A null recipe reads as empty. "Raspberry:2, :3, Resin:0, Wood" keeps only Raspberry
            // 2, since an entry needs a name, one colon and a positive whole amount.
            foreach (string part in (recipe ?? "").Split(','))
            {
                string[] bits = part.Split(':');
                int n;
                if (bits.Length == 2 && int.TryParse(bits[1].Trim(), out n) && n > 0 && bits[0].Trim().Length > 0)
                    list.Add(new KeyValuePair<string, int>(bits[0].Trim(), n));
            }
            return list;
        }

        // Puts the Recipe setting's cost on the ribbon's recipe in the game's item table.
        internal static void ApplyRecipe()
        {
            try
            {
                if (Recipe == null || ObjectDB.instance == null || ObjectDB.instance.m_recipes == null) return;
                // LeatherScraps doubles as the sign that the vanilla items are in the table, and
                // it is also the fallback cost Build needs.
                if (ObjectDB.instance.GetItemPrefab("LeatherScraps") == null) return;   // vanilla items not built yet

                Piece.Requirement[] resources = null;
                foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                {
                    if (recipe == null || recipe.m_item == null || recipe.m_item.gameObject.name != ItemPrefabName) continue;
                    // Built lazily, once, and only if the ribbon's recipe is present, so an
                    // unknown item is not warned about before the recipe exists.
                    if (resources == null) resources = Build(Recipe.Value);
                    recipe.m_resources = resources;
                }
                // Null here means no ribbon recipe was found in the table, so there is nothing to
                // log.
                if (resources == null) return;

                var names = new List<string>();
                foreach (Piece.Requirement req in resources)
                    names.Add(req.m_resItem.name + " " + req.m_amount);
                string cost = string.Join(", ", names.ToArray());
                // The same cost is applied on several events, so it is logged only when the result
                // differs from the last one logged.
                if (cost != s_appliedRecipe)
                {
                    s_appliedRecipe = cost;
                    FileLog.Info(Log, "Tree ribbon cost: " + cost);
                }
            }
            catch (Exception e) { Log.LogWarning("Setting the Tree ribbon's cost failed: " + e.Message); }
        }

        // An item that is not in the game is skipped with a warning, and a recipe of
        // nothing else comes out as one LeatherScraps.
        static Piece.Requirement[] Build(string recipe)
        {
            var list = new List<Piece.Requirement>();
            foreach (KeyValuePair<string, int> pair in Parse(recipe))
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(pair.Key);
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    // HashSet.Add returns false for a name seen before, so each missing item is
                    // warned about only once per session.
                    if (s_warned.Add(pair.Key)) Log.LogWarning("Tree ribbon recipe: there is no item called \"" + pair.Key + "\", so it is left out.");
                    continue;
                }
                list.Add(new Piece.Requirement { m_resItem = drop, m_amount = pair.Value, m_recover = true });
            }
            if (list.Count == 0)
            {
                GameObject source = ObjectDB.instance.GetItemPrefab("LeatherScraps");
                ItemDrop drop = source != null ? source.GetComponent<ItemDrop>() : null;
                if (drop != null) list.Add(new Piece.Requirement { m_resItem = drop, m_amount = 1, m_recover = true });
            }
            return list.ToArray();
        }

        // The item's sprite: the artwork embedded in the plugin, or a generated
        // icon when it can't be loaded.
        static Sprite LoadIcon()
        {
            Texture2D tex = null;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TreeRibbons.ribbon.png"))
                {
                    if (stream != null)
                    {
                        byte[] data = new byte[stream.Length];
                        int done = 0;
                        // Read may return fewer bytes than asked, so it loops until the buffer is
                        // full or the stream ends.
                        while (done < data.Length)
                        {
                            int got = stream.Read(data, done, data.Length - done);
                            if (got <= 0) break;
                            done += got;
                        }
                        // The 2x2 size is a placeholder; LoadImage resizes the texture to the
                        // image's own size.
                        tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (!ImageConversion.LoadImage(tex, data)) tex = null;
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not load the Tree ribbon icon: " + e.Message);
                tex = null;
            }
            try
            {
                if (tex == null)
                {
                    // The fallback: a small generated icon of the same shape, never blank.
                    tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                    tex.SetPixels32(RibbonDesign.IconPixels(64));
                    tex.Apply(false);
                }
                tex.name = "sylero_treeribbon_icon";
                // The pivot is the centre, and the rect covers the whole texture, whichever of the
                // two textures it is.
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not make the Tree ribbon icon: " + e.Message);
                return null;
            }
        }
    }
}
