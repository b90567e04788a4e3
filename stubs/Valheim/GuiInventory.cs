// Stand-in for Valheim (assembly_valheim), written for JallaFen: InventoryGui, the inventory, container, drag, split and crafting panels. Not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    // One row of the recipe list: the recipe, and the item it upgrades (null when it crafts a new one).
    public readonly struct RecipeDataPair
    {
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }

        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData, GameObject interfaceElement, bool canCraft)
        {
            Recipe = recipe;
            ItemData = itemData;
            InterfaceElement = interfaceElement;
            CanCraft = canCraft;
        }
    }

    private static InventoryGui m_instance;

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_containerName;
    public GameObject m_dragItemPrefab;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public Button m_craftButton;
    public Button m_repairButton;
    public RectTransform m_recipeListRoot;
    public GameObject m_recipeElementPrefab;
    public float m_recipeListSpace = 30f;
    public Image m_recipeIcon;
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_itemCraftType;
    public Image m_upgradeItemIcon;
    public TMP_Text m_upgradeItemName;
    public TMP_Text m_upgradeItemQuality;
    public GuiBar m_upgradeItemDurability;
    public SplitDialog m_splitDialog;
    public VariantDialog m_variantDialog;
    public GameObject m_trophiesPanel;
    public float m_craftDuration = 2f;

    private Animator m_animator;
    private UIGroupHandler[] m_uiGroups;
    private int m_shownFrames;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_splitItem;
    private Inventory m_splitInventory;
    private readonly List<RecipeDataPair> m_recipeList = new List<RecipeDataPair>();
    private RecipeDataPair m_selectedRecipe;
    private int m_selectedVariant;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private int m_craftVariant;
    private float m_craftTimer = -1f;
    private readonly List<ItemDrop.ItemData> m_tempWornItems = new List<ItemDrop.ItemData>();

    public static InventoryGui instance
    {
        get { return m_instance; }
    }

    private void Awake()
    {
        m_instance = this;
        m_animator = GetComponent<Animator>();
        if (!m_animator)
        {
            m_animator = gameObject.AddComponent<Animator>();
        }
        if (!m_inventoryRoot)
        {
            Build();
        }
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_uiGroups = new[] { m_containerGrid.m_uiGroup, m_playerGrid.m_uiGroup, m_crafting.GetComponent<UIGroupHandler>() };
        m_tabCraft.onClick.AddListener(OnTabCraftPressed);
        m_tabUpgrade.onClick.AddListener(OnTabUpgradePressed);
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_repairButton.onClick.AddListener(OnRepairPressed);
        m_splitDialog.m_splitSlider.onValueChanged.AddListener(OnSplitSliderChanged);
        m_splitDialog.m_splitOkButton.onClick.AddListener(OnSplitOk);
        m_splitDialog.m_splitCancelButton.onClick.AddListener(OnSplitCancel);
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    // The game's inventory prefab, as plain UI: player, container and crafting panels over a screen canvas.
    private void Build()
    {
        GuiParts.EnsureCanvas(gameObject);
        Transform prefabs = GuiParts.PrefabHolder(transform);
        GameObject tooltip = InventoryElement.BuildTooltipPrefab(prefabs);
        GameObject element = InventoryElement.BuildPrefab(prefabs, tooltip);
        m_inventoryRoot = GuiParts.Stretch("root", transform);

        m_player = GuiParts.Rect("Player", m_inventoryRoot, new Vector2(0f, -160f), new Vector2(600f, 330f));
        GuiParts.Panel(m_player, new Vector2(600f, 330f));
        m_playerGrid = InventoryGrid.Build("PlayerGrid", m_player, new Vector2(0f, -10f), element, 0);

        m_container = GuiParts.Rect("Container", m_inventoryRoot, new Vector2(0f, 220f), new Vector2(600f, 360f));
        GuiParts.Panel(m_container, new Vector2(600f, 360f));
        m_containerName = GuiParts.Text("ContainerName", m_container, "", new Vector2(0f, 160f), new Vector2(560f, 28f), 20f);
        m_containerName.alignment = TextAlignmentOptions.Center;
        m_containerGrid = InventoryGrid.Build("ContainerGrid", m_container, new Vector2(0f, -20f), element, 0);
        m_container.gameObject.SetActive(false);

        m_crafting = GuiParts.Rect("Crafting", m_inventoryRoot, new Vector2(-640f, 30f), new Vector2(560f, 740f));
        m_crafting.gameObject.AddComponent<UIGroupHandler>();
        GuiParts.Panel(m_crafting, new Vector2(560f, 740f));
        m_tabCraft = GuiParts.Button("TabCraft", m_crafting, "Craft", new Vector2(-200f, 340f), new Vector2(140f, 36f), null);
        m_tabUpgrade = GuiParts.Button("TabUpgrade", m_crafting, "Upgrade", new Vector2(-55f, 340f), new Vector2(140f, 36f), null);
        m_recipeListRoot = GuiParts.Rect("RecipeList", m_crafting, new Vector2(-140f, 20f), new Vector2(250f, 580f));
        m_recipeListRoot.pivot = new Vector2(0.5f, 1f);
        m_recipeListRoot.anchoredPosition = new Vector2(-140f, 310f);
        m_recipeElementPrefab = BuildRecipeElement(prefabs);
        m_recipeIcon = GuiParts.Image("RecipeIcon", m_crafting, new Vector2(140f, 270f), new Vector2(64f, 64f));
        m_recipeName = GuiParts.Text("RecipeName", m_crafting, "", new Vector2(140f, 215f), new Vector2(260f, 28f), 20f);
        m_recipeDecription = GuiParts.Text("RecipeDescription", m_crafting, "", new Vector2(140f, 60f), new Vector2(260f, 280f), 14f);
        m_itemCraftType = GuiParts.Text("ItemCraftType", m_crafting, "", new Vector2(140f, -100f), new Vector2(260f, 24f));
        m_upgradeItemIcon = GuiParts.Image("UpgradeItemIcon", m_crafting, new Vector2(60f, -160f), new Vector2(48f, 48f));
        m_upgradeItemName = GuiParts.Text("UpgradeItemName", m_crafting, "", new Vector2(170f, -150f), new Vector2(180f, 24f));
        m_upgradeItemQuality = GuiParts.Text("UpgradeItemQuality", m_crafting, "", new Vector2(170f, -175f), new Vector2(180f, 20f), 14f);
        Image bar = GuiParts.Image("UpgradeItemDurability", m_crafting, new Vector2(60f, -190f), new Vector2(48f, 4f));
        m_upgradeItemDurability = bar.gameObject.AddComponent<GuiBar>();
        m_upgradeItemDurability.m_bar = GuiParts.Image("bar", bar.rectTransform, Vector2.zero, new Vector2(48f, 4f)).rectTransform;
        m_craftButton = GuiParts.Button("CraftButton", m_crafting, "Craft", new Vector2(140f, -300f), new Vector2(220f, 44f), null);
        m_craftButton.gameObject.AddComponent<ButtonTextColor>();
        UIGamePad pad = m_craftButton.gameObject.AddComponent<UIGamePad>();
        pad.m_zinputKey = "JoyButtonX";
        pad.m_hint = GuiParts.Text("gamepad_hint", m_craftButton.transform, "X", new Vector2(-95f, 0f), new Vector2(24f, 24f)).gameObject;
        pad.m_hint.SetActive(false);
        m_repairButton = GuiParts.Button("RepairButton", m_crafting, "Repair", new Vector2(-200f, -320f), new Vector2(120f, 44f), null);

        m_dragItemPrefab = GuiParts.Rect("DragItem", prefabs, Vector2.zero, new Vector2(64f, 64f)).gameObject;
        GuiParts.Image("icon", m_dragItemPrefab.transform, Vector2.zero, new Vector2(48f, 48f)).raycastTarget = false;
        GuiParts.Text("name", m_dragItemPrefab.transform, "", new Vector2(0f, 40f), new Vector2(200f, 20f), 14f);
        GuiParts.Text("amount", m_dragItemPrefab.transform, "", new Vector2(0f, -22f), new Vector2(60f, 18f), 14f);

        m_splitDialog = SplitDialog.Build(transform);
        m_variantDialog = VariantDialog.Build(transform);
        m_trophiesPanel = GuiParts.Stretch("TrophiesPanel", m_inventoryRoot).gameObject;
        m_trophiesPanel.SetActive(false);
    }

    private static GameObject BuildRecipeElement(Transform prefabs)
    {
        Image row = GuiParts.Image("RecipeElement", prefabs, Vector2.zero, new Vector2(240f, 28f));
        row.color = new Color(0f, 0f, 0f, 0.3f);
        RectTransform rect = row.rectTransform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 1f);
        row.gameObject.AddComponent<Button>().targetGraphic = row;
        GuiParts.Image("icon", rect, new Vector2(-105f, 0f), new Vector2(24f, 24f));
        GuiParts.Text("name", rect, "", new Vector2(10f, 0f), new Vector2(190f, 26f));
        GuiParts.Text("QualityLevel", rect, "", new Vector2(110f, 0f), new Vector2(20f, 26f), 14f);
        Image selected = GuiParts.Image("selected", rect, Vector2.zero, new Vector2(240f, 28f));
        selected.color = new Color(1f, 0.75f, 0.3f, 0.4f);
        selected.gameObject.SetActive(false);
        return row.gameObject;
    }

    public static bool IsVisible()
    {
        return m_instance && m_instance.m_animator.GetBool("visible");
    }

    public bool IsContainerOpen()
    {
        return m_currentContainer != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_animator.SetBool("visible", true);
        m_inventoryRoot.gameObject.SetActive(true);
        SetActiveGroup(activeGroup);
        if (Player.m_localPlayer)
        {
            SetupCrafting();
        }
        m_currentContainer = container;
        m_shownFrames = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_animator.GetBool("visible"))
        {
            return;
        }
        m_craftTimer = -1f;
        m_animator.SetBool("visible", false);
        m_trophiesPanel.SetActive(false);
        m_variantDialog.OnClose();
        m_splitDialog.gameObject.SetActive(false);
        SetupDragItem(null, null, 1);
        // In this stub closing only drops the reference, while the game's inventory also marks the
        // open container as no longer in use.
        m_currentContainer = null;
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private void SetActiveGroup(int index)
    {
        index = Mathf.Clamp(index, 0, m_uiGroups.Length - 1);
        for (int i = 0; i < m_uiGroups.Length; i++)
        {
            m_uiGroups[i].SetActive(i == index);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        bool visible = m_animator.GetBool("visible");
        Player localPlayer = Player.m_localPlayer;
        if (!localPlayer || localPlayer.IsDead() || localPlayer.InCutscene() || localPlayer.IsTeleporting())
        {
            Hide();
            return;
        }
        if (m_craftTimer < 0f && !(Chat.instance && Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible()
            && !TextInput.IsVisible() && !Minimap.IsOpen() && !(TextViewer.instance && TextViewer.instance.IsVisible()))
        {
            bool back = ZInput.GetButtonDown("JoyButtonB") || ZInput.GetKeyDown(KeyCode.Escape);
            if (m_trophiesPanel.activeSelf && back)
            {
                m_trophiesPanel.SetActive(false);
            }
            else if (m_splitDialog.gameObject.activeSelf && back)
            {
                OnSplitCancel();
            }
            else if (visible)
            {
                // Not on the frame it opened, nor on one where something else took the back press.
                if (m_shownFrames > 0 && (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonB")
                    || ZInput.GetButtonDown("JoyButtonY") || ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Use")))
                {
                    ZInput.ResetButtonStatus("Inventory");
                    ZInput.ResetButtonStatus("JoyButtonB");
                    ZInput.ResetButtonStatus("JoyButtonY");
                    ZInput.ResetButtonStatus("Use");
                    Hide();
                }
            }
            else if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY"))
            {
                ZInput.ResetButtonStatus("Inventory");
                ZInput.ResetButtonStatus("JoyButtonY");
                Show(null);
            }
        }
        if (!m_animator.GetBool("visible"))
        {
            m_shownFrames = 0;
            return;
        }
        m_shownFrames++;
        UpdateInventory(localPlayer);
        UpdateContainer(localPlayer);
        UpdateItemDrag();
        UpdateRecipe(localPlayer, Time.deltaTime);
    }

    private void UpdateInventory(Player player)
    {
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
    }

    private void UpdateContainer(Player player)
    {
        if (!m_currentContainer)
        {
            m_container.gameObject.SetActive(false);
            return;
        }
        m_container.gameObject.SetActive(true);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        m_containerName.text = Localization.instance.Localize(m_currentContainer.GetInventory().GetName());
    }

    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player localPlayer = Player.m_localPlayer;
        if (!localPlayer || localPlayer.IsTeleporting())
        {
            return;
        }
        Inventory inventory = grid.GetInventory();
        if (m_dragGo)
        {
            if (m_dragInventory == inventory && item == m_dragItem)
            {
                SetupDragItem(null, null, 1);
                return;
            }
            // An equipped item leaving the player's inventory is taken off first.
            if (m_dragInventory == localPlayer.GetInventory() && inventory != m_dragInventory && localPlayer.IsItemEquiped(m_dragItem))
            {
                localPlayer.UnequipItem(m_dragItem);
            }
            if (inventory.MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y))
            {
                SetupDragItem(null, null, 1);
                UpdateCraftingPanel();
            }
        }
        else if (item != null)
        {
            // In this stub any modifier other than Split just starts a drag. In the game, a Move
            // click sends the item straight across between the player's inventory and the open
            // container.
            if (mod == InventoryGrid.Modifier.Split && item.m_stack > 1)
            {
                ShowSplitDialog(item, inventory);
            }
            else
            {
                SetupDragItem(item, inventory, item.m_stack);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo)
        {
            Destroy(m_dragGo);
            m_dragGo = null;
        }
        m_dragItem = null;
        m_dragInventory = null;
        m_dragAmount = 0;
        if (item != null)
        {
            m_dragGo = Instantiate(m_dragItemPrefab, transform);
            m_dragGo.SetActive(true);
            m_dragItem = item;
            m_dragInventory = inventory;
            m_dragAmount = amount;
            UITooltip.HideTooltip();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateItemDrag()
    {
        if (!m_dragGo)
        {
            return;
        }
        m_dragGo.transform.position = ZInput.mousePosition;
        Image icon = m_dragGo.transform.Find("icon").GetComponent<Image>();
        TMP_Text name = m_dragGo.transform.Find("name").GetComponent<TMP_Text>();
        TMP_Text amount = m_dragGo.transform.Find("amount").GetComponent<TMP_Text>();
        icon.sprite = m_dragItem.GetIcon();
        name.text = Localization.instance.Localize(m_dragItem.m_shared.m_name);
        amount.text = m_dragAmount > 1 ? m_dragAmount.ToString() : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromIventory)
    {
        SplitDialog dialog = m_splitDialog;
        m_splitItem = item;
        m_splitInventory = fromIventory;
        dialog.m_splitSlider.minValue = 1f;
        dialog.m_splitSlider.maxValue = item.m_stack;
        dialog.m_splitSlider.value = Mathf.CeilToInt(item.m_stack / 2f);
        dialog.m_splitIcon.sprite = item.GetIcon();
        dialog.m_splitIconName.text = Localization.instance.Localize(item.m_shared.m_name);
        dialog.gameObject.SetActive(true);
        OnSplitSliderChanged(dialog.m_splitSlider.value);
    }

    private void OnSplitSliderChanged(float value)
    {
        m_splitDialog.m_splitAmount.text = (int)value + "/" + (int)m_splitDialog.m_splitSlider.maxValue;
    }

    private void OnSplitOk()
    {
        if (m_splitItem != null && m_splitInventory != null && m_splitInventory.ContainsItem(m_splitItem))
        {
            SetupDragItem(m_splitItem, m_splitInventory, (int)m_splitDialog.m_splitSlider.value);
        }
        OnSplitCancel();
    }

    private void OnSplitCancel()
    {
        m_splitItem = null;
        m_splitInventory = null;
        m_splitDialog.gameObject.SetActive(false);
    }

    private void SetupCrafting()
    {
        UpdateCraftingPanel();
    }

    private bool InCraftTab()
    {
        return !m_tabCraft.interactable;
    }

    private void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel();
    }

    private void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel();
    }

    private void UpdateCraftingPanel(bool focusView = false)
    {
        Player localPlayer = Player.m_localPlayer;
        if (!localPlayer)
        {
            return;
        }
        // Upgrading needs a station, unless costs are off.
        if (!localPlayer.GetCurrentCraftingStation() && !localPlayer.NoCostCheat())
        {
            m_tabCraft.interactable = false;
            m_tabUpgrade.interactable = true;
            m_tabUpgrade.gameObject.SetActive(false);
        }
        else
        {
            m_tabUpgrade.gameObject.SetActive(true);
        }
        List<Recipe> recipes = new List<Recipe>();
        localPlayer.GetAvailableRecipes(ref recipes);
        Recipe selected = m_selectedRecipe.Recipe;
        ItemDrop.ItemData selectedItem = m_selectedRecipe.ItemData;
        UpdateRecipeList(recipes);
        int index = -1;
        for (int i = 0; i < m_recipeList.Count; i++)
        {
            if (m_recipeList[i].Recipe == selected && m_recipeList[i].ItemData == selectedItem)
            {
                index = i;
            }
        }
        SetRecipe(index < 0 && m_recipeList.Count > 0 ? 0 : index);
    }

    private void UpdateRecipeList(List<Recipe> recipes)
    {
        Player localPlayer = Player.m_localPlayer;
        foreach (RecipeDataPair row in m_recipeList)
        {
            Destroy(row.InterfaceElement);
        }
        m_recipeList.Clear();
        bool craft = InCraftTab();
        foreach (Recipe recipe in recipes)
        {
            if (craft)
            {
                AddRecipeToList(localPlayer, recipe, null, localPlayer.HaveRequirements(recipe, false, 1));
                continue;
            }
            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            if (shared.m_maxQuality <= 1)
            {
                continue;
            }
            foreach (ItemDrop.ItemData item in localPlayer.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_name == shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                {
                    AddRecipeToList(localPlayer, recipe, item, localPlayer.HaveRequirements(recipe, false, item.m_quality + 1));
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        int count = m_recipeList.Count;
        GameObject element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
        element.SetActive(true);
        ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, count * -m_recipeListSpace);
        Image icon = element.transform.Find("icon").GetComponent<Image>();
        icon.sprite = recipe.m_item.m_itemData.GetIcon();
        icon.color = canCraft ? Color.white : new Color(1f, 0f, 1f, 0f);
        TMP_Text name = element.transform.Find("name").GetComponent<TMP_Text>();
        string text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        if (recipe.m_amount > 1)
        {
            text = text + " x" + recipe.m_amount;
        }
        name.text = text;
        name.color = canCraft ? Color.white : new Color(0.66f, 0.66f, 0.66f, 1f);
        TMP_Text quality = element.transform.Find("QualityLevel").GetComponent<TMP_Text>();
        quality.gameObject.SetActive(item != null);
        if (item != null)
        {
            quality.text = item.m_quality.ToString();
        }
        element.GetComponent<Button>().onClick.AddListener(() => OnSelectedRecipe(element));
        m_recipeList.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }

    private void OnSelectedRecipe(GameObject button)
    {
        for (int i = 0; i < m_recipeList.Count; i++)
        {
            if (m_recipeList[i].InterfaceElement == button)
            {
                SetRecipe(i);
                return;
            }
        }
    }

    private void SetRecipe(int index)
    {
        m_selectedRecipe = index >= 0 && index < m_recipeList.Count ? m_recipeList[index] : default(RecipeDataPair);
        m_selectedVariant = 0;
        for (int i = 0; i < m_recipeList.Count; i++)
        {
            m_recipeList[i].InterfaceElement.transform.Find("selected").gameObject.SetActive(i == index);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        if (m_selectedRecipe.Recipe)
        {
            m_recipeIcon.enabled = true;
            m_recipeName.enabled = true;
            m_recipeDecription.enabled = true;
            ItemDrop.ItemData itemData = m_selectedRecipe.ItemData;
            int quality = itemData == null ? 1 : itemData.m_quality + 1;
            bool maxQuality = itemData != null && itemData.m_quality >= itemData.m_shared.m_maxQuality;
            int variant = itemData != null ? itemData.m_variant : m_selectedVariant;
            Sprite[] icons = m_selectedRecipe.Recipe.m_item.m_itemData.m_shared.m_icons;
            m_recipeIcon.sprite = icons != null && variant < icons.Length ? icons[variant] : null;
            string text = Localization.instance.Localize(m_selectedRecipe.Recipe.m_item.m_itemData.m_shared.m_name);
            if (m_selectedRecipe.Recipe.m_amount > 1)
            {
                text = text + " x" + m_selectedRecipe.Recipe.m_amount;
            }
            m_recipeName.text = text;
            m_recipeDecription.text = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(m_selectedRecipe.Recipe.m_item.m_itemData, quality, true, 0f));
            if (itemData != null)
            {
                m_itemCraftType.gameObject.SetActive(true);
                if (maxQuality)
                {
                    m_itemCraftType.text = Localization.instance.Localize("$inventory_maxquality");
                }
                else
                {
                    string name = Localization.instance.Localize(itemData.m_shared.m_name);
                    m_itemCraftType.text = Localization.instance.Localize("$inventory_upgrade", name, (itemData.m_quality + 1).ToString());
                }
            }
            else
            {
                m_itemCraftType.gameObject.SetActive(false);
            }
            // This stub fills in no requirement slots or station level, which the game's recipe
            // panel shows for the selected recipe.
            SetupUpgradeItem(m_selectedRecipe.Recipe, itemData);
            bool haveRequirements = player.HaveRequirements(m_selectedRecipe.Recipe, false, quality) || player.NoCostCheat();
            bool haveRoom = itemData != null || player.GetInventory().HaveEmptySlot();
            m_craftButton.interactable = haveRequirements && haveRoom && !maxQuality;
            m_craftButton.GetComponentInChildren<TMP_Text>(true).text = Localization.instance.Localize(
                maxQuality ? "$inventory_maxquality" : itemData != null ? "$inventory_upgradebutton" : "$inventory_craftbutton");
        }
        else
        {
            m_recipeIcon.enabled = false;
            m_recipeName.enabled = false;
            m_recipeDecription.enabled = false;
            m_itemCraftType.gameObject.SetActive(false);
            m_craftButton.interactable = false;
        }
        if (m_craftTimer < 0f)
        {
            m_craftButton.gameObject.SetActive(true);
            return;
        }
        m_craftButton.gameObject.SetActive(false);
        m_craftTimer += dt;
        if (m_craftTimer >= m_craftDuration)
        {
            DoCrafting(player);
            m_craftTimer = -1f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupUpgradeItem(Recipe recipe, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            Sprite[] icons = recipe.m_item.m_itemData.m_shared.m_icons;
            m_upgradeItemIcon.sprite = icons != null && m_selectedVariant < icons.Length ? icons[m_selectedVariant] : null;
            m_upgradeItemName.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
            m_upgradeItemQuality.text = recipe.m_item.m_itemData.m_shared.m_maxQuality > 1 ? "1" : "";
            m_upgradeItemDurability.gameObject.SetActive(false);
            return;
        }
        m_upgradeItemIcon.sprite = item.GetIcon();
        m_upgradeItemName.text = Localization.instance.Localize(item.m_shared.m_name);
        m_upgradeItemQuality.text = item.m_quality.ToString();
        bool worn = item.m_shared.m_useDurability;
        m_upgradeItemDurability.gameObject.SetActive(worn);
        if (worn)
        {
            m_upgradeItemDurability.SetValue(item.m_durability / item.GetMaxDurability());
        }
    }

    private void OnCraftPressed()
    {
        if (!m_selectedRecipe.Recipe)
        {
            return;
        }
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftVariant = m_selectedVariant;
        m_craftTimer = 0f;
    }

    // Crafts the recipe's item, or remakes the upgraded item one quality higher in its slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        if (!m_craftRecipe)
        {
            return;
        }
        Inventory inventory = player.GetInventory();
        int quality = 1;
        int variant = m_craftVariant;
        if (m_craftUpgradeItem != null)
        {
            if (!inventory.ContainsItem(m_craftUpgradeItem))
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_missingitem", m_craftUpgradeItem.m_shared.m_name));
                return;
            }
            if (m_craftUpgradeItem.m_quality >= m_craftUpgradeItem.m_shared.m_maxQuality)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_cantupgrade", m_craftUpgradeItem.m_shared.m_name));
                return;
            }
            quality = m_craftUpgradeItem.m_quality + 1;
            variant = m_craftUpgradeItem.m_variant;
            if (quality > m_craftRecipe.m_item.m_itemData.m_shared.m_maxQuality)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_cantupgrade", m_craftUpgradeItem.m_shared.m_name));
                return;
            }
            if (!player.HaveRequirements(m_craftRecipe, false, quality) && !player.NoCostCheat())
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_missingrequirement") + ": " + Localization.instance.Localize(m_craftUpgradeItem.m_shared.m_name));
                return;
            }
        }
        else
        {
            if (!player.HaveRequirements(m_craftRecipe, false, quality) && !player.NoCostCheat())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
            if (!inventory.HaveEmptySlot())
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return;
            }
        }
        string prefabName = m_craftRecipe.m_item.gameObject.name;
        if (m_craftUpgradeItem != null)
        {
            if (player.IsItemEquiped(m_craftUpgradeItem))
            {
                player.UnequipItem(m_craftUpgradeItem);
            }
            Vector2i position = m_craftUpgradeItem.m_gridPos;
            inventory.RemoveItem(m_craftUpgradeItem);
            ItemDrop.ItemData upgraded = inventory.AddItem(prefabName, m_craftRecipe.m_amount, quality, variant,
                player.GetPlayerID(), player.GetPlayerName(), position, false, false, true);
            if (upgraded == null)
            {
                // The old item goes back.
                inventory.AddItem(m_craftUpgradeItem);
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_noroom") + ": " + Localization.instance.Localize(m_craftUpgradeItem.m_shared.m_name));
                return;
            }
            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_upgraded", m_craftUpgradeItem.m_shared.m_name));
        }
        else
        {
            ItemDrop.ItemData crafted = inventory.AddItem(prefabName, m_craftRecipe.m_amount, quality, variant,
                player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, true, true);
            if (crafted == null)
            {
                return;
            }
        }
        if (!player.NoCostCheat())
        {
            player.ConsumeResources(m_craftRecipe.m_resources, quality, -1);
        }
        UpdateCraftingPanel();
    }

    private void OnRepairPressed()
    {
        RepairOneItem();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RepairOneItem()
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
        if (station == null && !Player.m_localPlayer.NoCostCheat())
        {
            return;
        }
        m_tempWornItems.Clear();
        Player.m_localPlayer.GetInventory().GetWornItems(m_tempWornItems);
        foreach (ItemDrop.ItemData item in m_tempWornItems)
        {
            if (CanRepair(item))
            {
                item.m_durability = item.GetMaxDurability();
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_repaired", item.m_shared.m_name));
                return;
            }
        }
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "No more item to repair");
    }

    /// <summary>
    /// In this stub an item only needs durability and a station, or the no-cost cheat. The game
    /// also requires the item to be repairable and the current station to be the item's own
    /// crafting station at a high enough level.
    /// </summary>
    private bool CanRepair(ItemDrop.ItemData item)
    {
        return item.m_shared.m_useDurability
            && (Player.m_localPlayer.NoCostCheat() || Player.m_localPlayer.GetCurrentCraftingStation() != null);
    }
}
