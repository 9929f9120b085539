// Stands in for the game's items: the item table (ObjectDB) with its recipes, a recipe's
// requirements, an item's data, and an inventory of a fixed number of slots.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);
    public Recipe GetRecipe(string itemName) => m_recipes.Find(r => r.m_item != null && r.m_item.gameObject.name == itemName);
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public string m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public float m_weight = 1f;
        public int m_maxStackSize = 1;
        public bool m_teleportable = true;
        public float m_damage;
        public Sprite[] m_icons = new Sprite[0];
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    /// <summary>
    /// The slots here are only a count, with no grid positions, unlike the game's inventory of a
    /// width by a height.
    /// </summary>
    private readonly int m_slots;

    public Inventory(int slots) { m_slots = slots; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int CountItems(string name) { int n = 0; foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_name == name) n += i.m_stack; return n; }

    // All of them or none: false when the slots can't hold them.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.SharedData shared = drop.m_itemData.m_shared;
        int max = Math.Max(1, shared.m_maxStackSize), room = (m_slots - m_inventory.Count) * max;
        foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_name == shared.m_name) room += max - i.m_stack;
        if (room < amount) return false;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (i.m_shared.m_name != shared.m_name) continue;
            int put = Math.Min(amount, max - i.m_stack);
            i.m_stack += put;
            amount -= put;
        }
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(amount, max);
            amount -= item.m_stack;
            m_inventory.Add(item);
        }
        return true;
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData i in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (i.m_shared.m_name != name) continue;
            int take = Math.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
    }
}
