// Stands in for the Jotunn mod library: its GUID, the network compatibility attribute, item and
// recipe configs, custom items copied from the game's prefabs, and the managers that put them
// into the game and pass the server's admin-only settings on.
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
        public bool Recover;
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
        public float Weight = -1f;
        public int StackSize = -1;
        public Sprite[] Icons;
    }

    // Tags a config entry for the configuration manager and Jotunn's config sync.
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }

        // A copy of the base prefab under the new name, with the config put on its own item data.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            Config = itemConfig;
            GameObject source = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            if (source == null) return;
            ItemPrefab = ZNetScene.Prefab(source);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null) return;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            ItemDrop.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig.Name != null) shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) shared.m_description = itemConfig.Description;
            if (itemConfig.Weight >= 0f) shared.m_weight = itemConfig.Weight;
            if (itemConfig.StackSize > 0) shared.m_maxStackSize = itemConfig.StackSize;
            if (itemConfig.Icons != null) shared.m_icons = itemConfig.Icons;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        public GameObject GetPrefab(string name) => ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;

        // The host's part: the game's prefabs are loaded.
        public static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        public static void Reset() => OnVanillaPrefabsAvailable = null;
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;
        private readonly List<CustomItem> m_items = new List<CustomItem>();

        public bool AddItem(CustomItem item)
        {
            m_items.Add(item);
            return true;
        }

        // The host's part, as ObjectDB fills: the custom items and their recipes go in, each
        // requirement's name resolved to the game's item; one that names no item is left out.
        public static void Register(ObjectDB db)
        {
            foreach (CustomItem item in Instance.m_items)
            {
                db.m_items.Add(item.ItemPrefab);
                var recipe = new Recipe
                {
                    name = "Recipe_" + item.ItemPrefab.name,
                    m_item = item.ItemDrop,
                    m_craftingStation = item.Config.CraftingStation,
                    m_minStationLevel = item.Config.MinStationLevel
                };
                var resources = new List<Piece.Requirement>();
                foreach (RequirementConfig req in item.Config.Requirements)
                {
                    ItemDrop drop = db.GetItemPrefab(req.Item)?.GetComponent<ItemDrop>();
                    if (drop != null) resources.Add(new Piece.Requirement { m_resItem = drop, m_amount = req.Amount, m_recover = req.Recover });
                }
                recipe.m_resources = resources.ToArray();
                db.m_recipes.Add(recipe);
            }
            OnItemsRegistered?.Invoke();
        }

        public static void Reset()
        {
            OnItemsRegistered = null;
            Instance.m_items.Clear();
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
        public bool PlayerIsAdmin { get; set; }

        // The host's part: the server's value put on the admin-only entry of that key, then the
        // event; false when no plug-in has such an entry.
        public bool Synchronize(string key, string value)
        {
            bool found = false;
            foreach (BepInEx.BaseUnityPlugin plugin in Chainloader.Plugins)
                foreach (ConfigEntryBase entry in plugin.Config.Entries)
                    if (entry.Key == key && Array.Exists(entry.Description.Tags, t => t is ConfigurationManagerAttributes a && a.IsAdminOnly == true))
                    {
                        // The server's value is used, not written into this player's own file.
                        entry.ConfigFile.SaveOnConfigSet = false;
                        entry.SetSerializedValue(value);
                        entry.ConfigFile.SaveOnConfigSet = true;
                        found = true;
                    }
            if (found) OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs());
            return found;
        }

        public static void Reset()
        {
            OnConfigurationSynchronized = null;
            Instance.PlayerIsAdmin = false;
        }
    }
}
