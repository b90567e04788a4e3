// Stand-in for Valheim (assembly_valheim), written for JallaFen: the HUD's KeyHints and HotkeyBar. Not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class KeyHints : MonoBehaviour
{
    public GameObject m_inventoryHints;
    public GameObject m_inventoryWithContainerHints;

    private void Awake()
    {
        if (!m_inventoryHints)
        {
            GuiParts.EnsureCanvas(gameObject);
            m_inventoryHints = GuiParts.Text("InventoryHints", transform, "Drag: Left click   Split: Shift + Left click", new Vector2(0f, -500f), new Vector2(900f, 30f)).gameObject;
            m_inventoryWithContainerHints = GuiParts.Text("InventoryWithContainerHints", transform, "Drag: Left click   Split: Shift + Left click   Move: Ctrl + Left click", new Vector2(0f, -500f), new Vector2(900f, 30f)).gameObject;
            m_inventoryHints.SetActive(false);
            m_inventoryWithContainerHints.SetActive(false);
        }
    }

    private void Update()
    {
        UpdateHints();
    }

    /// <summary>
    /// Only the inventory hints are switched here, while Valheim's KeyHints also switches hints for
    /// building and combat.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHints()
    {
        Player localPlayer = Player.m_localPlayer;
        bool inventory = localPlayer && !localPlayer.IsDead() && InventoryGui.IsVisible();
        bool container = inventory && InventoryGui.instance.IsContainerOpen();
        m_inventoryHints.SetActive(inventory && !container);
        m_inventoryWithContainerHints.SetActive(container);
    }
}

// The first row of the player's inventory, shown as hotkeys 1-8.
public class HotkeyBar : MonoBehaviour
{
    private sealed class ElementData
    {
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public Image m_equiped;
        public bool m_used;
    }

    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;

    private const int m_slots = 8;
    private readonly List<ElementData> m_elements = new List<ElementData>();
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    private void Awake()
    {
        if (!m_elementPrefab)
        {
            GuiParts.EnsureCanvas(gameObject);
            Transform prefabs = GuiParts.PrefabHolder(transform);
            Image slot = GuiParts.Image("HotkeyElement", prefabs, Vector2.zero, new Vector2(64f, 64f));
            slot.color = new Color(0.2f, 0.18f, 0.14f, 0.95f);
            GuiParts.Image("icon", slot.transform, Vector2.zero, new Vector2(48f, 48f)).sprite = null;
            GuiParts.Text("amount", slot.transform, "", new Vector2(0f, -22f), new Vector2(60f, 18f), 14f);
            GuiParts.Image("equiped", slot.transform, Vector2.zero, new Vector2(64f, 64f));
            GuiParts.Text("binding", slot.transform, "", new Vector2(-22f, 22f), new Vector2(18f, 18f), 14f);
            m_elementPrefab = slot.gameObject;
        }
    }

    private void Update()
    {
        UpdateIcons(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateIcons(Player player)
    {
        if (!player || player.IsDead())
        {
            foreach (ElementData element in m_elements)
            {
                Destroy(element.m_go);
            }
            m_elements.Clear();
            return;
        }
        m_items.Clear();
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (item.m_gridPos.y == 0 && item.m_gridPos.x < m_slots)
            {
                m_items.Add(item);
            }
        }
        if (m_elements.Count != m_slots)
        {
            for (int i = 0; i < m_slots; i++)
            {
                GameObject go = Instantiate(m_elementPrefab, transform);
                go.SetActive(true);
                ((RectTransform)go.transform).anchoredPosition = new Vector2((i - (m_slots - 1) / 2f) * m_elementSpace, -440f);
                go.transform.Find("binding").GetComponent<TMP_Text>().text = (i + 1).ToString();
                m_elements.Add(new ElementData
                {
                    m_go = go,
                    m_icon = go.transform.Find("icon").GetComponent<Image>(),
                    m_amount = go.transform.Find("amount").GetComponent<TMP_Text>(),
                    m_equiped = go.transform.Find("equiped").GetComponent<Image>(),
                });
            }
        }
        foreach (ElementData element in m_elements)
        {
            element.m_used = false;
        }
        foreach (ItemDrop.ItemData item in m_items)
        {
            ElementData element = m_elements[item.m_gridPos.x];
            element.m_used = true;
            element.m_icon.gameObject.SetActive(true);
            element.m_icon.sprite = item.GetIcon();
            element.m_equiped.gameObject.SetActive(item.m_equipped);
            element.m_amount.gameObject.SetActive(item.m_shared.m_maxStackSize > 1);
            element.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
        }
        foreach (ElementData element in m_elements)
        {
            if (!element.m_used)
            {
                element.m_icon.gameObject.SetActive(false);
                element.m_amount.gameObject.SetActive(false);
                element.m_equiped.gameObject.SetActive(false);
            }
        }
    }
}
