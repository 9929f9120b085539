// Stands in for the game's characters and what a player sees and does: the local player with
// inventory, hands and camera; messages on screen; open menus; localization of key names; and
// prefab names. The host's part drives a player: use an item from the hotbar, click, Shift+E,
// hover, craft.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_dead;
    public virtual string GetHoverName() => m_name;
    public bool IsDead() => m_dead;
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected Inventory m_inventory = new Inventory(8);
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    // Into the hand, or out of it when it is there already.
    public void EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = m_rightItem == item ? null : item;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private long m_playerID;
    public bool m_attached, m_placeMode;
    public object m_doodadController;
    // How far from the player's feet an interaction and a swing reach.
    private const float InteractRange = 5f, SwingRange = 3f;

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_name;
    public bool IsAttached() => m_attached;
    public object GetDoodadController() => m_doodadController;
    public bool InPlaceMode() => m_placeMode;

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == m_localPlayer) MessageHud.Show(type, Localization.instance.Localize(msg));
    }

    // The host's part: a player placed in the world, with its camera at its eyes.
    public static Player Spawn(string name, long id, Vector3 at, int slots)
    {
        var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        go.transform.position = at;
        Player p = go.AddComponent<Player>();
        p.m_name = name;
        p.m_playerID = id;
        p.m_inventory = new Inventory(slots);
        m_localPlayer = p;
        GameCamera cam = GameCamera.instance != null ? GameCamera.instance : new GameObject("Main Camera").AddComponent<GameCamera>();
        cam.transform.SetParent(go.transform, false);
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        cam.transform.localRotation = Quaternion.identity;
        return p;
    }

    // The player turns toward the point, and the camera looks at it.
    public void LookAt(Vector3 point)
    {
        Vector3 flat = point - transform.position;
        flat.y = 0f;
        if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
        Transform cam = GameCamera.instance.transform;
        cam.rotation = Quaternion.LookRotation(point - cam.position);
    }

    // What is under the sights within reach, with the point hit.
    public GameObject GetHoverObject(float range, out Collider collider, out Vector3 point)
    {
        collider = null;
        point = Vector3.zero;
        Transform cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, ~(1 << LayerMask.NameToLayer("character")), QueryTriggerInteraction.Collide) ||
            Vector3.Distance(transform.position, hit.point) > range) return null;
        collider = hit.collider;
        point = hit.point;
        return hit.collider.gameObject;
    }

    public string GetHoverText()
    {
        Hoverable h = GetHoverObject(InteractRange, out _, out _)?.GetComponentInParent<Hoverable>();
        return h != null ? Localization.instance.Localize(h.GetHoverText()) : "";
    }

    // From the hotbar: used on what is under the sights, or else taken in hand.
    public void UseHotbarItem(ItemDrop.ItemData item)
    {
        Interactable target = GetHoverObject(InteractRange, out _, out _)?.GetComponentInParent<Interactable>();
        if (target != null && target.UseItem(this, item)) return;
        EquipItem(item);
    }

    // Shift+E: the alternative interaction with what is under the sights.
    public bool AltInteract()
    {
        Interactable target = GetHoverObject(InteractRange, out _, out _)?.GetComponentInParent<Interactable>();
        return target != null && target.Interact(this, false, true);
    }

    // The controls of one frame: a left click swings what is in hand at what is under the sights.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetControls(bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold)
    {
        if (!attack || m_dead) return;
        GameObject go = GetHoverObject(SwingRange, out Collider collider, out Vector3 point);
        if (go != null) new Attack { m_character = this }.DoMeleeAttack(go, collider, point);
    }

    // Made when the inventory holds the recipe's resources, which go.
    public bool Craft(string itemName)
    {
        Recipe recipe = ObjectDB.instance.GetRecipe(itemName);
        if (recipe == null) { Message(MessageHud.MessageType.Center, "There is no recipe for " + itemName); return false; }
        foreach (Piece.Requirement req in recipe.m_resources)
            if (m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount)
            {
                Message(MessageHud.MessageType.Center, "Missing requirements: " + req.m_resItem.m_itemData.m_shared.m_name + " " + req.m_amount);
                return false;
            }
        foreach (Piece.Requirement req in recipe.m_resources) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        if (!m_inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount)) { Message(MessageHud.MessageType.Center, "Inventory full"); return false; }
        Message(MessageHud.MessageType.TopLeft, "Crafted " + recipe.m_item.m_itemData.m_shared.m_name);
        return true;
    }
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static readonly List<string> Messages = new List<string>();
    public static event Action<MessageType, string> Shown;

    internal static void Show(MessageType type, string text)
    {
        Messages.Add(text);
        Shown?.Invoke(type, text);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
}

public static class InventoryGui
{
    public static bool s_open;
    public static bool IsVisible() => s_open;
}

public static class Menu
{
    public static bool s_open;
    public static bool IsVisible() => s_open;
}

public static class Minimap
{
    public static bool s_open;
    public static bool IsOpen() => s_open;
}

public class Localization
{
    public static Localization instance = new Localization();
    // The player's key bindings, by the names the game gives them.
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string> { { "KEY_Use", "E" }, { "KEY_AltPlace", "Left Shift" } };

    public string Localize(string text) =>
        text == null ? null : Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

public static class Utils
{
    // The prefab's name, without what the engine adds to a copy's.
    public static string GetPrefabName(GameObject go)
    {
        string n = go.name;
        int clone = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? n.Substring(0, clone) : n).Trim();
    }
}
