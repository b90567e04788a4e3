// Stand-in for Valheim (assembly_valheim), written for JallaFen: InventoryGrid (one slot element per inventory cell) and InventoryElement (the slot prefab's parts). Not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryElement : MonoBehaviour
{
    public Button m_button;
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public TMP_Text m_binding;
    public Image m_equiped;
    public Image m_queued;
    public Image m_noteleport;
    public Image m_food;
    public Image m_dropFocus;
    public GameObject m_selected;
    public UITooltip m_tooltip;
    public GuiBar m_durability;
    public Vector2i m_pos;

    // Puts the element at a grid cell and shows it empty.
    public void Initialize(int x, int y)
    {
        m_pos = new Vector2i(x, y);
        if (m_icon)
        {
            m_icon.enabled = false;
        }
        if (m_amount)
        {
            m_amount.enabled = false;
        }
        if (m_quality)
        {
            m_quality.enabled = false;
        }
        if (m_equiped)
        {
            m_equiped.enabled = false;
        }
        if (m_queued)
        {
            m_queued.enabled = false;
        }
        if (m_noteleport)
        {
            m_noteleport.enabled = false;
        }
        if (m_food)
        {
            m_food.enabled = false;
        }
        if (m_durability)
        {
            m_durability.gameObject.SetActive(false);
        }
        if (m_selected)
        {
            m_selected.SetActive(false);
        }
        if (m_tooltip)
        {
            m_tooltip.m_topic = "";
            m_tooltip.m_text = "";
        }
    }

    // The game's slot prefab: a 64x64 slot with its icon, texts, markers, durability bar and tooltip.
    internal static GameObject BuildPrefab(Transform holder, GameObject tooltipPrefab)
    {
        Image slot = GuiParts.Image("InventoryElement", holder, Vector2.zero, new Vector2(64f, 64f));
        slot.color = new Color(0.2f, 0.18f, 0.14f, 0.95f);
        RectTransform rect = slot.rectTransform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        GameObject go = slot.gameObject;
        InventoryElement element = go.AddComponent<InventoryElement>();
        element.m_button = go.AddComponent<Button>();
        element.m_button.targetGraphic = slot;
        element.m_dropFocus = GuiParts.Image("dropfocus", rect, Vector2.zero, new Vector2(64f, 64f));
        element.m_dropFocus.color = Color.clear;
        element.m_icon = GuiParts.Image("icon", rect, Vector2.zero, new Vector2(48f, 48f));
        element.m_icon.sprite = null;
        element.m_icon.type = Image.Type.Simple;
        element.m_amount = GuiParts.Text("amount", rect, "", new Vector2(0f, -22f), new Vector2(60f, 18f), 14f);
        element.m_quality = GuiParts.Text("quality", rect, "", new Vector2(22f, 22f), new Vector2(18f, 18f), 14f);
        element.m_binding = GuiParts.Text("binding", rect, "", new Vector2(-22f, 22f), new Vector2(18f, 18f), 14f);
        element.m_equiped = GuiParts.Image("equiped", rect, Vector2.zero, new Vector2(64f, 64f));
        element.m_queued = GuiParts.Image("queued", rect, Vector2.zero, new Vector2(64f, 64f));
        element.m_noteleport = GuiParts.Image("noteleport", rect, new Vector2(24f, -24f), new Vector2(14f, 14f));
        element.m_food = GuiParts.Image("foodicon", rect, new Vector2(-24f, -24f), new Vector2(14f, 14f));
        Image selected = GuiParts.Image("selected", rect, Vector2.zero, new Vector2(70f, 70f));
        selected.color = new Color(1f, 0.75f, 0.3f, 0.8f);
        element.m_selected = selected.gameObject;
        Image bar = GuiParts.Image("durability", rect, new Vector2(0f, -29f), new Vector2(56f, 4f));
        element.m_durability = bar.gameObject.AddComponent<GuiBar>();
        element.m_durability.m_bar = GuiParts.Image("bar", bar.rectTransform, Vector2.zero, new Vector2(56f, 4f)).rectTransform;
        element.m_tooltip = go.AddComponent<UITooltip>();
        element.m_tooltip.m_tooltipPrefab = tooltipPrefab;
        element.Initialize(0, 0);
        return go;
    }

    // The item tooltip prefab: a box with a topic and a text, its top left corner at the prefab's origin.
    internal static GameObject BuildTooltipPrefab(Transform holder)
    {
        RectTransform root = GuiParts.Rect("InventoryTooltip", holder, Vector2.zero, Vector2.zero);
        Image box = GuiParts.Image("Bkg", root, Vector2.zero, new Vector2(310f, 220f));
        box.color = new Color(0f, 0f, 0f, 0.85f);
        box.rectTransform.pivot = new Vector2(0f, 1f);
        box.raycastTarget = false;
        TMP_Text topic = GuiParts.Text("Topic", box.rectTransform, "", new Vector2(0f, 90f), new Vector2(290f, 30f), 18f);
        topic.alignment = TextAlignmentOptions.Center;
        GuiParts.Text("Text", box.rectTransform, "", new Vector2(0f, -20f), new Vector2(290f, 170f), 14f);
        return root.gameObject;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move
    }

    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public TMP_Text m_quality;
        public Image m_equiped;
        public Image m_noteleport;
        public GameObject m_selected;
        public UITooltip m_tooltip;
        public GuiBar m_durability;
        public bool m_used;
    }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public RectTransform m_tooltipAnchor;
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public UIGroupHandler m_uiGroup;
    public float m_elementSpace = 70f;

    private int m_width = 4;
    private int m_height = 4;
    private Vector2i m_selected = new Vector2i(0, 0);
    private Inventory m_inventory;
    private readonly List<Element> m_elements = new List<Element>();

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGamepad();
        UpdateGui(player, dragItem);
    }

    private void UpdateGamepad()
    {
        if (!m_uiGroup || !m_uiGroup.IsActive || m_inventory == null)
        {
            return;
        }
        if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft"))
        {
            m_selected.x = Mathf.Max(0, m_selected.x - 1);
        }
        if (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight"))
        {
            m_selected.x = Mathf.Min(m_width - 1, m_selected.x + 1);
        }
        if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp"))
        {
            m_selected.y = Mathf.Max(0, m_selected.y - 1);
        }
        if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown"))
        {
            m_selected.y = Mathf.Min(m_height - 1, m_selected.y + 1);
        }
        if (ZInput.GetButtonDown("JoyButtonA"))
        {
            Modifier modifier = ZInput.GetButton("JoyLTrigger") ? Modifier.Split : Modifier.Select;
            m_onSelected?.Invoke(this, GetGamepadSelectedItem(), m_selected, modifier);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth();
        int height = m_inventory.GetHeight();
        if (m_selected.x >= width)
        {
            m_selected.x = width - 1;
        }
        if (m_selected.y >= height)
        {
            m_selected.y = height - 1;
        }
        if (m_width != width || m_height != height || m_elements.Count != width * height)
        {
            m_width = width;
            m_height = height;
            foreach (Element old in m_elements)
            {
                Destroy(old.m_go);
            }
            m_elements.Clear();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    m_elements.Add(CreateElement(player, x, y));
                }
            }
        }
        foreach (Element element in m_elements)
        {
            element.m_used = false;
        }
        bool gamepad = m_uiGroup && m_uiGroup.IsActive && ZInput.IsGamepadActive();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            Element element = GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
            if (element == null)
            {
                continue;
            }
            element.m_used = true;
            element.m_icon.enabled = true;
            element.m_icon.sprite = item.GetIcon();
            element.m_icon.color = item == dragItem ? Color.grey : Color.white;
            bool worn = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            element.m_durability.gameObject.SetActive(worn);
            if (worn)
            {
                element.m_durability.SetValue(item.m_durability / item.GetMaxDurability());
            }
            element.m_equiped.enabled = player && item.m_equipped;
            element.m_noteleport.enabled = !item.m_shared.m_teleportable;
            if (dragItem == null)
            {
                CreateItemTooltip(item, element.m_tooltip);
            }
            element.m_quality.enabled = item.m_shared.m_maxQuality > 1;
            if (item.m_shared.m_maxQuality > 1)
            {
                element.m_quality.text = item.m_quality.ToString();
            }
            element.m_amount.enabled = item.m_shared.m_maxStackSize > 1;
            if (item.m_shared.m_maxStackSize > 1)
            {
                element.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            }
        }
        foreach (Element element in m_elements)
        {
            element.m_selected.SetActive(gamepad && element.m_pos == m_selected);
            if (!element.m_used)
            {
                element.m_durability.gameObject.SetActive(false);
                element.m_icon.enabled = false;
                element.m_amount.enabled = false;
                element.m_quality.enabled = false;
                element.m_equiped.enabled = false;
                element.m_noteleport.enabled = false;
                element.m_tooltip.m_text = "";
                element.m_tooltip.m_topic = "";
            }
        }
        m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height * m_elementSpace);
    }

    private Element CreateElement(Player player, int x, int y)
    {
        GameObject go = Instantiate(m_elementPrefab, m_gridRoot);
        go.SetActive(true);
        RectTransform rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
        InventoryElement parts = go.GetComponent<InventoryElement>();
        parts.Initialize(x, y);
        if (parts.m_binding)
        {
            parts.m_binding.enabled = player && y == 0;
            parts.m_binding.text = (x + 1).ToString();
        }
        Element element = new Element
        {
            m_pos = new Vector2i(x, y),
            m_go = go,
            m_icon = parts.m_icon,
            m_amount = parts.m_amount,
            m_quality = parts.m_quality,
            m_equiped = parts.m_equiped,
            m_noteleport = parts.m_noteleport,
            m_selected = parts.m_selected,
            m_tooltip = parts.m_tooltip,
            m_durability = parts.m_durability,
        };
        // Slots answer left clicks only in this stub. In the game, a right click on a slot also
        // reaches the inventory, which uses or equips the item.
        parts.m_button.onClick.AddListener(() => OnLeftClick(element));
        return element;
    }

    private void OnLeftClick(Element element)
    {
        if (m_inventory == null)
        {
            return;
        }
        ItemDrop.ItemData item = m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
        Modifier modifier = ZInput.GetKey(KeyCode.LeftShift) ? Modifier.Split : ZInput.GetKey(KeyCode.LeftControl) ? Modifier.Move : Modifier.Select;
        m_onSelected?.Invoke(this, item, element.m_pos, modifier);
    }

    private Element GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return x >= 0 && x < width && index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor);
    }

    public ItemDrop.ItemData GetItem(Vector2i cursorPosition)
    {
        Vector2 point = new Vector2(cursorPosition.x, cursorPosition.y);
        foreach (Element element in m_elements)
        {
            if (element.m_go.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)element.m_go.transform, point))
            {
                return m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            }
        }
        return null;
    }

    public ItemDrop.ItemData GetGamepadSelectedItem()
    {
        if (!m_uiGroup || !m_uiGroup.IsActive || m_inventory == null)
        {
            return null;
        }
        return m_inventory.GetItemAt(m_selected.x, m_selected.y);
    }

    // A grid of its own: the slots are laid out from the top left corner of m_gridRoot.
    internal static InventoryGrid Build(string name, RectTransform parent, Vector2 position, GameObject elementPrefab, int priority)
    {
        RectTransform rect = GuiParts.Rect(name, parent, position, new Vector2(8f * 70f, 4f * 70f));
        InventoryGrid grid = rect.gameObject.AddComponent<InventoryGrid>();
        grid.m_elementPrefab = elementPrefab;
        grid.m_tooltipAnchor = rect;
        grid.m_gridRoot = GuiParts.Rect("Root", rect, Vector2.zero, new Vector2(8f * 70f, 4f * 70f));
        grid.m_gridRoot.anchorMin = grid.m_gridRoot.anchorMax = grid.m_gridRoot.pivot = new Vector2(0f, 1f);
        grid.m_gridRoot.anchoredPosition = new Vector2(0f, 0f);
        grid.m_uiGroup = rect.gameObject.AddComponent<UIGroupHandler>();
        grid.m_uiGroup.m_groupPriority = priority;
        return grid;
    }
}
