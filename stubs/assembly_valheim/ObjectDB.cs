// Stand-in for Valheim's assembly_valheim: ObjectDB, the registry of item prefabs.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;

    // Item prefabs; each carries an ItemDrop. Mods register theirs with m_items.Add(prefab).
    public List<GameObject> m_items = new List<GameObject>();

    public static ObjectDB instance
    {
        get { return m_instance; }
    }

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name)
            {
                return item;
            }
        }
        return null;
    }
}
