// Stand-in for the game's ObjectDB (the item prefabs by name and hash) and Game (the running
// session), written for this project from the bundle's callers.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && Utils.GetPrefabName(item).GetStableHashCode() == hash) return item;
        }
        return null;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake()
    {
        instance = this;
    }

    // The session starts: the routed calls of this world become available.
    private void Start()
    {
        if (ZRoutedRpc.instance == null) new ZRoutedRpc(ZNet.instance != null && ZNet.instance.IsServer());
    }
}
