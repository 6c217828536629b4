// Stand-in for Valheim's assembly_valheim: ItemDrop, an item prefab or a dropped item, and its ItemData.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // The prefab a dropped item was made from; null on the prefab itself.
    public GameObject m_dropPrefab;

    // Localized item name, e.g. "Wood" or "木材".
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName()
    {
        return Localization.instance.Localize(m_itemData.m_shared.m_name);
    }

    // Localized hover text: name, stack size and the pick-up hint.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name;
        if (m_itemData.m_stack > 1)
        {
            text += " x" + m_itemData.m_stack;
        }
        return Localization.instance.Localize(text + "\n[E] $inventory_pickup");
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip()
        {
            return GetTooltip(this, m_quality, false);
        }

        // Localized tooltip: description, then the weight (of one item when crafting, else of the stack).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(item.m_shared.m_description);
            if (qualityLevel > 1)
            {
                sb.Append(" (" + qualityLevel + ")");
            }
            float weight = crafting ? item.m_shared.m_weight : item.m_shared.m_weight * item.m_stack;
            sb.Append("\n$item_weight: ");
            sb.Append(weight.ToString("0.0", CultureInfo.InvariantCulture));
            return Localization.instance.Localize(sb.ToString());
        }

        public class SharedData
        {
            // "$item_..." tokens.
            public string m_name = "";
            public string m_description = "";
            public float m_weight = 1f;
        }
    }
}
