// Stand-in for Valheim's assembly_valheim: UITooltip, a UI element's hover tooltip.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_anchorOffset;

    // The tooltip popup and its two lines.
    public GameObject m_tooltip;
    public Text m_tooltipTopic;
    public Text m_tooltipText;

    private void Awake()
    {
        m_tooltip = new GameObject("Tooltip", typeof(RectTransform));
        m_tooltip.transform.SetParent(transform, false);
        m_tooltipTopic = GameBootstrap.AddText(m_tooltip.transform, "Topic");
        m_tooltipText = GameBootstrap.AddText(m_tooltip.transform, "Text");
    }

    // Sets the tooltip and writes its localized topic and text on the popup.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 anchorOffset = default)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_anchorOffset = anchorOffset;
        m_tooltipTopic.text = Localization.instance.Localize(topic);
        m_tooltipText.text = Localization.instance.Localize(text);
    }
}
