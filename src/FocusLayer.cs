/*
 * Gives a game window gamepad navigation. FocusLayer keeps the window's controls and item cells as
 * entries and moves a cursor between them by comparing their rects in the root's space. It runs an
 * entry's submit or clear action, or a page action, when the matching button is pressed. Its owner
 * fills it with Add and StartAt, then calls Update each frame and HandleInput on a press;
 * HandleInput does nothing until Update has shown the layer. TooltipSpot puts item tooltips beside
 * the window, away from an optional panel. Three Harmony patches wake the window, empty console
 * binds while typing, and fade inventory key hints.
 */
using System;
using System.Collections.Generic;
using GUIFramework;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JallaFen
{
    // One layer of controller focus over a window's buttons and item cells. It walks them by their rects, runs the focused
    // entry's actions from the gamepad buttons, and shows a bar with the button hints next to the window.
    internal sealed class FocusLayer
    {
        /// <summary>
        /// Control supplies the bounds and the usable check for every entry. Cell is set only for
        /// item cells, which draw their own cursor. Submit and Clear may be null, and then A or X
        /// does nothing on that entry.
        /// </summary>
        private sealed class Entry
        {
            internal Selectable Control;
            internal NativeItemCell Cell;
            internal Action Submit;
            internal Action Clear;
        }

        /// <summary>
        /// Shared by every layer. ReadTooltipBox replaces these defaults whenever a layer is built
        /// and the prefab has a measurable box. boxCorner is the box's top-left corner relative to
        /// the tooltip's origin, in unscaled canvas units.
        /// </summary>
        private static Vector2 boxCorner = new Vector2(5f, -35f);
        private static float boxWidth = 310f;

        internal static readonly Color Gold = new Color(1f, 0.848f, 0f, 1f);
        /// <summary>
        /// The group priority while the window has focus; int.MinValue otherwise.
        /// </summary>
        private const int Priority = 3;
        private const float HintHeight = 30f;
        private const float HintGap = 6f;
        private const float TooltipGap = 8f;

        private readonly RectTransform root;
        private readonly UIGroupHandler group;
        private readonly Image cursor;
        private readonly RectTransform hintBar;
        private readonly TMP_Text hint;
        private readonly string hints;
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Reused buffers for GetWorldCorners, filled bottom-left, top-left, top-right,
        /// bottom-right. TooltipSpot fills corners with the root's corners before Covers reads
        /// them.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        private readonly Vector3[] avoided = new Vector3[4];
        /// <summary>
        /// first is the StartAt target. current is the focused entry. previous is the entry left by
        /// the last stick or pad move. Every Select clears previous, so only one step back is
        /// remembered.
        /// </summary>
        private Entry first;
        private Entry current;
        private Entry previous;
        /// <summary>
        /// lastCenter is where the last selected entry sat. Nearest uses it when the focused entry
        /// disappears. lastMove is the last move's direction, used to spot a reverse move.
        /// </summary>
        private Vector2 lastCenter;
        private Vector2 lastMove;
        /// <summary>
        /// Cached by FindCanvas; camera stays null for an overlay canvas.
        /// </summary>
        private Canvas canvas;
        private Camera camera;
        private bool shown;
        /// <summary>
        /// started is set once and never reset, so regaining focus keeps the current entry instead
        /// of going back to first.
        /// </summary>
        private bool started;
        /// <summary>
        /// The side the hint bar was last placed on. PlaceHint only moves the bar when this
        /// changes, unless forced.
        /// </summary>
        private bool hintBelow = true;

        /// <summary>
        /// Optional. While one is null its bumper press is not taken, so it stays free for other
        /// handlers.
        /// </summary>
        internal Action PreviousPage, NextPage;
        // A panel the tooltip should not be placed over.
        internal Func<RectTransform> Avoid;

        internal FocusLayer(RectTransform root, string hints)
        {
            this.root = root;
            this.hints = hints;
            // gui may be null. Each vanilla lookup below then falls back to null, leaving the
            // plain cursor colour, the default tooltip box and text without button pictures.
            InventoryGui gui = InventoryGui.instance;

            // Kept usable whatever the parent canvas groups say.
            root.gameObject.AddComponent<CanvasGroup>().ignoreParentGroups = true;

            // Starts at the lowest priority; Update raises it while the window has focus.
            GameObject groupObject = new GameObject("Controller focus", typeof(RectTransform));
            groupObject.transform.SetParent(root, false);
            group = groupObject.AddComponent<UIGroupHandler>();
            group.m_groupPriority = int.MinValue;

            // Sized from the elements we will draw, since our pages use vanilla's slot and item sizes.
            GameObject slotPrefab = gui && gui.m_playerGrid ? gui.m_playerGrid.m_elementPrefab : null;
            InventoryElement element = slotPrefab ? slotPrefab.GetComponent<InventoryElement>() : null;
            cursor = Cursor(element, root);
            ReadTooltipBox(element);

            GameObject barObject = new GameObject("Controller hints", typeof(RectTransform), typeof(Image));
            hintBar = (RectTransform)barObject.transform;
            hintBar.SetParent(root, false);
            Image bar = barObject.GetComponent<Image>();
            bar.color = new Color(0f, 0f, 0f, 0.75f);
            bar.raycastTarget = false;
            // Empty until ShowHint fills it when the layer is shown.
            hint = IllusionWindow.Label("Text", hintBar, "", 0f, -15f, 300f, HintHeight, 15, false, TextAlignmentOptions.Center, false);
            hint.textWrappingMode = TextWrappingModes.NoWrap;
            hint.overflowMode = TextOverflowModes.Overflow;

            // Borrows the sprite asset of vanilla's craft button hint, so bound buttons show as the game's own pictures.
            UIGamePad pad = gui && gui.m_craftButton ? gui.m_craftButton.GetComponent<UIGamePad>() : null;
            TMP_Text vanilla = pad && pad.m_hint ? pad.m_hint.GetComponentInChildren<TMP_Text>(true) : null;
            if (vanilla && vanilla.spriteAsset)
            {
                hint.spriteAsset = vanilla.spriteAsset;
            }

            // Hidden until Update first shows the layer.
            barObject.SetActive(false);
        }

        // Copies the look of vanilla's selected-slot border; marks controls that are not item cells.
        private static Image Cursor(InventoryElement element, RectTransform root)
        {
            GameObject cursorObject = new GameObject("Controller cursor", typeof(RectTransform), typeof(Image));
            cursorObject.transform.SetParent(root, false);
            Image graphic = cursorObject.GetComponent<Image>();
            Image border = element && element.m_selected ? element.m_selected.GetComponent<Image>() : null;
            if (border && border.sprite)
            {
                graphic.sprite = border.sprite;
                graphic.type = border.type;
                graphic.pixelsPerUnitMultiplier = border.pixelsPerUnitMultiplier;
                graphic.fillCenter = border.fillCenter;
                graphic.color = Gold;
            }
            else
            {
                // Without the border sprite the image draws as a translucent gold fill over the
                // whole control.
                graphic.color = new Color(Gold.r, Gold.g, Gold.b, 0.25f);
            }
            graphic.raycastTarget = false;
            cursorObject.SetActive(false);
            return graphic;
        }

        // Where the game's own tooltip box sits, measured off the slot prefab's tooltip (its first child).
        private static void ReadTooltipBox(InventoryElement element)
        {
            GameObject prefab = element && element.m_tooltip ? element.m_tooltip.m_tooltipPrefab : null;
            RectTransform box = prefab && prefab.transform.childCount > 0 ? prefab.transform.GetChild(0) as RectTransform : null;
            // A missing or zero-width box keeps whatever values the statics already hold.
            if (!box || box.rect.width <= 0f)
            {
                return;
            }

            boxWidth = box.rect.width;
            // Turns the pivot-based position into the top-left corner. For example, a box at (10,
            // -20), 300 by 100, with pivot (0.5, 0.5) gives (10 - 150, -20 + 50) = (-140, 30).
            boxCorner = (Vector2)box.localPosition + new Vector2(-box.pivot.x * box.rect.width, (1f - box.pivot.y) * box.rect.height);
        }

        internal void Add(Selectable control)
        {
            Add(control, null);
        }

        /// <summary>
        /// Null controls are dropped. A control other than a Button, Toggle or GuiInputField still
        /// takes focus, but A does nothing on it. Entries keep the order they were added in, and
        /// that order breaks ties: the start falls to the earliest usable entry, and the strict
        /// comparisons in Find and Nearest keep the earlier entry.
        /// </summary>
        internal void Add(Selectable control, Action clear)
        {
            if (!control)
            {
                return;
            }

            Action submit = null;
            if (control is Button button)
            {
                submit = () => button.OnSubmit(null);
            }
            else if (control is Toggle toggle)
            {
                submit = () => toggle.OnSubmit(null);
            }
            else if (control is GuiInputField field)
            {
                // A selects the text box and opens it for typing.
                submit = () =>
                {
                    field.Select();
                    field.ActivateInputField();
                };
            }

            entries.Add(new Entry { Control = control, Submit = submit, Clear = clear });
        }

        /// <summary>
        /// Gives the cell TooltipSpot as its tooltip position, so a focused cell's tooltip lands
        /// beside the window. Focus and bounds come from the cell element's button.
        /// </summary>
        internal void Add(NativeItemCell cell, Action submit, Action clear)
        {
            cell.TooltipSpot = TooltipSpot;
            entries.Add(new Entry { Control = cell.Element.m_button, Cell = cell, Submit = submit, Clear = clear });
        }

        // The entry to start on when the layer first takes focus.
        internal void StartAt(Selectable control)
        {
            // Must follow the Add for that control. If the control was never added, first is null
            // and Update starts on the earliest usable entry.
            first = entries.Find(entry => entry.Control == control);
        }

        // Takes hold now rather than waiting for the next Update.
        internal void Claim()
        {
            // The next Update sets the priority again from its focused argument.
            group.m_groupPriority = Priority;
        }

        internal void Update(bool focused)
        {
            // The layer counts as on only while the window has focus and the group reports itself
            // active.
            group.m_groupPriority = focused ? Priority : int.MinValue;
            bool on = focused && group.IsActive;

            if (on)
            {
                if (!started)
                {
                    started = true;
                    // Start on the requested entry, else on the first usable one.
                    Select(Usable(first) ? first : entries.Find(Usable));
                }
                else if (current == null || !Visible(current))
                {
                    // When the focused entry has gone, focus moves to the usable entry closest to
                    // where it was. If none is usable, focus stays where it is, because Select
                    // ignores a null that is already current.
                    Select(Nearest());
                }
            }

            // The remaining work runs only when the on state flips. It shows or hides the hint bar
            // and the cursor together.
            if (on != shown)
            {
                shown = on;
                hintBar.gameObject.SetActive(on);
                if (on)
                {
                    // Drawn on top of its siblings.
                    root.SetAsLastSibling();
                    // Hides any tooltip the mouse left open before the controller takes over.
                    UITooltip.HideTooltip();
                    ShowHint();
                }
                SetCursor(current, on);
            }

            if (!on)
            {
                return;
            }

            // Checked every frame so the bar can flip sides as the window moves; it only moves
            // when the side changes.
            PlaceHint(false);
            // Keeps the focused cell's tooltip pointed at it, frame by frame.
            current?.Cell?.PointTooltip();
        }

        internal void HandleInput()
        {
            if (!shown)
            {
                return;
            }

            // At most one direction per frame; Direction checks up, then down, then left, then
            // right.
            Vector2 direction = Direction();
            if (current != null && direction != Vector2.zero)
            {
                Entry next = Find(direction);
                if (next != null)
                {
                    Entry last = current;
                    Select(next);
                    // Set after Select, because Select clears previous.
                    previous = last;
                    lastMove = direction;
                }
            }

            // A press is reset once taken, so nothing else acts on it too.
            if (Take("JoyButtonA"))
            {
                // Only one action per frame, checked in the order A, X, LB, RB.
                Run(current?.Submit);
            }
            else if (Take("JoyButtonX"))
            {
                Run(current?.Clear);
            }
            else if (PreviousPage != null && Take("JoyLBumper"))
            {
                PreviousPage();
            }
            else if (NextPage != null && Take("JoyRBumper"))
            {
                NextPage();
            }
        }

        private static Vector2 Direction()
        {
            if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp"))
            {
                return Vector2.up;
            }

            if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown"))
            {
                return Vector2.down;
            }

            if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft"))
            {
                return Vector2.left;
            }

            if (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight"))
            {
                return Vector2.right;
            }

            return Vector2.zero;
        }

        /// <summary>
        /// ResetButtonStatus clears the press, so any later reader this frame sees no press.
        /// </summary>
        private static bool Take(string button)
        {
            if (!ZInput.GetButtonDown(button))
            {
                return false;
            }
            ZInput.ResetButtonStatus(button);
            return true;
        }

        private void Run(Action action)
        {
            // Only acts on an entry that can still be used.
            if (action != null && Usable(current))
            {
                action();
            }
        }

        private static bool Visible(Entry entry)
        {
            // Visible only needs the control to be active in the hierarchy. Usable also needs
            // IsInteractable.
            return entry != null && entry.Control && entry.Control.gameObject.activeInHierarchy;
        }

        private static bool Usable(Entry entry)
        {
            return Visible(entry) && entry.Control.IsInteractable();
        }

        // The entry's rect in the root's space, read fresh each time.
        private Rect Bounds(Entry entry)
        {
            RectTransform rect = (RectTransform)entry.Control.transform;
            Rect local = rect.rect;
            Vector2 a = root.InverseTransformPoint(rect.TransformPoint(local.min));
            Vector2 b = root.InverseTransformPoint(rect.TransformPoint(local.max));
            // Min and max are taken again because rotation or a flipped scale can swap the
            // transformed corners.
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        /// <summary>
        /// For example, a down move from a cell centred at (0, 0) meets A at (0, -60) and B at (10,
        /// -60.3). Both overlap it horizontally, and their distances ahead differ by under 0.5, so
        /// the smaller side offset wins and A is picked.
        /// </summary>
        private Entry Find(Vector2 direction)
        {
            // The reverse move goes back to the entry just left, when it is still usable.
            if (previous != null && direction == -lastMove && Usable(previous))
            {
                return previous;
            }

            Rect from = Bounds(current);
            bool vertical = direction.x == 0f;
            Entry best = null;
            // farthest ends up as the smallest distance ahead of any entry, overlapping or not.
            // The fallback takes it as the nearest row's distance.
            float bestGap = 0f, bestMid = 0f, farthest = float.MaxValue;

            foreach (Entry entry in entries)
            {
                if (!Ahead(entry, from, direction, out Rect rect, out float along, out float across))
                {
                    continue;
                }
                farthest = Mathf.Min(farthest, along);
                // A candidate must share the cross axis with the current entry. A clearly nearer
                // one (by more than 0.5) wins; within 0.5, the one less to the side wins.
                if ((vertical ? Overlap(from.xMin, from.xMax, rect.xMin, rect.xMax) : Overlap(from.yMin, from.yMax, rect.yMin, rect.yMax)) &&
                    (best == null || along < bestGap - 0.5f || (along < bestGap + 0.5f && across < bestMid)))
                {
                    best = entry;
                    bestGap = along;
                    bestMid = across;
                }
            }

            // A nearer entry whose centre lies over the chosen one, and the other way round, is taken instead, so a move skips no row.
            if (vertical && best != null)
            {
                // Only the distance ahead is updated here; bestMid is not used after this.
                Rect chosen = Bounds(best);
                foreach (Entry entry in entries)
                {
                    if (Ahead(entry, from, direction, out Rect rect, out float along, out _) && along < bestGap - 0.5f &&
                        rect.center.x > chosen.xMin && rect.center.x < chosen.xMax && chosen.center.x > rect.xMin && chosen.center.x < rect.xMax)
                    {
                        best = entry;
                        bestGap = along;
                    }
                }
            }

            // A left or right move with nothing in the same row returns null, so focus stays put;
            // only vertical moves use the fallback.
            if (best != null || !vertical)
            {
                return best;
            }

            // With nothing straight ahead, take the entry least to the side within the nearest row.
            Entry adjacent = null;
            float bestRow = float.MaxValue;
            // For example, with the nearest row 50 ahead and a current entry 40 tall, reach is 50
            // + max(16, 20) = 70. Entries up to 70 ahead compete, and the one least to the side
            // wins.
            float reach = farthest + Mathf.Max(16f, from.height * 0.5f);
            foreach (Entry entry in entries)
            {
                if (!Ahead(entry, from, direction, out _, out float along, out float row) || along > reach || row >= bestRow)
                {
                    continue;
                }
                adjacent = entry;
                bestRow = row;
            }
            return adjacent;
        }

        private bool Ahead(Entry entry, Rect from, Vector2 direction, out Rect to, out float along, out float across)
        {
            to = default;
            along = across = 0f;
            // The current entry and unusable entries never count.
            if (entry == current || !Usable(entry))
            {
                return false;
            }
            to = Bounds(entry);

            // Checked only for vertical moves. Left and right moves accept any entry whose centre
            // is more than 1 unit ahead.
            if (direction.x == 0f && Overlap(from.yMin, from.yMax, to.yMin, to.yMax))
            {
                return false; // rows must stack, or a slot beside this one passes as blank space above it
            }

            Vector2 delta = to.center - from.center;
            along = Vector2.Dot(delta, direction);
            across = Mathf.Abs(direction.x == 0f ? delta.x : delta.y);
            // along is the centre gap along the move and across is the side offset. The centre
            // must be more than 1 unit ahead.
            return along > 1f;
        }

        private static bool Overlap(float aMin, float aMax, float bMin, float bMax)
        {
            // The shared length must exceed 1 unit, so touching edges do not count. For example,
            // [0, 10] and [10, 20] share 0 and do not overlap, while [0, 10] and [8, 20] share 2
            // and do.
            return Mathf.Min(aMax, bMax) - Mathf.Max(aMin, bMin) > 1f;
        }

        private Entry Nearest()
        {
            Entry best = null;
            float bestDistance = float.MaxValue;
            foreach (Entry entry in entries)
            {
                if (!Usable(entry))
                {
                    continue;
                }
                // Squared distance is enough for comparing. Before any selection, lastCenter is
                // the root's origin.
                float distance = (Bounds(entry).center - lastCenter).sqrMagnitude;
                if (distance < bestDistance)
                {
                    best = entry;
                    bestDistance = distance;
                }
            }
            return best;
        }

        private void Select(Entry next)
        {
            // Cleared even when nothing changes, so a re-selection also drops the one-step return.
            previous = null;
            if (next == current)
            {
                return;
            }

            SetCursor(current, false);
            current = next;
            if (current != null)
            {
                lastCenter = Bounds(current).center;
            }
            // The new cursor appears only while the layer is shown; Update's show transition turns
            // it on later otherwise.
            SetCursor(current, shown);
        }

        private void SetCursor(Entry entry, bool on)
        {
            if (entry == null)
            {
                return;
            }
            if (entry.Cell != null)
            {
                entry.Cell.SetCursor(on);
                return;
            }

            if (on)
            {
                // Parented to the control, so it follows and hides with it.
                RectTransform rect = cursor.rectTransform;
                // One shared cursor image moves from control to control. With stretch anchors and
                // sizeDelta 8, it sits 4 units outside each edge; a 100 by 40 control gets a 108
                // by 48 cursor.
                rect.SetParent(entry.Control.transform, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = new Vector2(8f, 8f);
                rect.SetAsLastSibling();
            }
            cursor.gameObject.SetActive(on);
        }

        private bool FindCanvas()
        {
            if (canvas)
            {
                return true;
            }
            // When no parent canvas is found, nothing is cached and the lookup runs again on the
            // next call.
            canvas = root.GetComponentInParent<Canvas>();
            if (!canvas)
            {
                return false;
            }
            Canvas top = canvas.rootCanvas;
            camera = top.renderMode == RenderMode.ScreenSpaceOverlay ? null : top.worldCamera;
            return true;
        }

        // One tooltip box beside the window, on the side with room that the avoided panel leaves clear.
        internal Vector2 TooltipSpot()
        {
            // World corners are compared with Screen.width directly, so they are used as screen
            // pixels. The canvas's x scale turns the box's canvas units into the same pixels.
            float scale = FindCanvas() ? canvas.transform.lossyScale.x : 1f;
            root.GetWorldCorners(corners);
            float width = (TooltipGap + boxWidth) * scale;
            float right = corners[2].x + TooltipGap * scale;
            float left = corners[1].x - width;
            bool onRight = Screen.width - corners[2].x >= width && !Covers(right, boxWidth * scale);
            // The left side needs a start at or past 0. The negated test also fails on NaN.
            if (!onRight && (!(left >= 0f) || Covers(left, boxWidth * scale)))
            {
                // Neither side is clear, so the side with more room wins.
                onRight = Screen.width - corners[2].x >= corners[1].x;
            }
            // Subtracting boxCorner puts the box's own top-left corner at the chosen x and the
            // window's top edge. For example, at scale 1, a window spanning x 100 to 500 on a
            // 1920-wide screen fits on the right at 508, so x is 508 - boxCorner.x.
            return new Vector2((onRight ? right : left) - boxCorner.x * scale, corners[1].y - boxCorner.y * scale);
        }

        private bool Covers(float x, float width)
        {
            RectTransform avoid = Avoid?.Invoke();
            if (!avoid || !avoid.gameObject.activeInHierarchy)
            {
                return false;
            }
            avoid.GetWorldCorners(avoided);
            // Overlaps the box's horizontal span with the panel, and the window's vertical span,
            // from corners set by TooltipSpot, with the panel. A null or inactive panel never
            // covers.
            return x < avoided[2].x && avoided[0].x < x + width && corners[0].y < avoided[1].y && avoided[0].y < corners[1].y;
        }

        private void ShowHint()
        {
            hint.text = hints
                .Replace("{A}", Glyph("JoyButtonA", "A"))
                .Replace("{X}", Glyph("JoyButtonX", "X"))
                .Replace("{B}", Glyph("JoyButtonB", "B"))
                .Replace("{LB}", Glyph("JoyLBumper", "LB"))
                .Replace("{RB}", Glyph("JoyRBumper", "RB"));
            // At least 120 wide, with 24 of padding. Text measuring 200 gives a 224-wide bar and a
            // 212-wide text box.
            float width = Mathf.Max(120f, hint.GetPreferredValues(hint.text).x + 24f);
            hintBar.sizeDelta = new Vector2(width, HintHeight);
            ((RectTransform)hint.transform).sizeDelta = new Vector2(width - 12f, HintHeight);
            // The text is rebuilt only when the layer becomes shown, so placement is forced to
            // match the new size.
            PlaceHint(true);
        }

        internal static string Glyph(string button, string fallback)
        {
            try
            {
                // An empty result or a missing ZInput instance falls back to the plain label.
                string key = ZInput.instance != null ? ZInput.instance.GetBoundKeyString(button, true) : "";
                return string.IsNullOrEmpty(key) ? fallback : key;
            }
            catch (Exception failure)
            {
                // Failures are reported through Plugin.WarnOnce under a key naming the button, and
                // the plain label is used.
                Plugin.WarnOnce("Controller button picture " + button, failure);
                return fallback;
            }
        }

        // Below the window, or above it when below would be off screen.
        private void PlaceHint(bool force)
        {
            if (!FindCanvas())
            {
                return;
            }

            Rect local = root.rect;
            // The point where the bar's bottom would sit below the window; if its screen y is at
            // least 0, the bar fits below.
            Vector3 below = root.TransformPoint(new Vector3(local.center.x, local.yMin - HintGap - HintHeight, 0f));
            bool downward = RectTransformUtility.WorldToScreenPoint(camera, below).y >= 0f;
            if (downward == hintBelow && !force)
            {
                return;
            }
            hintBelow = downward;

            // Anchored to the window's bottom or top centre, with the pivot on the bar's far edge,
            // so HintGap separates them either way.
            hintBar.anchorMin = hintBar.anchorMax = new Vector2(0.5f, downward ? 0f : 1f);
            hintBar.pivot = new Vector2(0.5f, downward ? 1f : 0f);
            hintBar.anchoredPosition = new Vector2(0f, downward ? -HintGap : HintGap);
        }
    }

    // Runs the window's per-frame controller and typing checks after ZInput has updated.
    [HarmonyPatch(typeof(ZInput), "InternalUpdate")]
    internal static class ControllerWakePatch
    {
        /// <summary>
        /// Each call has its own try block, so a failure in one still lets the other run.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                IllusionWindow.Wake();
            }
            catch (Exception failure)
            {
                Plugin.WarnOnce("Controller wake", failure);
            }

            try
            {
                IllusionWindow.BlockTypedInput();
            }
            catch (Exception failure)
            {
                Plugin.WarnOnce("Typing in a text box", failure);
            }
        }
    }

    // While a text box is being typed in, the console's key binds are emptied for Chat.Update, and a finalizer puts them
    // back even when the update throws.
    [HarmonyPatch(typeof(Chat), "Update")]
    internal static class TypedBindsPatch
    {
        /// <summary>
        /// A by-reference handle on Terminal's static m_binds, so it can be both read and replaced.
        /// </summary>
        private static readonly AccessTools.FieldRef<Dictionary<KeyCode, List<string>>> Binds =
            AccessTools.StaticFieldRefAccess<Dictionary<KeyCode, List<string>>>(AccessTools.Field(typeof(Terminal), "m_binds"));
        /// <summary>
        /// The one empty dictionary swapped in while typing.
        /// </summary>
        private static readonly Dictionary<KeyCode, List<string>> None = new Dictionary<KeyCode, List<string>>();

        [HarmonyPrefix]
        private static void Prefix(out Dictionary<KeyCode, List<string>> __state)
        {
            // Non-null __state means the real binds were swapped out and must be restored.
            __state = null;
            try
            {
                if (!IllusionWindow.Typing)
                {
                    return;
                }
                __state = Binds();
                Binds() = None;
            }
            catch (Exception failure)
            {
                // The swap may not have finished, so nothing is written back.
                __state = null;
                Plugin.WarnOnce("Typing in a text box", failure);
            }
        }

        [HarmonyFinalizer]
        private static void Finalizer(Dictionary<KeyCode, List<string>> __state)
        {
            // Restores only when the prefix actually swapped the binds.
            if (__state != null)
            {
                Binds() = __state;
            }
        }
    }

    // Fades out the inventory key hints while the window reports a controller in use.
    [HarmonyPatch(typeof(KeyHints), "UpdateHints")]
    internal static class KeyHintsPatch
    {
        /// <summary>
        /// The state last applied. It starts false, so the hints are left alone until a controller
        /// is reported.
        /// </summary>
        private static bool hidden;

        [HarmonyPostfix]
        private static void Postfix(KeyHints __instance)
        {
            bool hide = IllusionWindow.HasController;
            // Alpha is written only when the state changes.
            if (hide == hidden)
            {
                return;
            }
            hidden = hide;

            Fade(__instance.m_inventoryHints, hide);
            Fade(__instance.m_inventoryWithContainerHints, hide);
        }

        private static void Fade(GameObject hints, bool hide)
        {
            if (!hints)
            {
                return;
            }
            CanvasGroup group = hints.GetComponent<CanvasGroup>();
            if (!group)
            {
                // A CanvasGroup is added when missing so the alpha can be set; null hint objects
                // are skipped.
                group = hints.AddComponent<CanvasGroup>();
            }
            group.alpha = hide ? 0f : 1f;
        }
    }
}
