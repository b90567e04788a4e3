/*
 * Builds and runs two saved-look browsers, one for models and one for particle effects, laid out
 * like the game's inventory grid. A panel can open only while the illusion window has a target.
 * Each Panel builds its whole UI on open, sized from the native inventory cell and grid step, and
 * destroys it on close. Tick compares cached revision counters to pick between a full rebuild, a
 * re-filter, or rendering one pending icon. Looks flow from the Matching and Locked lists through
 * Filter into entries, and BindPage shows 24 of them per page. New marks that were shown are
 * reported seen when the page turns, the filter resets, the target changes or the panel closes.
 */
namespace JallaFen;

using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// Page arithmetic for the fixed 4x6 collection grid.
static class CollectionPages
{
    /// <summary>
    /// Size must equal Columns * Rows, since the cells array and the page math both use it.
    /// </summary>
    internal const int Columns = 4, Rows = 6, Size = 24;

    /// <summary>
    /// Ceiling division with a minimum of one page, and negative counts are treated as zero.
    /// Examples: 0 items give 1 page, 24 give 1, and 25 give (25 + 23) / 24 = 2.
    /// </summary>
    internal static int Count(int items) => Math.Max(1, (Math.Max(0, items) + Size - 1) / Size);
    /// <summary>
    /// Limits the page to the range 0 to Count - 1. For example, page 5 with 30 items becomes 1,
    /// and -1 becomes 0.
    /// </summary>
    internal static int Clamp(int page, int items) => Math.Max(0, Math.Min(page, Count(items) - 1));
    /// <summary>
    /// Maps a page and a cell to an entry index. For example, page 2, cell 3 gives 2 * 24 + 3 = 51,
    /// which may be past the end of entries.
    /// </summary>
    internal static int Index(int page, int cell) => page * Size + cell;
}

static class CollectionWindow
{
    /// <summary>
    /// The constructor flag marks which panel browses particle effects: Models gets false and
    /// Particles gets true.
    /// </summary>
    static readonly Panel Models = new(false), Particles = new(true);

    /// True while either saved-look panel is open.
    internal static bool IsOpen => Models.IsOpen || Particles.IsOpen;

    internal static bool CoversPointer(Vector2 position) =>
        Models.CoversPointer(position) || Particles.CoversPointer(position);

    internal static void Toggle() => Toggle(Models, Particles);
    internal static void ToggleParticles() => Toggle(Particles, Models);

    /// <summary>
    /// Opens the requested panel only if it is closed, and never closes an already open one.
    /// </summary>
    internal static void Open(bool particles)
    {
        if (particles && !Particles.IsOpen) { ToggleParticles(); return; }
        if (!particles && !Models.IsOpen) Toggle();
    }

    /// <summary>
    /// Returns the open panel drawn on top (the higher sibling index), or null when neither is
    /// open. When both are open, Models wins only if its depth is strictly greater.
    /// </summary>
    static Panel Top() => Models.IsOpen && (!Particles.IsOpen || Models.Depth > Particles.Depth)
        ? Models : Particles.IsOpen ? Particles : null;
    internal static FocusLayer TopLayer => Top()?.Layer;
    /// <summary>
    /// Controller focus goes only to the layer passed as top. Every other layer is updated as
    /// unfocused.
    /// </summary>
    internal static void UpdateFocus(bool controller, FocusLayer top)
    {
        Models.Layer?.Update(controller && Models.Layer == top);
        Particles.Layer?.Update(controller && Particles.Layer == top);
    }

    /// <summary>
    /// The other panel closes only when the OneCollection setting is on and the toggle actually
    /// opened this one, because Panel.Toggle can refuse to open.
    /// </summary>
    static void Toggle(Panel panel, Panel other)
    {
        bool opening = !panel.IsOpen;
        panel.Toggle();
        if (opening && panel.IsOpen && Plugin.OneCollection.Value) other.Close();
    }

    internal static void CloseParticles() => Particles.Close();

    internal static void Close()
    {
        Models.Close();
        Particles.Close();
    }

    internal static void CloseLast() => Top()?.Close();

    internal static void Tick()
    {
        Models.Tick();
        Particles.Tick();
    }

    internal static void Refresh()
    {
        Models.Refresh();
        Particles.Refresh();
    }

    internal static void Follow(ItemDrop.ItemData from, ItemDrop.ItemData to)
    {
        Models.Follow(from, to);
        Particles.Follow(from, to);
    }

