// Stand-in for Jotunn (Jötunn, the Valheim modding library): Jotunn.Managers.PrefabManager, which adds mods' prefabs to the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Jotunn.Managers;

public class PrefabManager
{
    private static PrefabManager _instance;

    private readonly List<GameObject> _prefabs = new List<GameObject>();

    // The ObjectDB the prefabs went to, and how many of them it got.
    private ObjectDB _db;
    private int _added;

    public static PrefabManager Instance
    {
        get { return _instance ??= new PrefabManager(); }
    }

    // Keeps the prefab; it reaches ObjectDB.m_items once ObjectDB exists.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPrefab(GameObject prefab)
    {
        if (prefab != null && !_prefabs.Contains(prefab))
        {
            _prefabs.Add(prefab);
        }
    }

    // Called by Main each frame: adds the pending prefabs, all of them again to a new ObjectDB.
    internal void Update()
    {
        ObjectDB db = ObjectDB.instance;
        if (db == null)
        {
            return;
        }
        if (db != _db)
        {
            _db = db;
            _added = 0;
        }
        for (; _added < _prefabs.Count; _added++)
        {
            if (!db.m_items.Contains(_prefabs[_added]))
            {
                db.m_items.Add(_prefabs[_added]);
            }
        }
    }
}
