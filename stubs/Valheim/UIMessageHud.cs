// Stand-in for Valheim (assembly_valheim), written for JallaFen: MessageHud, the top-left, centre and unlock messages. Not the game's code.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private sealed class UnlockMsg
    {
        public Sprite m_icon;
        public string m_topic;
        public string m_description;
    }

    private static MessageHud m_instance;

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    public GameObject m_unlockMsgPanel;
    public Image m_unlockIcon;
    public TMP_Text m_unlockTopic;
    public TMP_Text m_unlockDescription;
    public float m_unlockMsgTime = 4f;

    private readonly Queue<UnlockMsg> m_unlockMsgQueue = new Queue<UnlockMsg>();
    private float m_unlockTimer;

    public static MessageHud instance
    {
        get { return m_instance; }
    }

    private void Awake()
    {
        m_instance = this;
        if (!m_messageCenterText)
        {
            GuiParts.EnsureCanvas(gameObject);
            m_messageText = GuiParts.Text("TopLeftMessage", transform, "", new Vector2(-700f, 400f), new Vector2(500f, 30f));
            m_messageCenterText = GuiParts.Text("CenterMessage", transform, "", new Vector2(0f, 150f), new Vector2(1000f, 40f), 24f);
            m_messageCenterText.alignment = TextAlignmentOptions.Center;
            RectTransform panel = GuiParts.Rect("UnlockMessage", transform, new Vector2(0f, -380f), new Vector2(500f, 90f));
            GuiParts.Panel(panel, new Vector2(500f, 90f));
            m_unlockIcon = GuiParts.Image("icon", panel, new Vector2(-200f, 0f), new Vector2(64f, 64f));
            m_unlockTopic = GuiParts.Text("topic", panel, "", new Vector2(40f, 18f), new Vector2(400f, 28f), 20f);
            m_unlockDescription = GuiParts.Text("description", panel, "", new Vector2(40f, -18f), new Vector2(400f, 28f));
            m_unlockMsgPanel = panel.gameObject;
            m_unlockMsgPanel.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    // Centre messages also go to standard output as "[Centre] text".
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        if (amount > 1)
        {
            text = text + " x" + amount;
        }
        // The icon argument is ignored in this stub, and each top-left text replaces the one
        // before it; the game shows the icon beside top-left messages, which it lists and fades
        // out.
        if (type == MessageType.Center)
        {
            m_messageCenterText.text = text;
            System.Console.Out.WriteLine("[Centre] " + text);
        }
        else
        {
            m_messageText.text = text;
        }
    }

    // Unlock messages show one at a time; each also goes to standard output as "[Unlock] topic: description".
    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        UnlockMsg msg = new UnlockMsg
        {
            m_icon = icon,
            m_topic = Localization.instance.Localize(topic),
            m_description = Localization.instance.Localize(description),
        };
        m_unlockMsgQueue.Enqueue(msg);
        System.Console.Out.WriteLine("[Unlock] " + msg.m_topic + ": " + msg.m_description);
    }

    private void Update()
    {
        if (m_unlockTimer > 0f)
        {
            m_unlockTimer -= Time.deltaTime;
            return;
        }
        if (m_unlockMsgQueue.Count == 0)
        {
            m_unlockMsgPanel.SetActive(false);
            return;
        }
        UnlockMsg msg = m_unlockMsgQueue.Dequeue();
        m_unlockIcon.sprite = msg.m_icon;
        m_unlockTopic.text = msg.m_topic;
        m_unlockDescription.text = msg.m_description;
        m_unlockMsgPanel.SetActive(true);
        m_unlockTimer = m_unlockMsgTime;
    }
}