    /// One fixed-size collection browser.
    sealed class Panel
    {
        /// <summary>
        /// Decides which store, naming, favorite and enemy rules the panel uses.
        /// </summary>
        readonly bool particleCollection;
        /// <summary>
        /// Entries is the filtered and ordered list the cells show. Matching holds unlocked looks
        /// for the target, and locked holds hidden ones.
        /// </summary>
        readonly List<CollectedAppearance> entries = [];
        List<CollectedAppearance> matching = [];
        List<CollectedAppearance> locked = [];
        /// <summary>
        /// Set copy of locked, used for quick checks when binding, choosing and favoriting.
        /// </summary>
        readonly HashSet<CollectedAppearance> lockedLooks = new();
        /// <summary>
        /// Prefabs whose new mark has been displayed, held until CommitSeen reports them.
        /// </summary>
        readonly HashSet<string> shownNew = new(StringComparer.Ordinal);
        /// <summary>
        /// Display names of matching looks, cached for search so names are not recomputed on every
        /// keystroke.
        /// </summary>
        readonly Dictionary<CollectedAppearance, string> names = new();
        GameObject root;
        WindowDrag drag;
        NativeItemCell[] cells;
        TMP_InputField search;
        Toggle favorites, showEnemyGear;
        TMP_Text subtitle, pageLabel, empty;
        Button previous, next;
        int page;
        /// <summary>
        /// A value of -1 can never equal a real revision, so the next Refresh always rebuilds.
        /// </summary>
        int journalRevision = -1, visualRevision = -1;
        int wardrobeRevision = -1;
        /// <summary>
        /// These are snapshots of the settings used in the last build or filter. Tick and Refresh
        /// compare them with current values to detect changes.
        /// </summary>
        bool allowUnknown, lockedShown, enemyShown, enemyHidden, iconsPending;
        ItemDrop.ItemData target;
        /// Keyboard, D-pad, and "page" triggers remain scoped to this fixed browser.
        internal FocusLayer Layer;

        internal Panel(bool particles) { particleCollection = particles; }
        CollectedAppearance Selected => particleCollection
            ? IllusionWindow.SelectedParticles : IllusionWindow.Selected;

        /// <summary>
        /// Uses Unity's object truth test, so a destroyed root also counts as closed.
        /// </summary>
        internal bool IsOpen => root;
        /// <summary>
        /// Sibling index under the inventory root. Higher values are drawn later, which puts them
        /// on top.
        /// </summary>
        internal int Depth => root ? root.transform.GetSiblingIndex() : -1;
        internal bool CoversPointer(Vector2 position) => drag && drag.Contains(position);

