/*
 * Builds appearance slots by cloning the game's inventory cell prefab and reusing its icon,
 * button, tooltip and selection frame. NativeItemCell binds either an appearance through BindLook
 * or a bare item and sprite through Bind. It keeps the tooltip's source in fields, and
 * RefreshTooltip turns them into the native tooltip, building the game's item tooltip only once
 * the cell can be seen. AppearanceCellInput sits on the cell's button and forwards pointer events
 * to the cell's Click, RightClick and Drop. NewLooks keeps a per-player set of unseen look
 * prefabs, cached in a weak table and saved as a sorted comma list in the player's custom data.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JallaFen;

// A copy of the game's inventory slot cell, bound to an appearance. The cell
// keeps the game's icon and tooltip; its own behaviours, button actions,
// texts and equipped markers are switched off, and this code adds the unlock
// badge, the star, the New mark, the warning mark and a controller cursor.
internal sealed class NativeItemCell
{
    internal readonly GameObject Root;
    internal readonly InventoryElement Element;
    /// <summary>
    /// Tooltip source: a non-null tooltipTopic wins over tooltipItem, and a null topic with an item
    /// means the game's own item tooltip is built from that item.
    /// </summary>
    ItemDrop.ItemData tooltipItem;
    string tooltipTopic;
    string tooltipText;
    /// <summary>
    /// Optional supplier of the tooltip position, passed to every tooltip Set; when it is null,
    /// Vector2.zero is passed instead.
    /// </summary>
    internal Func<Vector2> TooltipSpot;
    Action select;
    Action clear;
    Action star;
    GameObject starMark;
    GameObject newMark;
    GameObject warningMark;
    GameObject badge;
    GameObject cursor;
    TMP_Text starLabel;
    TMP_Text mysteryLabel;
    Image badgeIcon;
    /// <summary>
    /// warning appends WarningText to the tooltip; concealed hides the preview, badge, marks and
    /// selection and forces the locked tooltip.
    /// </summary>
    bool warning;
    bool concealed;

    internal const string WarningText = "\n\n<color=#FFA400>!</color> Added by jallafen unlock, not collected yourself.";
    internal const string LockedTopic = "Unknown";
    internal const string LockedText = "Locked. Keep exploring to reveal this entry.";
    const string Unbuilt = "…";

    /// <summary>
    /// Throws a MissingMethodException or MissingFieldException when the reflected tooltip builder
    /// or any of the four named InventoryElement fields cannot be found, so a game change shows up
    /// before any cell is built.
    /// </summary>
    internal static void CheckContracts()
    {
        if (CreateTooltip == null) throw new MissingMethodException("InventoryGrid.CreateItemTooltip");
        foreach (string field in new[] { "m_button", "m_icon", "m_tooltip", "m_selected" })
            if (AccessTools.Field(typeof(InventoryElement), field) == null)
                throw new MissingFieldException("InventoryElement." + field);
    }

    /// <summary>
    /// The root stays inactive while it is stripped and decorated and is only activated at the end;
    /// x and y go to IllusionWindow.Place together with the prefab's own size.
    /// </summary>
    internal NativeItemCell(RectTransform parent, float x, float y, Action onSelect, Action onClear = null)
    {
        GameObject prefab = InventoryGui.instance.m_playerGrid.m_elementPrefab;
        if (!prefab) throw new InvalidOperationException("The native inventory cell is unavailable.");
        Root = UnityEngine.Object.Instantiate(prefab, parent, false);
        Root.name = "JallaFen item cell";
        Root.SetActive(false);
        Element = Root.GetComponent<InventoryElement>();
        if (!Element || !Element.m_button || !Element.m_icon || !Element.m_tooltip)
            throw new InvalidOperationException("The native inventory cell is incomplete.");

        // Disables every behaviour except graphics, selectables, tooltips, mesh effects and the
        // InventoryElement itself, so the clone still draws and takes pointer hits but runs none
        // of the game's other inventory behaviours.
        foreach (Behaviour behaviour in Root.GetComponentsInChildren<Behaviour>(true))
            if (!(behaviour is Graphic) && !(behaviour is Selectable) && !(behaviour is UITooltip) &&
                !(behaviour is BaseMeshEffect) && !(behaviour is InventoryElement))
                behaviour.enabled = false;
        // A fresh event drops the listeners copied from the prefab, so clicks reach this cell only
        // through AppearanceCellInput.
        foreach (Button button in Root.GetComponentsInChildren<Button>(true))
            button.onClick = new Button.ButtonClickedEvent();
        // Navigation is a struct, so it is copied, changed and assigned back; mode None keeps
        // Unity's automatic navigation away from these cells.
        Navigation navigation = Element.m_button.navigation;
        navigation.mode = Navigation.Mode.None;
        Element.m_button.navigation = navigation;

        select = onSelect;
        clear = onClear;
        // The forwarder goes on the button's object, so pointer events that hit the button reach
        // this cell.
        Element.m_button.gameObject.AddComponent<AppearanceCellInput>().Cell = this;
        Element.Initialize(0, 0);

        // Hides every text from the prefab; the question mark and the labels of the marks are
        // created after this pass and are not affected.
        foreach (TMP_Text text in Root.GetComponentsInChildren<TMP_Text>(true))
            text.enabled = false;
        if (Element.m_durability) Element.m_durability.gameObject.SetActive(false);
        if (Element.m_equiped) Element.m_equiped.enabled = false;
        if (Element.m_queued) Element.m_queued.enabled = false;
        if (Element.m_noteleport) Element.m_noteleport.enabled = false;
        if (Element.m_food) Element.m_food.enabled = false;
        // The drop-focus graphic is made transparent rather than disabled.
        if (Element.m_dropFocus) Element.m_dropFocus.color = Color.clear;
        if (Element.m_selected) Element.m_selected.SetActive(false);

        // The controller cursor is a gold copy of the selection frame.
        if (Element.m_selected)
        {
            // Cloned under the same parent as the original frame; raycastTarget off keeps the copy
            // from taking pointer hits.
            cursor = UnityEngine.Object.Instantiate(Element.m_selected, Element.m_selected.transform.parent, false);
            cursor.name = "Controller cursor";
            foreach (Image image in cursor.GetComponentsInChildren<Image>(true))
            {
                image.color = FocusLayer.Gold;
                image.raycastTarget = false;
            }
        }
        // The tooltip uses the cursor as its gamepad focus object; without a selection frame this
        // is null.
        Element.m_tooltip.m_gamepadFocusObject = cursor;

        var rect = (RectTransform)Root.transform;
        // The prefab's rect size sets the cell size, and the badge and question mark are placed
        // from it.
        Vector2 size = ((RectTransform)prefab.transform).rect.size;
        IllusionWindow.Place(rect, parent, x, y, size.x, size.y);
        rect.localScale = prefab.transform.localScale;

        badge = new GameObject("Unlock badge", typeof(RectTransform), typeof(Image));
        var badgeRect = (RectTransform)badge.transform;
        // Offsets come from the cell size: for a 64 by 64 cell the 26 by 26 badge gets x = 32 - 14
        // = 18 and y = -64 + 14 = -50.
        IllusionWindow.Place(badgeRect, rect, size.x / 2f - 14f, -size.y + 14f, 26f, 26f);
        Image badgeImage = badge.GetComponent<Image>();
        IllusionWindow.Skin.Badge(badgeImage);
        badgeImage.raycastTarget = false;
        var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
        IllusionWindow.Place((RectTransform)icon.transform, badgeRect, 0f, -13f, 22f, 22f);
        badgeIcon = icon.GetComponent<Image>();
        badgeIcon.raycastTarget = false;
        badgeIcon.preserveAspect = true;
        badge.SetActive(false);

        // A centred question mark covering the whole cell, shown only while the cell is concealed.
        mysteryLabel = IllusionWindow.Label("Locked appearance", rect, "?", 0f, -size.y / 2f, size.x, size.y, 32, true,
            TextAlignmentOptions.Center, false);
        mysteryLabel.color = Color.white;
        mysteryLabel.gameObject.SetActive(false);
        Root.SetActive(true);
    }

    /// <summary>
    /// Calls Bind first, which clears the badge and tooltip text, then sets the badge sprite again
    /// and, when Describe yields a topic, uses that text instead of the item tooltip. When
    /// concealed, the icon is still looked up but the preview item and badge are dropped and
    /// Describe is skipped, so Bind's locked text remains.
    /// </summary>
    internal void BindLook(CollectedAppearance look, bool selected = false, bool clickable = true, bool dimmed = false,
        bool render = true, GearKind kind = GearKind.Unsupported, bool concealed = false)
    {
        Sprite icon = AppearanceCollection.Icon(look, out Sprite badgeSprite, render, kind);
        Bind(concealed ? null : AppearanceCollection.Preview(look), icon, selected, clickable, dimmed, concealed);
        badgeIcon.sprite = concealed ? null : badgeSprite;
        badge.SetActive(!concealed && badgeSprite != null);
        if (!concealed && AppearanceCollection.Describe(look, out string topic, out string text))
        {
            tooltipTopic = topic;
            tooltipText = text;
            UpdateTooltip();
        }
    }

    internal void Bind(ItemDrop.ItemData tooltip, Sprite icon, bool selected = false, bool clickable = true,
        bool dimmed = false, bool concealed = false)
    {
        this.concealed = concealed;
        tooltipItem = concealed ? null : tooltip;
        tooltipTopic = concealed ? LockedTopic : null;
        tooltipText = concealed ? LockedText : null;
        Element.m_icon.sprite = icon;
        Element.m_icon.enabled = icon != null;
        // Concealed icons are drawn black, as a silhouette; dimmed ones grey at 60% alpha.
        Element.m_icon.color = concealed ? Color.black : dimmed ? new Color(0.55f, 0.55f, 0.55f, 0.6f) : Color.white;
        mysteryLabel.gameObject.SetActive(concealed);
        Element.m_button.interactable = clickable;
        SetSelected(selected);
        // Bind always clears the badge; only BindLook shows it again.
        badge.SetActive(false);
        badgeIcon.sprite = null;
        // Marks are only hidden here when concealing; a later unconcealed Bind does not show them,
        // so the owner has to call SetStar, SetNew or SetWarning again.
        if (concealed)
        {
            if (starMark) starMark.SetActive(false);
            if (newMark) newMark.SetActive(false);
            if (warningMark) warningMark.SetActive(false);
        }
        UpdateTooltip();
    }

    /// <summary>
    /// Ignored on concealed cells so custom text cannot replace the locked tooltip; otherwise the
    /// item is dropped so the given topic and text are used.
    /// </summary>
    internal void Describe(string topic, string text)
    {
        if (concealed) return;
        tooltipItem = null;
        tooltipTopic = topic;
        tooltipText = text;
        UpdateTooltip();
    }

    internal void SetSelected(bool value)
    {
        // Concealed cells never show the selection frame, whatever value is passed.
        if (Element.m_selected) Element.m_selected.SetActive(value && !concealed);
    }

    /// <summary>
    /// Sets the tooltip's current topic and text again only to move it to TooltipSpot; does nothing
    /// when no supplier is set.
    /// </summary>
    internal void PointTooltip()
    {
        if (TooltipSpot != null)
            Element.m_tooltip.Set(Element.m_tooltip.m_topic, Element.m_tooltip.m_text, null, TooltipSpot());
    }

    internal void SetCursor(bool on)
    {
        // Returns early when there is no cursor or the state is unchanged, so repeated calls do
        // not rebuild the tooltip.
        if (!cursor || cursor.activeSelf == on) return;
        cursor.SetActive(on);
        if (on)
        {
            // Last sibling draws the cursor above the cell's other children; the tooltip is then
            // built in full for the focused cell.
            cursor.transform.SetAsLastSibling();
            RefreshTooltip();
        }
    }

    // Building the game's item tooltip is deferred while the cell is neither
    // focused nor under the pointer; a placeholder stands in until then.
    void UpdateTooltip()
    {
        // Only the game's item tooltip is deferred; concealed cells and cells with custom text are
        // always refreshed at once. The placeholder shows the item name and Unbuilt until hovering
        // or turning the cursor on calls RefreshTooltip.
        if (!concealed && tooltipTopic == null && tooltipItem != null && !MayShow())
        {
            Element.m_tooltip.Set(tooltipItem.m_shared?.m_name ?? "", Unbuilt, null,
                TooltipSpot != null ? TooltipSpot() : Vector2.zero);
            return;
        }
        RefreshTooltip();
    }

    bool MayShow()
    {
        // True when there is no cursor, the cursor is shown or no ZInput instance exists;
        // otherwise only when the pointer lies within the tooltip's or the button's rect.
        if (!cursor || cursor.activeSelf || ZInput.instance == null) return true;
        return Under(Element.m_tooltip.transform) || Under(Element.m_button.transform);
    }

    static bool Under(Transform area)
    {
        var rect = area as RectTransform;
        // Maps the pointer position into the rect's local space and tests it against the rect; a
        // transform that is not a RectTransform counts as not under.
        if (rect) return rect.rect.Contains(rect.InverseTransformPoint(ZInput.pointerPosition));
        return false;
    }

    /// <summary>
    /// Picks the text in order: the locked text when concealed, then the custom topic, then the
    /// game's CreateItemTooltip run by reflection on the player grid, which fills the tooltip whose
    /// topic and text are read back.
    /// </summary>
    internal void RefreshTooltip()
    {
        UITooltip tooltip = Element.m_tooltip;
        string topic = "";
        string text = "";
        if (concealed)
        {
            topic = LockedTopic;
            text = LockedText;
        }
        else if (tooltipTopic != null)
        {
            topic = tooltipTopic;
            text = tooltipText ?? "";
        }
        else if (tooltipItem != null)
        {
            try
            {
                CreateTooltip.Invoke(InventoryGui.instance.m_playerGrid, new object[] { tooltipItem, tooltip });
                topic = tooltip.m_topic ?? "";
                text = tooltip.m_text ?? "";
            }
            catch (Exception exception)
            {
                // If the reflected call throws, the item name becomes the topic with empty text,
                // and the exception goes to Plugin.WarnOnce.
                topic = tooltipItem.m_shared?.m_name ?? "";
                Plugin.WarnOnce("Appearance tooltip", exception);
            }
        }
        // The warning is appended to whichever text was chosen, including the game's item tooltip.
        if (warning && !concealed) text += WarningText;
        tooltip.Set(topic, text, null, TooltipSpot != null ? TooltipSpot() : Vector2.zero);
        // While the controller cursor is on, the tooltip is set but the shown tooltip is hidden
        // right away.
        if (cursor && cursor.activeSelf) UITooltip.HideTooltip();
    }

    internal void RightClick() => clear?.Invoke();

    /// <summary>
    /// A drop onto the cell runs the same action as selecting it.
    /// </summary>
    internal void Drop() => select?.Invoke();

    /// <summary>
    /// Optional: cells without AddStar have no star, and SetStar and the star test in Click check
    /// for it. Placed from the root's width, so a 60-wide cell puts it at 30 - 12 = 18. Unlike the
    /// New and warning marks, it starts visible.
    /// </summary>
    internal void AddStar(Action toggle)
    {
        star = toggle;
        starMark = new GameObject("Favorite", typeof(RectTransform), typeof(Image));
        var rect = (RectTransform)starMark.transform;
        IllusionWindow.Place(rect, (RectTransform)Root.transform, ((RectTransform)Root.transform).rect.width / 2f - 12f, -12f, 22f, 22f);
        Image image = starMark.GetComponent<Image>();
        IllusionWindow.Skin.Badge(image);
        image.raycastTarget = false;
        starLabel = IllusionWindow.Label("Text", rect, "☆", 0f, -11f, 22f, 22f, 16, false, TextAlignmentOptions.Center, true);
        starLabel.textWrappingMode = TextWrappingModes.NoWrap;
        starLabel.overflowMode = TextOverflowModes.Overflow;
    }

    /// <summary>
    /// favorite picks the filled or the hollow star; an unavailable favourite is drawn at 40%
    /// alpha.
    /// </summary>
    internal void SetStar(bool visible, bool favorite, bool available)
    {
        if (!starMark) return;
        starMark.SetActive(visible && !concealed);
        starLabel.text = favorite ? "★" : "☆";
        starLabel.alpha = available ? 1f : 0.4f;
    }

    /// <summary>
    /// Placed near the left edge from the root's width and created hidden; SetNew shows it.
    /// </summary>
    internal void AddNewMark()
    {
        newMark = new GameObject("New", typeof(RectTransform), typeof(Image));
        var rect = (RectTransform)newMark.transform;
        IllusionWindow.Place(rect, (RectTransform)Root.transform, -((RectTransform)Root.transform).rect.width / 2f + 17f, -10f, 32f, 18f);
        Image image = newMark.GetComponent<Image>();
        IllusionWindow.Skin.Badge(image);
        image.raycastTarget = false;
        TMP_Text label = IllusionWindow.Label("Text", rect, "New", 0f, -9f, 32f, 18f, 12, false, TextAlignmentOptions.Center, true);
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Overflow;
        newMark.SetActive(false);
    }

    internal void SetNew(bool value)
    {
        if (newMark) newMark.SetActive(value && !concealed);
    }

    /// <summary>
    /// Placed near the left edge like the New mark and created hidden; SetWarning shows it.
    /// </summary>
    internal void AddWarningMark()
    {
        warningMark = new GameObject("Might look broken", typeof(RectTransform), typeof(Image));
        var rect = (RectTransform)warningMark.transform;
        IllusionWindow.Place(rect, (RectTransform)Root.transform, -((RectTransform)Root.transform).rect.width / 2f + 12f, -12f, 22f, 22f);
        Image image = warningMark.GetComponent<Image>();
        IllusionWindow.Skin.Badge(image);
        image.raycastTarget = false;
        TMP_Text label = IllusionWindow.Label("Text", rect, "!", 0f, -11f, 22f, 22f, 16, false, TextAlignmentOptions.Center, false);
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Overflow;
        warningMark.SetActive(false);
    }

    /// <summary>
    /// Concealed cells never show the warning. The mark is set on each call, but the tooltip is
    /// only rebuilt when the flag changes.
    /// </summary>
    internal void SetWarning(bool value)
    {
        value &= !concealed;
        if (warningMark) warningMark.SetActive(value);
        if (warning == value) return;
        warning = value;
        UpdateTooltip();
    }

    // A click on the star toggles the favourite; anywhere else selects.
    internal void Click(PointerEventData data)
    {
        // Non-interactable cells ignore clicks entirely, including on the star.
        if (!Element.m_button.interactable) return;
        // The star is hit-tested, with a 4-unit margin, only while it is active in the hierarchy,
        // so a hidden star falls through to select.
        if (star != null && starMark && starMark.activeInHierarchy && Covers((RectTransform)starMark.transform, data, 4f))
        {
            star();
            return;
        }
        select?.Invoke();
    }

    /// <summary>
    /// False when the screen point cannot be mapped onto the rect's plane; otherwise tests the
    /// local point against the rect grown by margin on each side, so a rect spanning -11 to 11 in x
    /// accepts -15 to 15 with margin 4.
    /// </summary>
    static bool Covers(RectTransform area, PointerEventData data, float margin)
    {
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, data.position, data.pressEventCamera, out Vector2 point))
            return false;
        Rect bounds = area.rect;
        return point.x >= bounds.xMin - margin && point.x <= bounds.xMax + margin &&
               point.y >= bounds.yMin - margin && point.y <= bounds.yMax + margin;
    }

    /// <summary>
    /// Resolved once when the type is initialised; CheckContracts reports it when it is missing.
    /// </summary>
    static readonly MethodInfo CreateTooltip = Native.Method(typeof(InventoryGrid), "CreateItemTooltip",
        new[] { typeof(ItemDrop.ItemData), typeof(UITooltip) });
}

// Pointer input for a cell: hovering refreshes its tooltip, a left click
// selects, a right click clears, and a drop onto the cell selects.
public sealed class AppearanceCellInput : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler, IPointerUpHandler, IDropHandler
{
    /// <summary>
    /// Set by the NativeItemCell constructor; every handler skips when it is null.
    /// </summary>
    internal NativeItemCell Cell;

    /// <summary>
    /// Hovering builds the full tooltip, replacing any placeholder.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData) => Cell?.RefreshTooltip();

    public void OnPointerClick(PointerEventData eventData)
    {
        // Right-click clears.
        if (eventData.button == PointerEventData.InputButton.Right) { Cell?.RightClick(); return; }
        // Other buttons, such as the middle one, are ignored.
        if (eventData.button == PointerEventData.InputButton.Left) Cell?.Click(eventData);
    }

    // Releasing a dragged item over the cell selects it.
    public void OnPointerUp(PointerEventData eventData)
    {
        // Only a left release counts, and only while the inventory reports a dragged item through
        // Native.DragItem.
        if (eventData.button == PointerEventData.InputButton.Left && InventoryGui.instance &&
            Native.DragItem.Invoke(InventoryGui.instance) != null) Cell?.Drop();
    }

    public void OnDrop(PointerEventData eventData) => Cell?.Drop();
}

// Looks a character has unlocked but not yet seen, kept in the character's
// custom data.
internal static class NewLooks
{
    /// <summary>
    /// Custom-data key; its value is an ordinally sorted, comma-joined list of look prefab names.
    /// </summary>
    internal const string Key = "lansaza.JallaFen.newlooks.v1";

    /// <summary>
    /// Parses the stored list once per player and caches the set in States; names that are no
    /// longer known looks, or are command-only, are dropped while parsing. Returns null for a
    /// missing player.
    /// </summary>
    static System.Collections.Generic.HashSet<string> Get(Player player)
    {
        if (!player) return null;
        if (States.TryGetValue(player, out State state)) return state.Looks;
        var set = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        if (player.m_customData.TryGetValue(Key, out string data) && data != null)
            foreach (var name in data.Split(','))
                if (MobLooks.TryGet(name, out MobLook look) && !look.CommandOnly) set.Add(name);
        States.Add(player, new State { Looks = set });
        return set;
    }

    internal static bool Contains(Player player, string prefab) =>
        prefab != null && (Get(player)?.Contains(prefab) ?? false);

    internal static void Add(Player player, System.Collections.Generic.IEnumerable<MobLook> unlocked)
    {
        var set = Get(player);
        if (set == null) return;
        bool changed = false;
        // changed records whether any prefab was new, so an unchanged set is not saved.
        foreach (MobLook look in unlocked) changed |= set.Add(look.Prefab);
        if (changed) Save(player, set);
    }

    internal static void Seen(Player player, System.Collections.Generic.ICollection<string> prefabs)
    {
        // An empty collection returns before the set is loaded.
        var set = prefabs.Count > 0 ? Get(player) : null;
        if (set == null) return;
        bool changed = false;
        foreach (string prefab in prefabs) changed |= set.Remove(prefab);
        if (changed) Save(player, set);
    }

    static void Save(Player player, System.Collections.Generic.HashSet<string> looks)
    {
        // An empty set removes the key instead of storing an empty value.
        if (looks.Count == 0) { player.m_customData.Remove(Key); return; }
        var names = new System.Collections.Generic.List<string>(looks);
        names.Sort(StringComparer.Ordinal); // deterministic order
        player.m_customData[Key] = string.Join(",", names);
    }

    // What picking this up would unlock, or null when nothing does.
    internal static System.Collections.Generic.List<MobLook> Unlocking(Player player, ItemDrop.ItemData item)
    {
        string key = item?.m_shared?.m_name;
        if (!player || key == null || player.IsMaterialKnown(key)) return null;
        string drop = item.m_dropPrefab ? item.m_dropPrefab.name : null;
        if (!MobLooks.IsUnlockItem(drop) || !ObjectDB.instance) return null;
        System.Collections.Generic.List<MobLook> unlocked = null;
        foreach (MobLook look in MobLooks.Catalog)
        {
            if (Array.IndexOf(look.Unlocks, drop) < 0) continue;
            if (Unlocked(player, look) || AppearanceCollection.Unlocked(player, look.Prefab) ||
                !ObjectDB.instance.GetItemPrefab(look.Prefab))
                continue; // own, or not in this install
            (unlocked ??= new System.Collections.Generic.List<MobLook>()).Add(look);
        }
        // Null rather than an empty list when no look qualifies.
        return unlocked;
    }

    /// <summary>
    /// True when the player knows the material of any item named in the look's Unlocks; names that
    /// resolve to no item are skipped.
    /// </summary>
    static bool Unlocked(Player player, MobLook look)
    {
        foreach (string material in look.Unlocks)
        {
            string key = Native.PrefabItem(material)?.m_shared?.m_name;
            if (key != null && player.IsMaterialKnown(key)) return true;
        }
        return false;
    }

    /// <summary>
    /// Weak table keyed by Player, so a cached set lives only as long as its player object.
    /// </summary>
    static readonly ConditionalWeakTable<Player, State> States = new ConditionalWeakTable<Player, State>();

    private sealed class State
    {
        internal System.Collections.Generic.HashSet<string> Looks;
    }

    // Clears the stored set before a load and hands back what was there, so
    // that a failed load can put it back.
    internal static string BeginLoad(Player player)
    {
        if (!player) return null;
        player.m_customData.TryGetValue(Key, out string previous);
        player.m_customData.Remove(Key);
        // Dropping the cache makes the next Get parse the loaded data.
        States.Remove(player);
        return previous;
    }

    /// <summary>
    /// Always drops the cache so the next Get reads what the load left; on failure the key and the
    /// previous value go to AppearanceCollection.Restore.
    /// </summary>
    internal static void EndLoad(Player player, string previous, bool success)
    {
        if (!player) return;
        States.Remove(player);
        if (!success) AppearanceCollection.Restore(player, Key, previous);
    }
}
