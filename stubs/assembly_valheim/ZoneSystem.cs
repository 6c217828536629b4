// Stand-in for Valheim's assembly_valheim: ZoneSystem, which holds the world's location types.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    private static ZoneSystem m_instance;

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    public static ZoneSystem instance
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

    public class ZoneLocation
    {
        public string m_name;
        public string m_prefabName;
        public PrefabRef m_prefab;

        public ZoneLocation(string name, string prefabName)
        {
            m_name = name;
            m_prefabName = prefabName;
            m_prefab = new PrefabRef(prefabName);
        }
    }

    // A reference to a location prefab that is loaded on demand; only its name is known up front.
    public class PrefabRef
    {
        public PrefabRef(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