        /// Close when open; otherwise open only while the illusion window has a target.
        internal void Toggle()
        {
            // An open panel always closes. The checks below apply only to opening.
            if (IsOpen) { Close(); return; }
            if (!IllusionWindow.IsOpen || !UiSafety.Allowed()
                || IllusionWindow.Target == null
                || !Features.Has(Feature.Collection)) return;
            // The particle panel stays closed when the local player has no saved particle effects.
            if (particleCollection && !AppearanceCollection.HasParticles(Player.m_localPlayer)) return;
            InventoryGrid grid = InventoryGui.instance.m_playerGrid;
            // Match the game's own 4x6 player inventory area.
            Vector2 cell = ((RectTransform)grid.m_elementPrefab.transform).rect.size;
            float space = grid.m_elementSpace;
            // Zero or negative geometry would give a collapsed grid, so opening fails loudly
            // instead. Any fields already assigned remain until Close.
            if (space <= 0f || cell.x <= 0f || cell.y <= 0f)
                throw new InvalidOperationException("Native inventory cell geometry is unavailable.");
            // Four columns advance by the grid step and end with one full cell. For example, with
            // space 70 and cell 64: width 3 * 70 + 64 = 274, and height 5 * 70 + 64 = 414.
            float width = (CollectionPages.Columns - 1) * space + cell.x;
            float height = (CollectionPages.Rows - 1) * space + cell.y;
            // Adds 20 on each side horizontally. The 216 vertical covers header, subtitle, search,
            // filter toggles and page controls.
            float panelWidth = width + 40f;
            float panelHeight = height + 216f;
            root = new GameObject(particleCollection ? "JallaFen Particle Effects"
                    : "JallaFen Saved Appearances",
                typeof(RectTransform), typeof(Image));
            // Stays inactive while its children are built, and is shown only at the end.
            root.SetActive(false);
            RectTransform rect = (RectTransform)root.transform;
            rect.SetParent(InventoryGui.instance.m_inventoryRoot, false);
            Vector3 gridScale = grid.m_gridRoot.lossyScale, parentScale = rect.parent.lossyScale;
            // Scales the panel so it matches the inventory grid's on-screen scale despite the
            // parent's own scale.
            rect.localScale = new Vector3(gridScale.x / parentScale.x, gridScale.y / parentScale.y, 1f);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.sizeDelta = new Vector2(panelWidth, panelHeight);
            IllusionWindow.Skin.Panel(root.GetComponent<Image>());
            drag = IllusionWindow.Header(rect,
                particleCollection ? "Particle effects" : "Saved appearances", panelWidth, Close);
            subtitle = IllusionWindow.Label("Category", rect, "",
                0f, -68f,
                panelWidth - 40f, 28f,
                15, false, TextAlignmentOptions.Center);
            search = IllusionWindow.InputAt(rect, particleCollection
                    ? "Search effects…" : "Search appearances…", 0f,
                -100f,
                panelWidth - 40f,
                _ => Filter());
            // Two filter toggles sit side by side with a 10 gap. For example, panelWidth 314 gives
            // half 132, and each centre sits ±71 from the middle.
            float half = (panelWidth - 50f) / 2f;
            float offset = (half + 10f) / 2f;
            float filtersY = -134f;
            favorites = IllusionWindow.Choice(rect, "Favorites only", -offset, filtersY,
                _ => Filter(), 13, half);
            showEnemyGear = IllusionWindow.Choice(rect, "Show Enemy Gear", offset, filtersY,
                ShowEnemyGear, 12, half);
            showEnemyGear.SetIsOnWithoutNotify(UiPreferences.ShowEnemyGear);

            // Match the native inventory cell size and grid step.
            cells = new NativeItemCell[CollectionPages.Size];
            // Horizontal centre of the first column, so the grid is centred in the panel.
            float gridX = -width / 2f + cell.x / 2f;
            float gridTop = -156f;
            for (int row = 0; row < CollectionPages.Rows; row++)
                for (int column = 0; column < CollectionPages.Columns; column++)
                {
                    // Row-major index, so cells[0..3] form the top row. Declaring it inside the
                    // loop gives each lambda its own value.
                    int cellIndex = (row * CollectionPages.Columns) + column;
                    cells[cellIndex] = new NativeItemCell(rect,
                        gridX + column * space,
                        gridTop - cell.y / 2f - row * space,
                        () => Choose(cellIndex), () => Favorite(cellIndex));
                    cells[cellIndex].AddStar(() => Favorite(cellIndex));
                    cells[cellIndex].AddNewMark();
                    cells[cellIndex].AddWarningMark();
                }
            empty = IllusionWindow.Label("Empty collection", rect, "",
                0f, gridTop - height / 2f, width - 20f,
                80f,
                17, false, TextAlignmentOptions.Center);
            // Page controls sit 32 above the panel's bottom edge.
            float pageY = -panelHeight + 32f;
            // The two buttons share the width left after the 76 page label and 60 of margins,
            // capped at 130. For example, width 314 gives (314 - 136) / 2 = 89, and offset 157 -
            // 20 - 44.5 = 92.5.
            float navigationWidth = Mathf.Min(130f, (panelWidth - 76f - 60f) / 2f);
            float navigationOffset = panelWidth / 2f - 20f
                - navigationWidth / 2f;
            previous = IllusionWindow.ButtonAt("Previous", rect, "Previous",
                -navigationOffset, pageY,
                navigationWidth, 34f, () => TurnPage(-1),
                16);
            next = IllusionWindow.ButtonAt("Next", rect, "Next", navigationOffset, pageY,
                navigationWidth, 34f, () => TurnPage(1),
                16);
            pageLabel = IllusionWindow.Label("Page", rect, "", 0f, pageY,
                76f, 30f,
                16, false, TextAlignmentOptions.Center);

            drag.Initialize(rect,
                particleCollection ? "particles" : "collection", false);
            Layer = new FocusLayer(rect, "{A} Choose   {X} Favorite   {LB}{RB} Page   {B} Back");
            Layer.Add(favorites);
            Layer.Add(showEnemyGear);
            // Copies i into c because all lambdas would otherwise share the final loop value.
            for (int i = 0; i < cells.Length; i++) { int c = i; Layer.Add(cells[i], () => Choose(c), () => Favorite(c)); }
            Layer.Add(previous);
            Layer.Add(next);
            // Page triggers go through the buttons' own submit handlers.
            Layer.PreviousPage = () => previous.OnSubmit(null);
            Layer.NextPage = () => next.OnSubmit(null);
            Layer.Avoid = () => IllusionWindow.Root;
            Layer.StartAt(cells[0].Element.m_button);
            page = 0;
            target = null;
            // target and revisions are reset so that Refresh below does a full rebuild for the
            // current target.
            journalRevision = visualRevision = -1;
            Refresh();
            // Making it the last sibling puts the new panel on top, which Top and TopLayer rely
            // on.
            rect.SetAsLastSibling();
            root.SetActive(true);
        }

