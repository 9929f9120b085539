// Stands in for the game's network side: whether this is a dedicated server, the scene of
// networked objects with its prefabs, each placed object's view and its saved data (ZDO), and
// the stable string hash that keys that data.
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same number for the same text on every machine and every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i + 1 < str.Length) b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    internal bool m_dedicated;
    public bool IsDedicated() => m_dedicated;
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public uint DataRevision { get; private set; }

    private T Get<T>(int key, T otherwise) => m_values.TryGetValue(key, out object v) && v is T t ? t : otherwise;
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);

    private void Put(int hash, object value)
    {
        m_values[hash] = value;
        DataRevision++;
    }

    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private bool m_owner = true;

    // Only an object placed in the world gets its data.
    private void Awake()
    {
        if (ZNetScene.instance != null) m_zdo = new ZDO();
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_owner;
    public void ClaimOwnership() => m_owner = true;
    internal void ResetZDO() => m_zdo = null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    // Prefabs wait under a switched-off object, so nothing of theirs wakes until copied out.
    private static GameObject s_prefabRoot;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);

    internal static Transform PrefabRoot
    {
        get
        {
            if (s_prefabRoot == null)
            {
                s_prefabRoot = new GameObject("_Prefabs");
                s_prefabRoot.SetActive(false);
            }
            return s_prefabRoot.transform;
        }
    }

    // A prefab of the game's: a copy of the given object kept among the prefabs.
    public static GameObject Prefab(GameObject source)
    {
        GameObject copy = GameObject.Copy(source, PrefabRoot);
        copy.name = source.name;
        return copy;
    }

    // An object leaves the world: its data goes at once, the object at the frame's end.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null) view.ResetZDO();
        Object.Destroy(go);
    }
}
