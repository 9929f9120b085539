// Stands in for the rest of the game the mod touches: plants that grow into trees, hover text,
// what can be hovered and interacted with, and wards. Then the host's part: a world of the
// game's prefabs (cloth items, pieces, trees, small trees, stumps, logs and saplings, each tree
// with a trunk collider and a many-sided trunk mesh on a part of its own), its start, and what a
// host does in it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_text);

    public string GetHoverName() => Localization.instance.Localize(m_text);
}

public class Plant : MonoBehaviour, Hoverable
{
    public string m_name = "Sapling";
    public GameObject[] m_grownPrefabs = new GameObject[0];

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n(Healthy)";

    // One of the grown prefabs takes the sapling's place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Grow()
    {
        GameObject grown = UnityEngine.Object.Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
        return grown;
    }
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    // The wards here let nobody in but their builder, who is someone else.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea a in m_allAreas)
        {
            Vector3 d = a.transform.position - point;
            d.y = 0f;
            if (a.isActiveAndEnabled && d.magnitude < a.m_radius + radius) return false;
        }
        return true;
    }
}

// The host's part: a new world, its start and what is done in it.
public static class World
{
    public static void Reset()
    {
        Frames.Reset();
        PrefabManager.Reset();
        ItemManager.Reset();
        SynchronizationManager.Reset();
        MessageHud.Messages.Clear();
        InventoryGui.s_open = Menu.s_open = Minimap.s_open = false;
        Player.m_localPlayer = null;
        GameCamera.instance = null;
        ZNet.instance = null;
        ZNetScene.instance = null;
        ObjectDB.instance = null;
        PrivateArea.m_allAreas.Clear();
    }

    // The prefabs are loaded, ObjectDB fills, and a player stands in the world (none on a
    // dedicated server); the items named in without are left out.
    public static void Start(bool dedicated, params string[] without)
    {
        var net = new GameObject("_NetScene");
        ZNet.instance = net.AddComponent<ZNet>();
        ZNet.instance.m_dedicated = dedicated;
        ZNetScene.instance = net.AddComponent<ZNetScene>();
        ObjectDB.instance = net.AddComponent<ObjectDB>();

        foreach (string[] item in new[]
        {
            new[] { "JuteRed", "Red jute", "1", "50" }, new[] { "LinenThread", "Linen thread", "0.2", "50" },
            new[] { "LeatherScraps", "Leather scraps", "0.5", "50" }, new[] { "Raspberry", "Raspberries", "0.1", "50" },
            new[] { "Wood", "Wood", "2", "50" }, new[] { "AxeBronze", "Bronze axe", "2", "1" }
        })
        {
            if (Array.IndexOf(without, item[0]) >= 0) continue;
            ItemDrop drop = Prefab(item[0], "item").AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = item[1];
            drop.m_itemData.m_shared.m_weight = float.Parse(item[2], System.Globalization.CultureInfo.InvariantCulture);
            drop.m_itemData.m_shared.m_maxStackSize = int.Parse(item[3]);
            drop.m_itemData.m_shared.m_damage = item[0] == "AxeBronze" ? 30f : 0f;
            ObjectDB.instance.m_items.Add(drop.gameObject);
        }

        Shader piece = Shader.Find("Custom/Piece") ?? new Shader("Custom/Piece", "_Color", "_MainTex", "_BumpMap", "_MetalTex", "_EmissionColor");
        foreach (string name in new[] { "piece_workbench", "piece_chest_wood", "wood_floor" })
        {
            GameObject go = Prefab(name, "piece");
            go.AddComponent<Piece>();
            Part(go, "model", "piece").AddComponent<MeshRenderer>().sharedMaterial = new Material(piece) { name = name.Replace("piece_", "") + "_mat" };
        }

        Tree("Beech1", 0.3f, 12f, 60f, true, true);
        Tree("Birch1", 0.25f, 10f, 60f, false, true);
        Tree("SwampTree1", 0.5f, 14f, 60f, false, false);
        Tree("FirTree_small", 0.1f, 3f, 20f, true, true);
        Tree("Beech_Stub", 0.3f, 0.6f, 20f, true, true);
        Tree("FirTree_oldLog", 0.25f, 0.5f, 20f, true, true).AddComponent<HoverText>().m_text = "Old log";
        Tree("Beech_Sapling", 0.03f, 0.6f, 5f, true, true, "Beech1");
        Tree("sapling_carrot", 0.02f, 0.3f, 5f, true, true, "Pickable_Carrot");

        PrefabManager.VanillaPrefabsAvailable();
        ItemManager.Register(ObjectDB.instance);
        if (!dedicated) Player.Spawn("Ralf", 1001, Vector3.zero, 8);
    }