        /// <summary>
        /// Seen marks are committed before shownNew's source state is torn down. All UI references
        /// are cleared so IsOpen and the null guards report closed.
        /// </summary>
        internal void Close()
        {
            CommitSeen();
            if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
            root = null;
            drag = null;
            cells = null;
            target = null;
            Layer = null;
            entries.Clear();
            matching.Clear();
            locked.Clear();
            lockedLooks.Clear();
            names.Clear();
            search = null;
            favorites = showEnemyGear = null;
            subtitle = pageLabel = empty = null;
            previous = next = null;
            journalRevision = visualRevision = wardrobeRevision = -1;
            page = 0;
            iconsPending = false;
        }

        /// <summary>
        /// Does a full Refresh when any tracked revision or setting changed. Otherwise it renders
        /// at most one pending icon per tick. Target changes are left to explicit Refresh calls.
        /// </summary>
        internal void Tick()
        {
            if (!IsOpen) return;
            drag.CheckScreenSize();
            if (journalRevision != AppearanceCollection.Revision(Player.m_localPlayer)
                || visualRevision != Plugin.VisualRevision
                || allowUnknown != Classification.AllowUnknown
                || wardrobeRevision != FavoritesStore.Revision(Player.m_localPlayer)
                || lockedShown != Plugin.ShowLocked.Value)
                Refresh();
            else if (iconsPending)
                RenderNextIcon();
        }

        /// Keep a matching saved look attached when selected gear is renamed.
        internal void Follow(ItemDrop.ItemData from, ItemDrop.ItemData to)
        {
            // Only the target reference is swapped, so the current list and page stay as they are.
            if (target == from) target = to;
        }

        internal void Refresh()
        {
            // Decides in order: a target, collection, visual or classification change rebuilds the
            // lists. A favorites, show-locked or enemy-gear change only re-filters. Otherwise only
            // the selection highlight is updated.
            if (!IsOpen || cells == null) return;
            ItemDrop.ItemData selected = IllusionWindow.Target;
            int collectionRevision = AppearanceCollection.Revision(Player.m_localPlayer);
            showEnemyGear.SetIsOnWithoutNotify(UiPreferences.ShowEnemyGear);
            if (target != selected
                || journalRevision != collectionRevision
                || visualRevision != Plugin.VisualRevision
                || allowUnknown != Classification.AllowUnknown)
            {
                // The page resets and seen marks are committed only when the target itself
                // changed, not on revision changes.
                if (target != selected) { CommitSeen(); page = 0; }
                target = selected;
                journalRevision = collectionRevision;
                visualRevision = Plugin.VisualRevision;
                allowUnknown = Classification.AllowUnknown;
                matching = AppearanceCollection.Matching(Player.m_localPlayer, selected, particleCollection);
                locked = AppearanceCollection.Locked(Player.m_localPlayer, selected, particleCollection);
                lockedLooks.Clear();
                lockedLooks.UnionWith(locked);
                names.Clear();
                foreach (CollectedAppearance look in matching) names[look] = Name(look);
                Filter(false);
            }
            else if (wardrobeRevision != FavoritesStore.Revision(Player.m_localPlayer)
                || lockedShown != Plugin.ShowLocked.Value
                || enemyShown != UiPreferences.ShowEnemyGear)
                Filter(false);
            else Highlight();
        }

