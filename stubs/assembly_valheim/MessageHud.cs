// Stand-in for Valheim's assembly_valheim: MessageHud, the HUD that shows player messages.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private class UnlockMsg
    {
        public Sprite m_icon;
        public string m_topic;
        public string m_description;
    }

    private static MessageHud m_instance;

    public Text m_messageText;
    public Text m_messageCenterText;
    public Text m_biomeFoundName;
    public Text m_unlockTopic;
    public Text m_unlockDescription;
    public Sprite m_unlockIcon;

    private readonly Queue<UnlockMsg> m_unlockQueue = new Queue<UnlockMsg>();

    public static MessageHud instance
    {
        get { return m_instance; }
    }

    private void Awake()
    {
        m_instance = this;
        m_messageText = GameBootstrap.AddText(transform, "TopLeftMessage");
        m_messageCenterText = GameBootstrap.AddText(transform, "CenterMessage");
        m_biomeFoundName = GameBootstrap.AddText(transform, "BiomeFound");
        m_unlockTopic = GameBootstrap.AddText(transform, "UnlockTopic");
        m_unlockDescription = GameBootstrap.AddText(transform, "UnlockDescription");
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    // Shows one queued unlock message per frame.
    private void Update()
    {
        if (m_unlockQueue.Count == 0)
        {
            return;
        }
        UnlockMsg msg = m_unlockQueue.Dequeue();
        m_unlockIcon = msg.m_icon;
        m_unlockTopic.text = Localization.instance.Localize(msg.m_topic);
        m_unlockDescription.text = Localization.instance.Localize(msg.m_description);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // The icon is ignored and the text is written at once, unlike Valheim, which queues
        // top-left messages with their icon.
        Display(type, text, amount);
    }

    // Shows the message to every player; here the only player is local.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MessageAll(MessageType type, string text)
    {
        Display(type, text, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_unlockQueue.Enqueue(new UnlockMsg { m_icon = icon, m_topic = topic, m_description = description });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        // playStinger is ignored here, unlike Valheim, where it plays the biome discovery music.
        m_biomeFoundName.text = Localization.instance.Localize(text);
    }

    private void Display(MessageType type, string text, int amount)
    {
        string message = Localization.instance.Localize(text);
        if (amount > 0)
        {
            message += " x" + amount;
        }
        if (type == MessageType.Center)
        {
            m_messageCenterText.text = message;
        }
        else
        {
            m_messageText.text = message;
        }
    }
}