    private static GameObject Prefab(string name, string layer)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(ZNetScene.PrefabRoot, false);
        go.AddComponent<ZNetView>();
        ZNetScene.instance.m_prefabs.Add(go);
        return go;
    }

    private static GameObject Part(GameObject parent, string name, string layer)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    // A tree, or a small tree, stump or log (a Destructible of the tree kind), or a sapling (a
    // plant growing into the named prefab): a trunk collider and a prism trunk on parts of their
    // own, the bark swaying with the wind, leaves above on the taller ones.
    private static GameObject Tree(string name, float radius, float height, float health, bool readable, bool solid, string grows = null)
    {
        GameObject go = Prefab(name, "static_solid");
        string kind = name.Substring(0, name.IndexOfAny(new[] { '_', '1' })).ToLowerInvariant();
        if (height >= 10f) go.AddComponent<TreeBase>().m_health = health;
        else
        {
            Destructible d = go.AddComponent<Destructible>();
            d.m_health = health;
            d.m_destructibleType = grows == null ? DestructibleType.Tree : DestructibleType.Default;
        }
        if (grows != null)
        {
            Plant plant = go.AddComponent<Plant>();
            plant.m_name = name.Replace('_', ' ');
            plant.m_grownPrefabs = new[] { ZNetScene.instance.GetPrefab(grows) ?? Prefab(grows, "Default") };
        }

        var v = new List<Vector3>();
        var bark = new List<int>();
        var leaves = new List<int>();
        Prism(v, bark, radius, 0f, height);
        if (height >= 3f) Prism(v, leaves, radius * 8f, height * 0.6f, height);
        var mesh = new Mesh { name = name + "_trunk" };
        mesh.SetVertices(v);
        mesh.SetTriangles(bark, 0);
        mesh.SetTriangles(leaves, 1);
        mesh.RecalculateBounds();
        if (!readable) mesh.UploadMeshData(true);
        GameObject trunk = Part(go, "trunk", "Default");
        trunk.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer mr = trunk.AddComponent<MeshRenderer>();
        Shader sway = Shader.Find("Custom/Vegetation") ?? new Shader("Custom/Vegetation", "_Color", "_MainTex", "_BumpMap", "_SwayDistance", "_MossAlpha", "_MossBlend", "_EmissiveTex", "_EmissionColor");
        mr.sharedMaterials = new[] { new Material(sway) { name = kind + "_bark" }, new Material(sway) { name = kind + "_leaves" } };
        go.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.5f, new Renderer[] { mr }) });

        CapsuleCollider c = Part(go, "collider", "static_solid").AddComponent<CapsuleCollider>();
        c.radius = radius;
        c.height = height;
        c.center = new Vector3(0f, height * 0.5f, 0f);
        c.isTrigger = !solid;
        return go;
    }

    // The sides of an upright ten-sided prism.
    private static void Prism(List<Vector3> v, List<int> t, float r, float y0, float y1)
    {
        int start = v.Count;
        for (int i = 0; i < 10; i++)
        {
            double a = i * Math.PI / 5.0;
            v.Add(new Vector3((float)Math.Sin(a) * r, y0, (float)Math.Cos(a) * r));
            v.Add(new Vector3((float)Math.Sin(a) * r, y1, (float)Math.Cos(a) * r));
        }
        for (int i = 0; i < 10; i++)
        {
            int b0 = start + 2 * i, b1 = start + 2 * ((i + 1) % 10);
            t.AddRange(new[] { b0, b1, b0 + 1, b1, b1 + 1, b0 + 1 });
        }
    }

    public static GameObject Spawn(string prefab, float x, float z)
    {
        GameObject p = ZNetScene.instance.GetPrefab(prefab);
        return p != null ? UnityEngine.Object.Instantiate(p, new Vector3(x, 0f, z), Quaternion.identity) : null;
    }

    public static PrivateArea Ward(float x, float z, float radius)
    {
        var go = new GameObject("guard_stone");
        go.transform.position = new Vector3(x, 0f, z);
        PrivateArea ward = go.AddComponent<PrivateArea>();
        ward.m_radius = radius;
        return ward;
    }

    // Another player takes the local player's place.
    public static Player SwitchPlayer(string name)
    {
        Player old = Player.m_localPlayer;
        Player p = Player.Spawn(name, old.GetPlayerID() + 1, old.transform.position, 8);
        p.transform.rotation = old.transform.rotation;
        UnityEngine.Object.Destroy(old.gameObject);
        return p;
    }
}