        /// <summary>
        /// UI callbacks (search text, favorites toggle) use the default reset, which returns to
        /// page 0 and commits seen marks. Internal calls pass false to keep the page.
        /// </summary>
        void Filter(bool reset = true)
        {
            if (cells == null || favorites == null || search == null || empty == null) return;
            if (reset) CommitSeen();
            entries.Clear();
            enemyShown = UiPreferences.ShowEnemyGear;
            enemyHidden = false;
            foreach (CollectedAppearance look in matching)
            {
                // A look passes only if it satisfies favorites-only, then search, then the
                // enemy-gear rule. Failing only the last sets enemyHidden for the empty message.
                if (favorites.isOn && !Favorite(look)) continue;
                if (!CollectionFilter.Matches(names[look], search.text)) continue;
                if (Shown(look)) entries.Add(look); else enemyHidden = true;
            }
            lockedShown = Plugin.ShowLocked.Value;
            // Locked looks are added only when show-locked is on, favorites-only is off, and the
            // search text matches the locked filter. They skip name search.
            if (lockedShown && !favorites.isOn
                && CollectionFilter.MatchesLocked(search.text))
                foreach (CollectedAppearance look in locked)
                {
                    if (Shown(look)) entries.Add(look); else enemyHidden = true;
                }
            // Sorting happens after locked looks are appended, so the trophy-last order applies to
            // the combined list.
            AppearanceOrder.TrophiesLast(entries);
            wardrobeRevision = FavoritesStore.Revision(Player.m_localPlayer);
            // When not resetting, the page is clamped so a shrunken list never leaves it past the
            // last page.
            page = reset ? 0 : CollectionPages.Clamp(page, entries.Count);
            BindPage();
        }

        string Name(CollectedAppearance look) => particleCollection
            ? ParticleEffects.Name(look) : AppearanceCollection.Name(look);
        bool Favorite(CollectedAppearance look) => particleCollection
            ? FavoritesStore.EffectFavorite(Player.m_localPlayer, look)
            : FavoritesStore.Favorite(Player.m_localPlayer, look);
        /// <summary>
        /// Particle looks from enemy effects appear only while Show Enemy Gear is on. Model looks
        /// defer to CollectionFilter with the same flag.
        /// </summary>
        bool Shown(CollectedAppearance look) => particleCollection ? enemyShown || !ParticleEffects.Enemy(ParticleEffects.Of(look)) : CollectionFilter.Shown(look.Prefab, enemyShown);
        bool IsSelected(CollectedAppearance look) => particleCollection
            ? ParticleEffects.Same(look, Selected) : look.Equals(Selected);

        /// Keep enemy-gear access as a persistent, opt-in preference.
        void ShowEnemyGear(bool show)
        {
            if (!UiPreferences.SetShowEnemyGear(show))
                IllusionWindow.Report("Could not save the Show Enemy Gear preference. See BepInEx/LogOutput.log.");
            // Refreshes both panels, since the enemy-gear preference is shared.
            CollectionWindow.Refresh();
        }

        /// Favoriting is a quiet wardrobe action; it must never alter the selected target.
        void Favorite(int cell)
        {
            // Ignores empty cells, blocked UI and an item being dragged, so favoriting never acts
            // mid-drag.
            int index = CollectionPages.Index(page, cell);
            if (index >= entries.Count || !UiSafety.Allowed() || Native.DragItem(InventoryGui.instance) != null)
                return;
            if (lockedLooks.Contains(entries[index]))
                { IllusionWindow.Report("Locked. Keep exploring to reveal this entry."); return; }
            if (!(particleCollection
                ? FavoritesStore.ToggleEffect(Player.m_localPlayer, entries[index], out string problem)
                : FavoritesStore.ToggleFavorite(Player.m_localPlayer, entries[index], out problem)))
                IllusionWindow.Report(problem);
            // Re-filters in place so favorites-only drops an unfavorited look without jumping to
            // page 0.
            Filter(false);
        }

        /// <summary>
        /// iconsPending is cleared here and rebuilt by BindCell for this page only.
        /// </summary>
        void BindPage()
        {
            favorites.interactable = FavoritesStore.Readable(Player.m_localPlayer);
            subtitle.text = target == null ? "Choose an item first" : FamilyRules.Label(Classification.Of(target).Kind);
            iconsPending = false;
            for (int i = 0; i < cells.Length; i++) BindCell(i);
            // Picks the first matching case: no target, then an unreadable collection, then
            // results present (blank), then enemy-hidden, then filtered out, then nothing
            // collected, then a particle-specific reason.
            empty.text = target == null ? "Choose the item you want to change."
                : !AppearanceCollection.Readable(Player.m_localPlayer) ? "Saved appearances could not be read."
                : entries.Count > 0 ? "" : enemyHidden ? "No results. Turn on Show Enemy Gear."
                : matching.Count > 0 ? "No results. Clear search or favorites."
                : !particleCollection ? "No matching appearances collected yet."
                : ParticleSources.TakesEffects(target.m_dropPrefab) ? "No particle effects collected yet."
                : "Only weapons can take particle effects.";
            previous.interactable = page > 0;
            // For example, with page 0 and 30 entries there are 2 pages, so Next is enabled and
            // the label reads "1 / 2".
            next.interactable = page + 1 < CollectionPages.Count(entries.Count);
            pageLabel.text = $"{page + 1} / {CollectionPages.Count(entries.Count)}";
        }

