// Stand-in for Valheim's assembly_valheim: GameBootstrap is NOT game API; it brings the stand-in game up for a test host.
using UnityEngine;
using UnityEngine.UI;

public static class GameBootstrap
{
    // Selects the language and, on the first call, creates ObjectDB (Wood, Stone, Coins),
    // ZoneSystem (a few locations), the HUD with MessageHud, and a UITooltip.
    public static void Boot(string language)
    {
        Localization.instance.SetLanguage(language);
        if (ObjectDB.instance != null)
        {
            return;
        }
        GameObject main = new GameObject("_GameMain");
        UnityEngine.Object.DontDestroyOnLoad(main);
        ObjectDB db = main.AddComponent<ObjectDB>();
        db.m_items.Add(CreateItem("Wood", "$item_wood", "$item_wood_description", 2f));
        db.m_items.Add(CreateItem("Stone", "$item_stone", "$item_stone_description", 2f));
        db.m_items.Add(CreateItem("Coins", "$item_coins", "$item_coins_description", 0.01f));
        ZoneSystem zones = main.AddComponent<ZoneSystem>();
        zones.m_locations.Add(new ZoneSystem.ZoneLocation("StartTemple", "StartTemple"));
        zones.m_locations.Add(new ZoneSystem.ZoneLocation("TrollCave02", "TrollCave02"));
        zones.m_locations.Add(new ZoneSystem.ZoneLocation("Crypt4", "Crypt4"));
        zones.m_locations.Add(new ZoneSystem.ZoneLocation("Stone pile", "Stone"));

        GameObject hud = new GameObject("HUD", typeof(RectTransform));
        UnityEngine.Object.DontDestroyOnLoad(hud);
        hud.AddComponent<Canvas>();
        hud.AddComponent<MessageHud>();
        GameObject tooltip = new GameObject("TooltipAnchor", typeof(RectTransform));
        tooltip.transform.SetParent(hud.transform, false);
        tooltip.AddComponent<UITooltip>();
    }

    // An item prefab (not yet in ObjectDB): a GameObject with an ItemDrop whose names are $tokens.
    public static GameObject CreateItem(string prefabName, string nameToken, string descriptionToken, float weight)
    {
        GameObject go = new GameObject(prefabName);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = nameToken;
        drop.m_itemData.m_shared.m_description = descriptionToken;
        drop.m_itemData.m_shared.m_weight = weight;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    // A dropped stack of an ObjectDB item, named like a clone of its prefab; null if unknown.
    public static ItemDrop DropItem(string prefabName, int stack)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        if (prefab == null)
        {
            return null;
        }
        ItemDrop.ItemData source = prefab.GetComponent<ItemDrop>().m_itemData;
        GameObject go = new GameObject(prefabName + "(Clone)");
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = source.m_shared;
        drop.m_itemData.m_quality = source.m_quality;
        drop.m_itemData.m_stack = stack;
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_dropPrefab = prefab;
        return drop;
    }

    // Adds FejdStartup to a new GameObject: Awake builds the menu now, Start runs on the next
    // PlayerLoop.Frame.
    public static FejdStartup ShowMainMenu()
    {
        return new GameObject("FejdStartup").AddComponent<FejdStartup>();
    }

    internal static Text AddText(Transform parent, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<Text>();
    }
}