        /// <summary>
        /// Cells past the end of entries are bound with a null look, which leaves them empty and
        /// clears their star, new and warning marks.
        /// </summary>
        void BindCell(int index)
        {
            Player player = Player.m_localPlayer;
            int entry = CollectionPages.Index(page, index);
            CollectedAppearance look = entry < entries.Count ? entries[entry] : null;
            bool isLocked = look != null && lockedLooks.Contains(look);
            // New marks appear only on unlocked model looks, never on particle effects.
            bool markNew = look != null && !isLocked && !particleCollection && NewLooks.Contains(player, look.Prefab);
            cells[index].BindLook(look, look != null && IsSelected(look), look != null,
                false, false, TargetKind, isLocked);
            if (!isLocked && particleCollection && ParticleEffects.Describe(player, look, out string style, out string description))
                cells[index].Describe(style, description);
            cells[index].SetStar(look != null && !isLocked, look != null && Favorite(look),
                FavoritesStore.Readable(player));
            cells[index].SetNew(markNew);
            cells[index].SetWarning(look != null && !isLocked && (particleCollection
                ? ParticleEffects.Cheated(player, ParticleEffects.Of(look))
                : AppearanceCollection.Cheated(player, look)));
            // Recorded for CommitSeen, so a look counts as seen only after its mark was actually
            // displayed.
            if (markNew) shownNew.Add(look.Prefab);
            iconsPending |= AppearanceCollection.IconPending(look, TargetKind);
        }

        /// Bound lazy render work so first paint never scans every saved model.
        void RenderNextIcon()
        {
            iconsPending = false;
            bool rendered = false;
            for (int i = 0; i < cells.Length; i++)
            {
                int entry = CollectionPages.Index(page, i);
                if (entry >= entries.Count || !AppearanceCollection.IconPending(entries[entry], TargetKind)) continue;
                if (rendered) { iconsPending = true; return; }
                AppearanceCollection.Icon(entries[entry], out _, true, TargetKind);
                BindCell(i);
                rendered = true;
            }
        }

        /// <summary>
        /// Unsupported when there is no target. The same kind is used when binding looks and when
        /// checking their icons.
        /// </summary>
        GearKind TargetKind => target == null ? GearKind.Unsupported : Classification.Of(target).Kind;
        void CommitSeen()
        {
            // Does nothing when no new marks were shown, so NewLooks.Seen is not called
            // needlessly.
            if (shownNew.Count == 0) return;
            NewLooks.Seen(Player.m_localPlayer, shownNew);
            shownNew.Clear();
        }
        void Highlight()
        {
            for (int i = 0; i < cells.Length; i++)
            {
                int entry = CollectionPages.Index(page, i);
                cells[i].SetSelected(entry < entries.Count && IsSelected(entries[entry]));
            }
        }
        /// <summary>
        /// When UI actions are not allowed, the whole illusion window closes instead of turning the
        /// page.
        /// </summary>
        void TurnPage(int direction)
        {
            if (!UiSafety.Allowed()) { IllusionWindow.Close(); return; }
            CommitSeen();
            page = CollectionPages.Clamp(page + direction, entries.Count);
            BindPage();
        }

        void Choose(int cell)
        {
            // Empty cells and locked entries are ignored or reported. Only real entries reach the
            // illusion window's selection.
            int i = CollectionPages.Index(page, cell);
            if (i >= entries.Count) return;
            if (lockedLooks.Contains(entries[i]))
                { IllusionWindow.Report("Locked. Keep exploring to reveal this entry."); return; }
            if (particleCollection) IllusionWindow.SelectParticles(entries[i]);
            else IllusionWindow.SelectAppearance(entries[i]);
        }
    }
}
