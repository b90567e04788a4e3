/*
 * Builds and drives a window inside the inventory screen for giving an owned item an illusion: a
 * chosen appearance, a particle source or a hidden model, plus an optional rename, with apply,
 * remove and undo. Tick runs each frame. It reads keyboard shortcuts and controller buttons, gates
 * every action on UiSafety.Allowed, and opens or closes the window. While the window is open, Tick
 * also refreshes it whenever the collection, visual or change-history revision counters move. Open
 * builds every control under the inventory root. Refresh then writes the current selection (the
 * appearance and particle selection objects plus hideLook) into those controls, and Layout
 * repositions the lower rows around the sections that are shown. User actions update that state
 * and call Refresh, and Close destroys the window and nulls every field. A trophy-fitting page can
 * replace the main page, and TopLayer decides which of it, the collection window and the main
 * focus layer takes controller input.
 */
using BepInEx.Configuration;
using GUIFramework;
using System;
using System.Linq;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JallaFen
{
    /// <summary>
    /// Every member is static, so at most one window exists at a time, and all of its controls and
    /// selection state live in the fields below until Close clears them.
    /// </summary>
    internal static class IllusionWindow
    {
        /// <summary>
        /// The window's root object; IsOpen is derived from it through Unity's object-to-bool
        /// conversion, so a destroyed or null root reads as closed.
        /// </summary>
        private static GameObject root;
        /// <summary>
        /// The item being changed. It can be null while the window is open, for example when it was
        /// opened without an eligible hovered item or after the item left the inventory.
        /// </summary>
        private static ItemDrop.ItemData original;
        private static NativeItemCell originalCell;
        private static NativeItemCell appearanceCell;
        private static NativeItemCell particleCell;
        private static TMP_Text originalType;
        private static TMP_Text appearanceName;
        private static TMP_Text particleName;
        private static TMP_Text particleDetail;
        private static TMP_Text iconScope;
        private static TMP_Text feedback;
        private static TMP_Text undoLabel;
        private static Button apply;
        private static Button remove;
        private static Button collection;
        private static Button particleCollection;
        private static Button clearParticles;
        private static Button undo;
        private static Button resetName;
        private static Button trophyFit;
        private static Toggle hideParticles;
        private static Toggle originalLook;
        private static Toggle originalParticles;
        private static Toggle donorIcons;
        private static Toggle noLook;
        private static Toggle lookName;
        private static GameObject particleSection;
        private static GameObject mainPage;
        private static Color feedbackColor;
        private static VanillaUiSkin skin;
        private static WindowDrag windowDrag;
        private static FocusLayer focus;
        /// <summary>
        /// True while Refresh writes toggle states, so the toggle callbacks and the listener added
        /// in Choice ignore those programmatic changes.
        /// </summary>
        private static bool settingChoices;
        /// <summary>
        /// Whether the "Hide model" mode is chosen; Refresh and RestoreSelection keep it true only
        /// when CanHide(original) holds.
        /// </summary>
        private static bool hideLook;
        /// <summary>
        /// Extra height in pixels added when the hide-model row is shown; it pushes the particle
        /// section and all the lower rows down by this amount.
        /// </summary>
        private const float NoLookRow = 40f;
        /// <summary>
        /// The gamepad-exclusive state seen on the previous Wake call, so Wake can react only to
        /// the moment the gamepad becomes active.
        /// </summary>
        private static bool controllerBefore;
        /// <summary>
        /// Set by Wake when the open button is down on the frame the gamepad became active; Tick
        /// honours it only on that same frame and then clears it.
        /// </summary>
        private static bool openOnWake;
        /// <summary>
        /// Remembers a B press that BlockTypedInput swallowed, so Back can still act on it after
        /// all button states are reset.
        /// </summary>
        private static bool typingBack;
        /// <summary>
        /// The typing state from the previous Back call, so the frame just after leaving a text
        /// field is still treated as typing and B only deselects.
        /// </summary>
        private static bool wasTyping;
        private static GUIFramework.GuiInputField nameField;
        /// <summary>
        /// Set when Back cancels a focused name field, so the end-edit callback passes save=false
        /// to EndRename.
        /// </summary>
        private static bool renameCanceled;
        /// <summary>
        /// The editing and gamepad states that the feedback line was last built from; Tick compares
        /// them against the live field and refreshes when they differ.
        /// </summary>
        private static bool shownEditing;
        private static bool shownPad;
        private static readonly AppearanceSelection appearance = new AppearanceSelection();
        private static readonly ParticleSelection particles = new ParticleSelection();
        /// <summary>
        /// Revision counters recorded at the end of Refresh; -1 never matches a live revision, so
        /// the next Tick refreshes.
        /// </summary>
        private static int journalRevision = -1;
        private static int visualRevision = -1;
        private static int changeRevision = -1;
        /// <summary>
        /// The last outcome shown in the feedback line. selectionError takes priority over it,
        /// turns the text red and keeps Apply disabled while it is non-empty.
        /// </summary>
        private static string message = "";
        private static string selectionError = "";
        /// <summary>
        /// The frame on which Wake saw the gamepad become active; Tick ignores a pad remove press
        /// on that frame.
        /// </summary>
        private static int wokeFrame = -1;
        /// <summary>
        /// The name text Refresh last put into the field; EndRename skips saving when the field
        /// still holds exactly this text.
        /// </summary>
        private static string boxText = "";

        internal static bool IsOpen => root;
        internal static ItemDrop.ItemData Target => original;
        internal static ItemDrop.ItemData LastTarget { get; private set; }
        internal static CollectedAppearance Selected => appearance.Current;
        /// <summary>
        /// False whenever the window is closed, because Close nulls the apply button.
        /// </summary>
        internal static bool CanApplySelected => apply && apply.interactable;
        /// <summary>
        /// The particle look that would be applied, worked out from the target item and the
        /// selected appearance.
        /// </summary>
        internal static CollectedAppearance SelectedParticles => particles.Look(original, appearance.Current);
        internal static VanillaUiSkin Skin => skin;
        /// <summary>
        /// The &amp;&amp; binds before ||, so this is true when the pointer is inside the title
        /// bar's WindowDrag area or over the collection window.
        /// </summary>
        internal static bool CoversPointer(Vector2 position) => windowDrag && windowDrag.Contains(position) || CollectionWindow.CoversPointer(position);

        /// <summary>
        /// Called every frame. If both keyboard shortcuts register, the one with more modifiers
        /// wins and a tie goes to open: with open at zero modifiers and remove at one, 0 &gt;= 1
        /// fails, so remove wins.
        /// </summary>
        internal static void Tick()
        {
            // With no local player or a hidden inventory, the window cannot stay open.
            if (!Player.m_localPlayer || !InventoryGui.IsVisible())
            {
                if (IsOpen) Close();
                return;
            }

            // While a text field has focus, every shortcut and pad button is ignored, so typed
            // letters never open or remove anything.
            bool typing = UiSafety.Typing();
            bool open = !typing && ShortcutInput.Down(Plugin.OpenKey.Value);
            bool remove = !typing && ShortcutInput.Down(Plugin.RemoveKey.Value);
            bool intendsOpen = open && (!remove || Modifiers(Plugin.OpenKey.Value) >= Modifiers(Plugin.RemoveKey.Value));
            bool intendsRemove = remove && !intendsOpen;
            // A pad open comes either from a real press or from the press Wake captured, and the
            // captured one counts only on the frame Wake recorded.
            bool padOpen = !typing && (ControllerPressed(Plugin.OpenButton.Value) || openOnWake && wokeFrame == Time.frameCount);
            openOnWake = false;
            // A pad remove needs exclusive gamepad input, must not coincide with a pad open, and
            // is ignored on the wake frame so the switching press does nothing extra.
            bool padRemove = !typing && !padOpen && ZInput.IsExclusiveGamepadActive() && wokeFrame != Time.frameCount && ControllerPressed(Plugin.RemoveButton.Value);
            bool intendsOpenPad = intendsOpen || padOpen;
            bool intendsRemovePad = intendsRemove || padRemove;
            // When closed and nothing was requested, return before running the safety check.
            if (!IsOpen && !intendsOpenPad && !intendsRemovePad) return;
            // The pressed buttons are consumed before the safety check, so they are consumed even
            // when the check then refuses.
            if (padOpen) ControllerInput.Consume(Plugin.OpenButton.Value);
            if (padRemove) ControllerInput.Consume(Plugin.RemoveButton.Value);
            bool allowed;
            string denied;
            // A safety check that throws is treated as a refusal, with a message pointing at the
            // log; WarnOnce receives the exception.
            try { allowed = UiSafety.Allowed(out denied); }
            catch (Exception error)
            {
                Plugin.WarnOnce("Inventory safety check", error);
                allowed = false;
                denied = "Inventory safety check failed. See BepInEx/LogOutput.log.";
            }
            // A refusal closes an open window, but shows the reason only when the player actually
            // pressed an open or remove input.
            if (!allowed)
            {
                if (IsOpen) Close();
                if (intendsOpenPad || intendsRemovePad) Plugin.Notice(denied);
            }
            else if (intendsRemovePad)
            {
                // A keyboard remove targets the hovered own item. A pad remove targets the
                // controller-selected item when closed, or gets null when open and then falls back
                // to the window's item.
                ItemDrop.ItemData target = intendsRemove
                    ? UiSafety.HoveredOwnItem()
                    : IsOpen ? null : UiSafety.ControllerItem();
                // With the pointer over another panel, a keyboard remove does not fall back to the
                // window's item, because the player was aiming elsewhere.
                if (target == null && intendsRemove && IsOpen && UiSafety.PointerOnOtherPanel())
                {
                    Plugin.Notice("Hover an item in your inventory.");
                    return;
                }
                if (target == null && IsOpen) target = original;
                if (target != null)
                {
                    Illusions.Remove(target, out message);
                    if (IsOpen)
                    {
                        selectionError = "";
                        // When the removed item is the window's target, the selection is reloaded
                        // from its now-removed illusion before the refresh.
                        if (target == original) RestoreSelection();
                        Refresh();
                    }
                    else Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
                }
            }
            else if (intendsOpenPad)
            {
                // The open input toggles: pressing it while the window is open closes it.
                if (IsOpen) Close();
                else if (intendsOpen)
                {
                    ItemDrop.ItemData hovered = UiSafety.HoveredOwnItem();
                    // An ineligible or missing hovered item still opens the window, just with an
                    // empty target cell.
                    Open(Classification.Eligible(hovered) ? hovered : null);
                }
                else OpenSelected();
                if (IsOpen) Plugin.LogInfo("Illusion window opened.");
            }
            else if (IsOpen)
            {
                // Per-frame upkeep while open: keep the window on screen, notice a lost item,
                // refresh on outside changes, then route focus and input.
                if (windowDrag) windowDrag.CheckScreenSize();
                // The item was moved, dropped or consumed, so the window drops it and its
                // selection rather than acting on an item the player no longer owns.
                if (original != null && !Illusions.Owns(original))
                {
                    original = null;
                    appearance.Reset(null);
                    particles.Clear();
                    selectionError = "";
                    message = "The item left your inventory.";
                    Refresh();
                }
                // Refresh when the appearance journal, the visual settings or the change history
                // moved, or when the name field's focus or the input device changed since the
                // feedback line was built.
                if (journalRevision != AppearanceCollection.Revision(Player.m_localPlayer) || visualRevision != Plugin.VisualRevision || changeRevision != CosmeticChanges.Revision) Refresh();
                else if (nameField && (nameField.isFocused != shownEditing || (shownEditing && ZInput.IsExclusiveGamepadActive() != shownPad)))
                    Refresh();
                CollectionWindow.Tick();
                // Controller input is handled only when not typing, so pad buttons do not navigate
                // while the name field is being edited.
                UpdateFocus(!typing);
            }
        }

        /// <summary>
        /// Stick directions count only while the window is open or the player's grid has focus, so
        /// a stick used to move around other panels never triggers an open or remove.
        /// </summary>
        private static bool ControllerPressed(ControllerButton button)
        {
            return ControllerInput.Down(button)
                && (IsOpen || !ControllerInput.IsStick(button) || UiSafety.PlayerGridFocused());
        }

        /// <summary>
        /// The number of modifier keys in a shortcut, or 0 when it has none, used by Tick to break
        /// a tie between the two shortcuts.
        /// </summary>
        private static int Modifiers(KeyboardShortcut shortcut)
        {
            var modifiers = shortcut.Modifiers;
            return modifiers == null ? 0 : Enumerable.Count(modifiers);
        }

        /// <summary>
        /// The controller's open path: it uses the selected grid item rather than the hovered one,
        /// and claims focus after Open because Open creates the focus layer.
        /// </summary>
        private static void OpenSelected()
        {
            ItemDrop.ItemData target = UiSafety.ControllerItem();
            if (target == null) { Plugin.Notice("Select an item in your inventory first."); return; }
            if (!Classification.Eligible(target)) { Plugin.Notice("This item can’t have an illusion."); return; }
            // Any item still held in a drag is released before the window opens.
            if (Dragging()) Native.ClearDrag();
            Open(target);
            focus?.Claim();
        }

        private static bool Dragging() => InventoryGui.instance
            && Native.DragItem.Invoke(InventoryGui.instance) != null;

        // The newest page owns input.
        private static FocusLayer TopLayer => CollectionWindow.TopLayer ?? fittingPage?.Layer ?? focus;

        /// <summary>
        /// Null when the window is closed, so callers can test it before laying anything out
        /// against it.
        /// </summary>
        internal static RectTransform Root => root ? (RectTransform)root.transform : null;

        internal static bool HasController => IsOpen && ZInput.IsExclusiveGamepadActive();

        /// <summary>
        /// Each layer is told whether it is active: only with gamepad input and only if it is the
        /// top layer. Only the top layer handles input, and only when handleInput is true.
        /// </summary>
        private static void UpdateFocus(bool handleInput)
        {
            if (focus == null) return;
            bool pad = ZInput.IsExclusiveGamepadActive();
            FocusLayer top = TopLayer;
            focus.Update(pad && top == focus);
            fittingPage?.Layer.Update(pad && top == fittingPage.Layer);
            CollectionWindow.UpdateFocus(pad, top);
            if (handleInput) top.HandleInput();
        }

        /// <summary>
        /// Acts only on the frame exclusive gamepad input becomes active. It records that frame,
        /// gives the top layer focus, captures an open press for Tick, and clears inventory buttons
        /// pressed on that frame so the switching press does not also act in the inventory.
        /// </summary>
        internal static void Wake()
        {
            bool pad = ZInput.IsExclusiveGamepadActive();
            bool rising = pad && !controllerBefore;
            controllerBefore = pad;
            if (!rising) return;
            wokeFrame = Time.frameCount;
            if (!IsOpen || focus == null) return;
            TopLayer.Claim();
            openOnWake = ControllerPressed(Plugin.OpenButton.Value);
            foreach (string button in ControllerInput.InventoryButtons)
                if (ZInput.GetButtonDown(button)) ZInput.ResetButtonStatus(button);
        }

        internal static bool Typing => IsOpen && UiSafety.Typing();

        /// <summary>
        /// While the window has a focused text field, every button state is reset so the game
        /// ignores the keys being typed; a B press is saved first into typingBack for Back.
        /// </summary>
        internal static void BlockTypedInput()
        {
            typingBack = false;
            if (!Typing) return;
            typingBack = ZInput.GetButtonDown("JoyButtonB");
            ZInput.ResetAllButtonStates();
        }

        /// <summary>
        /// Returns true when it handled a back request. Each request closes one level: cancel the
        /// rename, leave another text field, close the newest collection window, close the fitting
        /// page, or finally close the window.
        /// </summary>
        internal static bool Back()
        {
            bool entered = IsOpen && UiSafety.Typing();
            bool typing = entered || wasTyping;
            wasTyping = entered;
            if (!IsOpen || ZInput.instance == null) return false;
            // Without the Controller feature, Use and Inventory are reset while typing, so keys
            // typed into a field do not also fire those actions.
            if (entered && !Features.Has(Feature.Controller))
            {
                ZInput.ResetButtonStatus("Use");
                ZInput.ResetButtonStatus("Inventory");
            }
            // typingBack brings back a B press that BlockTypedInput already reset this frame.
            bool requested = typingBack || ZInput.GetButtonDown("JoyButtonB")
                || ZInput.GetKeyDown(KeyCode.Escape, true);
            if (!requested) return false;
            // A refused safety check leaves the back request to other handlers by returning false.
            if (!UiSafety.Allowed()) return false;
            // The B press is cleared so the same press is not also handled as a back action
            // elsewhere.
            ZInput.ResetButtonStatus("JoyButtonB");
            // Deselecting a focused name field ends its edit; renameCanceled makes that end-edit
            // discard the typed text.
            if (nameField && nameField.isFocused)
            {
                renameCanceled = true;
                if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
            }
            else if (typing)
            {
                if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
            }
            else if (CollectionWindow.IsOpen)
            {
                CollectionWindow.CloseLast();
                UpdateFocus(false);
            }
            else if (fittingPage != null) CloseFitPage();
            else Close();
            return true;
        }

        /// <summary>
        /// Close runs first, so opening always rebuilds from a clean state. RestoreSelection runs
        /// before any control exists, because the initial size depends on the restored selection.
        /// </summary>
        private static void Open(ItemDrop.ItemData target)
        {
            if (!UiSafety.Allowed()) return;
            Close();
            AppearanceCollection.ObserveInventory(Player.m_localPlayer);
            original = target;
            RestoreSelection();
            skin = new VanillaUiSkin(InventoryGui.instance);
            root = new GameObject("JallaFen Illusion Window", typeof(RectTransform), typeof(Image));
            // The root stays inactive while its children are added and is shown only after focus
            // and dragging are set up.
            root.SetActive(false);
            RectTransform panel = (RectTransform)root.transform;
            panel.SetParent(InventoryGui.instance.m_inventoryRoot, false);
            panel.pivot = panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f);
            // Particles and removal appear only when they exist; the window grows or shrinks around the
            // same cells instead of keeping unrelated buttons apart with dead paper between them.
            bool showParticles = ParticleChoices(appearance.Current), showRemove = Illusions.Raw(original).Length > 0,
                showNoLook = CanHide(original);
            // For example, particles, remove and hide-model rows all shown give 472 + 40 + 208 =
            // 720 pixels; with none of them, 294 + 176 = 470.
            panel.sizeDelta = new Vector2(480f, WindowHeight(showParticles, showRemove, showNoLook));
            skin.Panel(root.GetComponent<Image>());
            // The title bar's WindowDrag is kept, because dragging, resizing and pointer hit tests
            // all go through it.
            windowDrag = Header(panel, "Apply Illusion", 480f, Close);

            // Add everything hidden and reveal once every cell is populated and laid out.
            mainPage = new GameObject("Apply page", typeof(RectTransform));
            // The body stretches over the whole panel, so every child's y offset is measured from
            // the panel's top edge.
            RectTransform body = (RectTransform)mainPage.transform;
            body.SetParent(panel, false);
            body.anchorMin = Vector2.zero; body.anchorMax = Vector2.one; body.sizeDelta = Vector2.zero;
            Label("Target heading", body, "Your item", 0, -68, 426, 26, 18, true, TextAlignmentOptions.Left);
            // A cell takes two callbacks: the first selects the dragged item, the second clears
            // the cell.
            originalCell = new NativeItemCell(body, -173, -120, () => Select(false, false),
                () => Select(false, true));
            Label("Name label", body, "Name", -55, -86, 120, 16, 12);
            nameField = NameField(body, 7, -110, 244);
            resetName = ButtonAt("Reset name", body, "Reset", 171, -110, 76, 32, ResetName, 15);
            originalType = Label("Target type", body, "", 47, -141, 324, 24, 13);
            // When the colour string parses, the type line takes a grey subtitle colour; otherwise
            // it keeps the skin's text colour.
            if (ColorUtility.TryParseHtmlString("#A6A6A6", out Color subtitleColor))
                originalType.color = subtitleColor;
            lookName = Choice(body, "Look’s name", 149, -141, SetLookName, fontSize: 13, width: 120);
            Label("Appearance heading", body, "Appearance", -100, -184, 226, 26, 18, true,
                TextAlignmentOptions.Left);
            trophyFit = ButtonAt("Trophy fit page", body, "Trophy fit >", 143, -184, 140, 28,
                OpenFitPage, 14);
            // Clearing the appearance cell returns the look to the item's own appearance.
            appearanceCell = new NativeItemCell(body, -173, -242,
                () => Select(true, false), UseOriginalLook);
            appearanceName = Label("Appearance name", body, "", -35, -227, 180, 36, 17);
            Label("Drop hint", body, "Drag an item here.", -35, -262, 180, 28, 13);
            collection = ButtonAt("Collection", body, "Collection", 143, -225, 140, 32, CollectionWindow.Toggle);
            originalLook = Choice(body, "Original look", 143, -265, SetOriginalLook, fontSize: 13, width: 140);
            noLook = Choice(body, "Hide model", -141, -306, SetNoLook, fontSize: 13, width: 140);

            particleSection = new GameObject("Particle settings", typeof(RectTransform));
            RectTransform section = (RectTransform)particleSection.transform;
            // The pivot moves to the top edge after placing, so the anchoredPosition Layout later
            // gives is the section's top edge.
            Place(section, body, 0, -310, 480, 158);
            section.pivot = new Vector2(.5f, 1);
            Label("Particles heading", section, "Particles", 0, -18, 426, 26, 18, true,
                TextAlignmentOptions.Left);
            particleCell = new NativeItemCell(section, -173, -76,
                SelectDraggedParticles, ClearParticleChoice);
            particleName = Label("Particle source", section, "", -35, -61, 180, 36, 17);
            particleDetail = Label("Particle detail", section, "", -35, -96, 180, 28, 13);
            particleCollection = ButtonAt("Particle collection", section, "Collection",
                143, -58, 140, 32, CollectionWindow.ToggleParticles);
            originalParticles = Choice(section, "Original particles", 143, -98, SetOriginalParticles,
                fontSize: 12, width: 140);
            hideParticles = Choice(section, "No particles", -141, -140, SetParticlesHidden,
                fontSize: 13, width: 140);
            clearParticles = ButtonAt("Clear particle choice", section, "Clear choice",
                143, -140, 140, 32, ClearParticleChoice);

            // The lower rows are created at (0, 0); Layout gives them their real positions under
            // whichever sections are shown.
            donorIcons = Choice(body, "Use donor icons", -113, 0, SetDonorIcons, fontSize: 13, width: 200);
            iconScope = Label("Icon scope", body, "Inventory & hotbar", 111, 0, 204, 26, 12,
                align: TextAlignmentOptions.Right);
            undo = ButtonAt("Undo", body, "Undo", 0, 0, 208, 32, Undo, 15);
            // The label is kept so Refresh can name the change that would be undone.
            undoLabel = undo.GetComponentInChildren<TMP_Text>(true);
            feedback = Label("Feedback", body, "", 0, 0, 426, 36, 13, false,
                TextAlignmentOptions.Center);
            // The skin's feedback colour is saved so Refresh can go back to it after showing a
            // selection error in red.
            feedbackColor = feedback.color;
            apply = ButtonAt("Apply", body, "Apply Illusion", 0, 0, 426, 40, Apply);
            remove = ButtonAt("Remove", body, "Remove Illusion", 0, 0, 200, 28, Remove);
            focus = new FocusLayer(panel, "{A} Select   {X} Clear   {LB}{RB} Page   {B} Back");
            // Pressing select on this cell with a controller acts only while an item is being
            // dragged.
            focus.Add(originalCell, () => { if (Dragging()) Select(false, false); }, null);
            focus.Add(nameField, ResetName);
            focus.Add(resetName);
            focus.Add(lookName);
            // With no drag in progress, pressing select here opens the collection, if it is
            // enabled, instead of doing nothing.
            focus.Add(appearanceCell, () => { if (Dragging()) Select(true, false); else if (collection.interactable) CollectionWindow.Open(false); },
                UseOriginalLook);
            focus.Add(collection);
            focus.Add(originalLook);
            focus.Add(noLook);
            focus.Add(trophyFit);
            // Paging either way opens the trophy fitting page.
            focus.NextPage = OpenFitPage;
            focus.PreviousPage = OpenFitPage;
            // The particle cell behaves the same way, opening the particle collection when nothing
            // is dragged.
            focus.Add(particleCell, () => { if (Dragging()) SelectDraggedParticles(); else if (particleCollection.interactable) CollectionWindow.Open(true); },
                ClearParticleChoice);
            foreach (Selectable control in new Selectable[] { particleCollection, originalParticles,
                hideParticles, clearParticles, donorIcons, undo, apply, remove }) focus.Add(control);
            // Controller focus starts on the Collection button.
            focus.StartAt(collection);

            // Being the last sibling draws the window above the other children of the inventory
            // root.
            panel.SetAsLastSibling();
            windowDrag.Initialize(panel, "application", true);
            root.SetActive(true);
            // The first Refresh fills every control and also runs Layout, which sets the final
            // size.
            Refresh();
        }

        /// <summary>
        /// Can be called at any time, including when already closed. nameField is nulled first, so
        /// any end-edit that the old field raises afterwards fails its field == nameField check and
        /// saves nothing.
        /// </summary>
        internal static void Close()
        {
            nameField = null; renameCanceled = false; boxText = ""; shownEditing = shownPad = false;
            fittingPage?.Close(); fittingPage = null;
            CollectionWindow.Close();
            // Collected appearances are saved on every close, and a failure is logged once instead
            // of interrupting the close.
            if (Player.m_localPlayer)
                try { AppearanceCollection.Flush(Player.m_localPlayer); }
                catch (Exception error) { Plugin.WarnOnce("Save appearances on close", error); }
            // The root is deactivated before Destroy, because Destroy only takes effect later in
            // the frame.
            if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
            root = null; original = null; appearance.Reset(null); particles.Clear(); hideLook = false;
            particleCell = null; appearanceCell = null; originalCell = null; undoLabel = null;
            feedback = null; iconScope = null; particleDetail = null; particleName = null;
            appearanceName = null; originalType = null; trophyFit = null; resetName = null;
            undo = null;
            clearParticles = null; particleCollection = null;
            collection = null; remove = null; apply = null; lookName = null; noLook = null; donorIcons = null;
            originalParticles = null; originalLook = null; hideParticles = null; particleSection = null;
            journalRevision = visualRevision = -1; message = selectionError = "";
            skin = null; windowDrag = null; focus = null; mainPage = null;
        }

        // A second page of the window for fitting a trophy look. It replaces the apply page's content
        // and takes input until it closes.
        private static TrophyFitPage fittingPage;

        /// <summary>
        /// Fitting is offered only for a helmet target with a visible chosen appearance whose
        /// prefab TrophyFits enables for editing.
        /// </summary>
        private static bool CanFitTrophy() => IsOpen && original != null && !hideLook
            && appearance.Current != null
            && Classification.Of(original).Kind == GearKind.Helmet
            && TrophyFits.EditorEnabled(appearance.Current.Prefab);

        /// <summary>
        /// Does nothing if the page is already open or fitting is not allowed. Otherwise it closes
        /// the collection windows, hides the apply page, retitles the window and gives it a fixed
        /// 480 by 642 size.
        /// </summary>
        private static void OpenFitPage()
        {
            if (fittingPage != null || !CanFitTrophy() || !UiSafety.Allowed()) return;
            CollectionWindow.Close();
            fittingPage = new TrophyFitPage((RectTransform)root.transform, appearance.Current.Prefab,
                CloseFitPage, ApplyFittedTrophy);
            mainPage.SetActive(false);
            windowDrag.GetComponentInChildren<TMP_Text>().text = "Trophy fitting";
            windowDrag.Resize(new Vector2(480f, 642f));
            UpdateFocus(false);
        }

        /// <summary>
        /// fittingPage is nulled before Refresh, so Layout resizes the window back to fit the apply
        /// page.
        /// </summary>
        private static void CloseFitPage()
        {
            if (fittingPage == null) return;
            fittingPage.Close();
            fittingPage = null;
            mainPage.SetActive(true);
            windowDrag.GetComponentInChildren<TMP_Text>().text = "Apply Illusion";
            Refresh();
            UpdateFocus(false);
        }

        /// <summary>
        /// Applies the fitted look through the normal Apply and passes the outcome text to the
        /// fitting page.
        /// </summary>
        private static void ApplyFittedTrophy()
        {
            Apply();
            fittingPage?.Report(message);
        }

        /// <summary>
        /// Resets the choices to the item's own look with no particle choice, then reapplies a
        /// saved illusion only if its recorded original matches the item's current drop prefab
        /// name. A saved hidden model is kept only where the item can still hide it.
        /// </summary>
        private static void RestoreSelection()
        {
            appearance.Reset(AppearanceCollection.NativeLook(original));
            particles.Clear();
            hideLook = false;
            if (Appearance.TryParse(Illusions.Raw(original), out Appearance saved)
                && original?.m_dropPrefab != null && saved.Original == original.m_dropPrefab.name)
            {
                if (saved.Hidden) hideLook = CanHide(original);
                else
                {
                    // The saved donor, variant and quality go through Normalize before being
                    // selected.
                    appearance.Select(AppearanceCollection.Normalize(
                        new CollectedAppearance(saved.Donor, saved.Variant, saved.Quality)));
                    particles.Restore(saved);
                    // The shown particles are derived from the restored source for this player and
                    // item.
                    particles.Show(ParticleEffects.Shown(Player.m_localPlayer,
                        particles.Source, original));
                }
            }
            selectionError = "";
        }

        /// <summary>
        /// Null-safe: a missing item can never hide its model.
        /// </summary>
        private static bool CanHide(ItemDrop.ItemData item)
            => item != null && Illusions.CanHide(Classification.Of(item).Kind);

        /// <summary>
        /// Rebuilds every control from the current state. Tick calls it when revisions change, and
        /// every action calls it after changing the selection. It ends by recording the revisions
        /// and refreshing the collection window and the fitting page.
        /// </summary>
        internal static void Refresh()
        {
            // Skips the work when the window is closed or its controls are not yet built.
            if (!IsOpen || originalCell == null) return;
            // A fitting page whose conditions no longer hold is closed; CloseFitPage refreshes
            // again on its own.
            if (fittingPage != null && !CanFitTrophy()) { CloseFitPage(); return; }
            CollectedAppearance nativeLook = AppearanceCollection.NativeLook(original);
            CollectedAppearance selectedAppearance = appearance.Current;
            bool noLookAvailable = CanHide(original);
            if (!noLookAvailable) hideLook = false;
            // A hidden model has no particles to choose, so the particle collection is closed.
            if (hideLook) CollectionWindow.CloseParticles();
            // LastTarget keeps the last real target even after the window clears or closes.
            if (original != null) LastTarget = original;
            originalCell.Bind(original, AppearanceCollection.Icon(nativeLook));
            GearKind gear = original == null ? GearKind.Unsupported : Classification.Of(original).Kind;
            string saved = null;
            string renameReason = "";
            bool dueReset = false;
            NameChoice naming = original == null ? NameChoice.Own
                : ItemNames.Choice(original, out saved, out dueReset);
            bool renameable = original != null && ItemNames.CanName(original, out renameReason);
            // The field is not overwritten while focused, so text being typed survives refreshes;
            // boxText records what was written for EndRename to compare.
            if (!nameField.isFocused)
                nameField.text = boxText = naming == NameChoice.Text ? saved ?? "" : "";
            nameField.placeholder.GetComponent<TMP_Text>().text =
                original == null ? "" : ItemNames.Current(original);
            nameField.interactable = renameable;
            // Reset is enabled only when the item uses a custom or look-based name, or when its
            // saved name is due to be replaced.
            resetName.interactable = renameable && (naming != NameChoice.Own || dueReset);
            bool looksLabeled = original != null && (naming == NameChoice.Look
                || ItemNames.LookName(original) != null);
            lookName.gameObject.SetActive(looksLabeled);
            lookName.interactable = renameable;
            RectTransform typeRect = originalType.rectTransform;
            // When the look-name toggle shows, the type line shrinks from 324 to 200 pixels and
            // moves left to make room for it.
            typeRect.anchoredPosition = new Vector2(looksLabeled ? -15 : 47, -141);
            typeRect.sizeDelta = new Vector2(looksLabeled ? 200 : 324, 24);
            originalType.text = original == null ? ""
                : ItemNames.RealName(original) + " · " + FamilyRules.Label(gear);
            appearanceCell.BindLook(appearance.SlotLook, dimmed: appearance.Dimmed || hideLook,
                render: true, kind: gear);
            // The first matching case wins: hidden model, nothing chosen, the item's own look,
            // then the collected appearance's name.
            appearanceName.text = hideLook ? "Model hidden"
                : selectedAppearance == null ? "Choose an appearance"
                : selectedAppearance.Equals(nativeLook) ? "Original look"
                : AppearanceCollection.Name(selectedAppearance);
            var chosenParticles = SelectedParticles;
            var particlePreview = particles.SlotLook(nativeLook);
            particleCell.BindLook(particlePreview, dimmed: particles.Dimmed(nativeLook), render: true, kind: gear);
            // The particle cell also gets a style and description when ParticleEffects can
            // describe the preview.
            if (ParticleEffects.Describe(Player.m_localPlayer, particlePreview, out var style, out var description)) particleCell.Describe(style, description);
            // The name and detail lines describe the particle mode: hidden, not chosen, following
            // the appearance, the item's own, or a picked effect.
            particleName.text = particles.Hidden ? "No particles"
                : chosenParticles == null ? "Choose an effect"
                : particles.Automatic ? "Appearance particles"
                : particles.UsesOriginal(nativeLook) ? "Original particles"
                : ParticleEffects.Name(chosenParticles);
            particleDetail.text = particles.Hidden || chosenParticles == null ? ""
                : particles.Automatic ? ParticleEffects.Name(chosenParticles)
                : particles.UsesOriginal(nativeLook) ? "From your item" : "Particle effect";
            collection.interactable = original != null && Features.Has(Feature.Collection);
            trophyFit.gameObject.SetActive(CanFitTrophy());
            // The && chain stops at collection.interactable, which is false when original is null,
            // so original.m_dropPrefab is read only when there is an item.
            particleCollection.interactable = collection.interactable
                && !hideLook
                && AppearanceCollection.HasParticles(Player.m_localPlayer)
                && ParticleSources.TakesEffects(original.m_dropPrefab);
            originalLook.interactable = original != null;
            originalParticles.interactable = original != null && Features.EquipmentReady && !hideLook;
            // Clear choice is hidden in automatic mode, because there is no particle choice to
            // clear.
            clearParticles.gameObject.SetActive(!particles.Automatic);
            clearParticles.interactable = original != null && !hideLook;
            // Guards the SetIsOnWithoutNotify calls below up to the matching reset.
            settingChoices = true;
            originalLook.SetIsOnWithoutNotify(appearance.IsOriginal && !hideLook);
            originalParticles.SetIsOnWithoutNotify(particles.UsesOriginal(nativeLook));
            hideParticles.SetIsOnWithoutNotify(particles.Hidden);
            hideParticles.interactable = original != null && Features.EquipmentReady && !hideLook;
            noLook.SetIsOnWithoutNotify(hideLook);
            noLook.interactable = original != null && Features.EquipmentReady;
            donorIcons.SetIsOnWithoutNotify(UiPreferences.UseDonorIcons);
            donorIcons.interactable = Features.Has(Feature.Icons);
            lookName.SetIsOnWithoutNotify(naming == NameChoice.Look);
            undo.interactable = CosmeticChanges.CanUndo(out string undoState);
            undoLabel.text = CosmeticChanges.UndoLabel();
            settingChoices = false;
            // The applicability check depends on the mode: hiding the model, or applying an
            // appearance together with the particle mode and source.
            bool valid = hideLook ? Illusions.CanApplyNoLook(original, out string applyReason)
                : Illusions.CanApplyAppearance(original, selectedAppearance, particles.Mode, out applyReason, particles.Source);
            // "Changed" compares the choice with what the item already carries, so Apply stays
            // disabled when pressing it would change nothing.
            bool changed = valid && (hideLook ? !Illusions.Hidden(original)
                : Illusions.AppearanceChanged(original, selectedAppearance, particles.Mode, particles.Source));
            apply.interactable = changed && selectionError.Length == 0;
            bool editing = nameField.isFocused;
            bool padTyping = editing && ZInput.IsExclusiveGamepadActive();
            shownEditing = editing; shownPad = padTyping;
            // Warns when the UpgradeKeep feature is missing and the item has a name choice or an
            // illusion that an upgrade would reset.
            bool upgradeReset = original != null && !Features.Has(Feature.UpgradeKeep)
                && (naming != NameChoice.Own || dueReset || Illusions.Raw(original).Length > 0);
            // The feedback text uses the first case that applies: typing hints, the selection
            // error, the last message, an unreadable saved name, a rename refusal, the apply
            // refusal, the upgrade warning, then "No changes".
            feedback.text = editing
                ? (padTyping ? "Typing needs a keyboard, or Steam in Big Picture mode."
                    : "Enter saves, Escape cancels.")
                : selectionError.Length > 0 ? selectionError
                : message.Length > 0 ? message
                : dueReset ? "This item’s saved name can’t be read; a new name replaces it."
                : original != null && !renameable ? renameReason
                : !valid ? applyReason
                : upgradeReset ? "Upgrading this item will reset its look and name. See BepInEx/LogOutput.log."
                : !changed ? "No changes to apply." : "";
            // Only a selection error turns the text red; editing hints always use the skin's
            // colour.
            feedback.color = !editing && selectionError.Length > 0
                ? new Color(1, .68f, .58f) : feedbackColor;
            // Remove is shown only for an item still in the inventory that carries a saved
            // illusion.
            Layout(ParticleChoices(selectedAppearance), Illusions.Owns(original) && Illusions.Raw(original).Length > 0,
                noLookAvailable);
            journalRevision = AppearanceCollection.Revision(Player.m_localPlayer);
            visualRevision = Plugin.VisualRevision;
            changeRevision = CosmeticChanges.Revision;
            CollectionWindow.Refresh();
            fittingPage?.Refresh();
        }
        /// <summary>
        /// Particle controls appear when the item is visible and either the mode is not automatic,
        /// or the item or the chosen look has worn particles, or the player has collected matching
        /// particle sources.
        /// </summary>
        private static bool ParticleChoices(CollectedAppearance selected)
        {
            if (original?.m_dropPrefab == null || hideLook) return false;
            if (!particles.Automatic || ParticleSources.Worn(original.m_dropPrefab)) return true;
            var appearancePrefab = selected != null && ObjectDB.instance
                ? ObjectDB.instance.GetItemPrefab(selected.Prefab) : null;
            if (appearancePrefab && ParticleSources.Worn(appearancePrefab)) return true;
            var player = Player.m_localPlayer;
            return AppearanceCollection.HasParticles(player)
                && AppearanceCollection.Matching(player, original, true).Count > 0;
        }
        /// <summary>
        /// Bottom of the variable content: 294 without particles or 472 with them, plus 40 when the
        /// hide-model row shows; for example, particles and hide model give 512.
        /// </summary>
        private static float ContentBottom(bool showParticles, bool showNoLook) => (showParticles ? 472 : 294) + (showNoLook ? NoLookRow : 0);
        /// <summary>
        /// The lower rows need 176 pixels, or 208 when Remove is shown.
        /// </summary>
        private static float WindowHeight(bool showParticles, bool showRemove, bool showNoLook) => ContentBottom(showParticles, showNoLook) + (showRemove ? 208 : 176);
        /// <summary>
        /// Shows or hides the optional sections, then places the lower rows at fixed offsets under
        /// the content. With bottom 294: icons at -312, undo at -352, feedback at -394, apply at
        /// -438 and remove at -480. Remove's lower edge is -494, inside the 502-pixel window.
        /// </summary>
        private static void Layout(bool showParticles, bool showRemove, bool showNoLook)
        {
            particleSection.SetActive(showParticles);
            // A hidden particle section cannot keep its collection window open.
            if (!showParticles) CollectionWindow.CloseParticles();
            remove.gameObject.SetActive(showRemove);
            noLook.gameObject.SetActive(showNoLook);
            ((RectTransform)particleSection.transform).anchoredPosition = new Vector2(0, -310 - (showNoLook ? NoLookRow : 0));
            RectTransform body = (RectTransform)mainPage.transform;
            float bottom = ContentBottom(showParticles, showNoLook);
            Place((RectTransform)donorIcons.transform, body, -113, -bottom - 18, 200, 30);
            Place((RectTransform)iconScope.transform, body, 111, -bottom - 18, 204, 26);
            Place((RectTransform)undo.transform, body, 0, -bottom - 58, 208, 32);
            Place((RectTransform)feedback.transform, body, 0, -bottom - 100, 426, 36);
            Place((RectTransform)apply.transform, body, 0, -bottom - 144, 426, 40);
            Place((RectTransform)remove.transform, body, 0, -bottom - 186, 200, 28);
            // The fitting page owns the window's size while it is open.
            if (fittingPage == null)
                windowDrag.Resize(new Vector2(480, WindowHeight(showParticles, showRemove, showNoLook)));
        }

        /// <summary>
        /// Handles a drop or a clear on the target cell (isAppearance false) or the appearance cell
        /// (true). Clearing the target empties the window, and clearing the appearance returns to
        /// the original look.
        /// </summary>
        internal static void Select(bool isAppearance, bool clear)
        {
            if (!IsOpen || !UiSafety.Allowed()) { Close(); return; }
            if (clear)
            {
                if (isAppearance) UseOriginalLook();
                else { original = null; RestoreSelection(); message = ""; Refresh(); }
                return;
            }
            InventoryGui gui = InventoryGui.instance;
            ItemDrop.ItemData dragged = Native.DragItem.Invoke(gui);
            // A click without a dragged item does nothing.
            if (dragged == null) return;
            message = "";
            // The dragged item must come from the player's own inventory and be eligible. For the
            // appearance cell there must already be a target, and Classification.Pair must accept
            // the pair, which sets selectionError when it refuses.
            if (Native.DragInventory.Invoke(gui) != Player.m_localPlayer.GetInventory()
                || !Illusions.Owns(dragged)) selectionError = "Move this item into your inventory first.";
            else if (!Classification.Eligible(dragged))
                selectionError = isAppearance
                    ? AppearanceCollection.RefusedAppearance(
                        original, dragged.m_dropPrefab ? dragged.m_dropPrefab.name : null)
                    : "This item can’t be used as an appearance.";
            else if (isAppearance && original == null) selectionError = "Choose the item you want to change first.";
            else if (!isAppearance || Classification.Pair(original, dragged, out selectionError))
            {
                // An accepted item is recorded in the appearance collection before it is used.
                AppearanceCollection.Observe(Player.m_localPlayer, dragged);
                if (isAppearance)
                {
                    // Dragging the target onto its own appearance cell selects its native look
                    // rather than whatever look it shows now.
                    CollectedAppearance look = ReferenceEquals(original, dragged)
                        ? AppearanceCollection.NativeLook(original)
                        : AppearanceCollection.VisibleLook(dragged);
                    appearance.Select(look);
                    hideLook = false;
                    // The particle source follows the dragged item's visible particles, but only
                    // when donor particles are enabled.
                    FollowAppearance(look, ParticleSources.VisibleLook(dragged));
                }
                else { original = dragged; RestoreSelection(); }
                selectionError = "";
            }
            // The drag is ended whether or not the item was accepted.
            Native.ClearDrag();
            Refresh();
        }

        /// <summary>
        /// Called from the collection window. Ignored while an item is dragged; the look is checked
        /// with donor particles before it replaces the selection.
        /// </summary>
        internal static void SelectAppearance(CollectedAppearance look)
        {
            if (!IsOpen || !UiSafety.Allowed()) { Close(); return; }
            if (Native.DragItem.Invoke(InventoryGui.instance) != null) return;
            message = "";
            if (Illusions.CanApplyAppearance(original, look, ItemParticleMode.Donor, out string problem))
            {
                appearance.Select(look);
                hideLook = false;
                FollowAppearance(look, look);
                selectionError = "";
            }
            else selectionError = problem;
            Refresh();
        }

        /// <summary>
        /// With the DonorParticles setting off, the particle choice stays as it was when the
        /// appearance changes.
        /// </summary>
        private static void FollowAppearance(CollectedAppearance look, CollectedAppearance particleSource)
        {
            if (!Plugin.DonorParticles.Value) return;
            particles.Follow(original, look, particleSource);
            particles.Show(ParticleEffects.Shown(Player.m_localPlayer, particles.Source, original));
        }

        /// <summary>
        /// Drops on the particle cell while the model is hidden are only cleared; otherwise the
        /// item must come from the player's inventory before it becomes the particle source.
        /// </summary>
        private static void SelectDraggedParticles()
        {
            if (!IsOpen || !UiSafety.Allowed()) { Close(); return; }
            ItemDrop.ItemData dragged = Native.DragItem.Invoke(InventoryGui.instance);
            if (dragged == null) return;
            message = "";
            if (!hideLook && (Native.DragInventory.Invoke(InventoryGui.instance)
                    != Player.m_localPlayer.GetInventory() || !Illusions.Owns(dragged)))
                selectionError = "Move this item into your inventory first.";
            else if (!hideLook)
            {
                AppearanceCollection.Observe(Player.m_localPlayer, dragged);
                // Dropping the target itself selects its native look as the particle source.
                ChooseParticleSource(ReferenceEquals(original, dragged)
                    ? AppearanceCollection.NativeLook(original) : ParticleSources.VisibleLook(dragged));
            }
            Native.ClearDrag();
            Refresh();
        }

        /// <summary>
        /// Collection-window counterpart of the particle drop; ignored while a drag is in progress.
        /// </summary>
        internal static void SelectParticles(CollectedAppearance look)
        {
            if (!IsOpen || !UiSafety.Allowed()) { Close(); return; }
            if (Native.DragItem.Invoke(InventoryGui.instance) != null) return;
            message = "";
            ChooseParticleSource(look);
            Refresh();
        }

        /// <summary>
        /// The item's own look is accepted directly while the item is owned and eligible. Any other
        /// source must pass CanSelectParticles, which sets selectionError when it refuses and
        /// leaves the current choice unchanged.
        /// </summary>
        private static void ChooseParticleSource(CollectedAppearance look)
        {
            if (hideLook) return;
            CollectedAppearance native = AppearanceCollection.NativeLook(original);
            if (look != null && look.Equals(native) && Illusions.Owns(original)
                && Classification.Eligible(original))
            {
                particles.Select(look, native);
                selectionError = "";
            }
            else if (Illusions.CanSelectParticles(original, look, out selectionError))
            {
                // A foreign source is stored as the particles it shows for this player and item.
                particles.Select(ParticleEffects.Shown(Player.m_localPlayer, look, original), native);
                selectionError = "";
            }
        }

        private static void UseOriginalLook() => SetOriginalLook(true);

        /// <summary>
        /// Choosing or leaving the original look also turns off the hidden model.
        /// </summary>
        private static void SetOriginalLook(bool enabled)
        {
            if (settingChoices) return;
            if (!IsOpen || !UiSafety.Allowed()) { Close(); return; }
            appearance.SetOriginal(enabled);
            hideLook = false;
            message = selectionError = "";
            Refresh();
        }

        private static void SetNoLook(bool hidden)
        {
            if (settingChoices || !IsOpen) return;
            if (!UiSafety.Allowed()) { Close(); return; }
            // Hiding takes effect only for items that can hide their model.
            hideLook = hidden && CanHide(original);
            message = selectionError = "";
            Refresh();
        }

        private static void SetOriginalParticles(bool enabled)
        {
            if (settingChoices || !IsOpen) return;
            if (!UiSafety.Allowed()) { Close(); return; }
            // The native look is passed so the particle selection can compare against it.
            particles.SetOriginal(enabled, AppearanceCollection.NativeLook(original));
            message = selectionError = "";
            Refresh();
        }

        private static void ClearParticleChoice()
        {
            if (!IsOpen) return;
            if (!UiSafety.Allowed()) { Close(); return; }
            particles.Clear();
            message = selectionError = "";
            Refresh();
        }

        private static void SetParticlesHidden(bool hidden)
        {
            if (settingChoices || !IsOpen) return;
            if (!UiSafety.Allowed()) { Close(); return; }
            particles.SetHidden(hidden);
            message = selectionError = "";
            Refresh();
        }

        /// <summary>
        /// Does nothing while a selection error is shown; the outcome text goes into message for
        /// the feedback line.
        /// </summary>
        private static void Apply()
        {
            if (!UiSafety.Allowed()) { Close(); return; }
            if (selectionError.Length != 0) return;
            if (hideLook) Illusions.ApplyNoLook(original, out message);
            else Illusions.ApplyAppearance(original, appearance.Current, particles.Mode, out message,
                particles.Source);
            Refresh();
        }

        /// <summary>
        /// A failed save keeps the message but clears any selection error so the message is shown.
        /// </summary>
        private static void SetDonorIcons(bool enabled)
        {
            if (settingChoices || !IsOpen) return;
            if (!UiSafety.Allowed()) { Close(); return; }
            if (UiPreferences.SetDonorIcons(enabled)) message = "";
            else
            {
                message = "Could not save the icon preference. See BepInEx/LogOutput.log.";
                selectionError = "";
            }
            Refresh();
        }

        /// <summary>
        /// After removal the selection is reloaded from the item, which now carries no illusion.
        /// </summary>
        private static void Remove()
        {
            if (!UiSafety.Allowed()) { Close(); return; }
            Illusions.Remove(original, out message);
            RestoreSelection();
            Refresh();
        }

        /// <summary>
        /// The raw saved illusion is compared before and after undo; the selection is reloaded only
        /// when this item's illusion actually changed, so an undo of something else keeps unapplied
        /// choices.
        /// </summary>
        private static void Undo()
        {
            string before = Illusions.Raw(original);
            bool undone = CosmeticChanges.Undo(out string outcome, true);
            message = outcome;
            selectionError = "";
            if (undone && original != null && Illusions.Raw(original) != before) RestoreSelection();
            Refresh();
        }

        /// <summary>
        /// Shows an outcome from elsewhere, replacing any selection error.
        /// </summary>
        internal static void Report(string result) { message = result; selectionError = ""; Refresh(); }

        // Moves the window's state to the item that replaced the one it was showing.
        internal static void Follow(ItemDrop.ItemData from, ItemDrop.ItemData to)
        {
            // LastTarget follows the replacement even when the window is closed.
            if (LastTarget == from) LastTarget = to;
            if (!IsOpen || original != from) return;
            original = to;
            // -1 forces a Refresh on the next Tick for the new item.
            changeRevision = -1;
            CollectionWindow.Follow(from, to);
        }

        /// <summary>
        /// A 40-character name box using GuiInputField, which also supports a virtual keyboard.
        /// Both end paths, normal end-edit and the virtual keyboard, go through EndRename.
        /// </summary>
        private static GUIFramework.GuiInputField NameField(RectTransform parent,
            float x, float y, float width)
        {
            var field = (GUIFramework.GuiInputField)InputAt(parent, "Name", x, y, width, default,
                40, typeof(GUIFramework.GuiInputField));
            field.textComponent.fontSize = field.placeholder.GetComponent<TMP_Text>().fontSize = 16;
            field.VirtualKeyboardTitle = "Rename";
            field.VirtualKeyboardOnActivate = true;
            // Escape puts back the text the field had before editing.
            field.restoreOriginalTextOnEscape = true;
            field.onEndEdit.AddListener(_ =>
            {
                // Events from a field that Close or a rebuild has replaced are ignored.
                if (field != nameField) return;
                EndRename(!field.wasCanceled && !renameCanceled);
            });
            field.VirtualKeyboardStateChange += state =>
            {
                if (field != nameField) return;
                if (state == GUIFramework.VirtualKeyboardState.Submitted) EndRename(true);
                else if (state == GUIFramework.VirtualKeyboardState.Cancelled) EndRename(false);
            };
            return field;
        }

        /// <summary>
        /// Saves only when the edit was not cancelled, a target exists and the text differs from
        /// what Refresh put in. "No changes to apply." is treated as silent and just refreshes.
        /// </summary>
        private static void EndRename(bool save)
        {
            renameCanceled = false;
            if (!IsOpen || !nameField) return;
            if (!save || original == null || nameField.text == boxText) { Refresh(); return; }
            if (ItemNames.Set(original, NameChoice.Text, nameField.text, out string outcome, true))
                Report(outcome);
            else if (outcome != "No changes to apply.") Report(outcome);
            else Refresh();
        }

        /// <summary>
        /// Switches the item back to its own name.
        /// </summary>
        private static void ResetName()
        {
            if (!IsOpen) return;
            if (!UiSafety.Allowed()) { Close(); return; }
            Named(ItemNames.Set(original, NameChoice.Own, null, out string outcome, true), outcome);
        }

        /// <summary>
        /// Reports the outcome unless nothing changed and the result is the plain "No changes"
        /// text, in which case it only refreshes.
        /// </summary>
        private static void Named(bool changed, string result)
        {
            if (changed || result != "No changes to apply.") Report(result);
            else Refresh();
        }

        /// <summary>
        /// Turning the toggle on names the item after its look; turning it off goes back to its own
        /// name.
        /// </summary>
        private static void SetLookName(bool on)
        {
            if (settingChoices || !IsOpen) return;
            if (!UiSafety.Allowed()) { Close(); return; }
            Named(ItemNames.Set(original,
                    on ? NameChoice.Look : NameChoice.Own, null, out string outcome, true),
                 outcome);
        }

        /// <summary>
        /// Builds a checkbox row 30 pixels tall. The 20-pixel box sits 11 pixels in from the left
        /// edge; with width 140 it is centred at x = -59, and the label starts just right of it.
        /// </summary>
        internal static Toggle Choice(RectTransform parent, string title, float x, float y,
            Action<bool> choose, int fontSize = 13, float width = 140)
        {
            GameObject gameObject = new GameObject(title, typeof(RectTransform), typeof(Image), typeof(Toggle));
            Place((RectTransform)gameObject.transform, parent, x, y, width, 30);
            // A clear image still catches clicks across the whole row.
            gameObject.GetComponent<Image>().color = Color.clear;
            GameObject box = new GameObject("Box", typeof(RectTransform), typeof(Image));
            Place((RectTransform)box.transform,
                (RectTransform)gameObject.transform, -width / 2 + 11, -15, 20, 20);
            GameObject dot = new GameObject("Selected", typeof(RectTransform), typeof(Image));
            Place((RectTransform)dot.transform,
                (RectTransform)box.transform, 0, -10, 12, 12);
            // Box and dot ignore raycasts, so clicks reach the row's own image and toggle.
            box.GetComponent<Image>().raycastTarget = dot.GetComponent<Image>().raycastTarget = false;
            Toggle toggle = gameObject.GetComponent<Toggle>();
            skin.Checkbox(toggle, box.GetComponent<Image>(), dot.GetComponent<Image>());
            Label("Label", (RectTransform)gameObject.transform, title, 14, -15, width - 33, 28, fontSize);
            // Values set while settingChoices is true never reach choose.
            toggle.onValueChanged.AddListener(value => { if (!settingChoices) choose(value); });
            return toggle;
        }

        /// <summary>
        /// field lets a caller use a TMP_InputField subclass, which the TMP_InputField component
        /// lookup below still finds; changed may be null.
        /// </summary>
        internal static TMP_InputField InputAt(RectTransform parent, string placeholder,
            float x, float y, float width, Action<string> changed, int limit = 80,
            Type field = null)
        {
            GameObject gameObject = new GameObject(placeholder, typeof(RectTransform), typeof(Image),
                field ?? typeof(TMP_InputField));
            Place((RectTransform)gameObject.transform, parent, x, y, width, 32);
            skin.Slot(gameObject.GetComponent<Image>());
            // Text stays one line and clips at the viewport — never a clipped second row.
            GameObject viewport = new GameObject("Text area",
                typeof(RectTransform), typeof(RectMask2D));
            // The viewport is 14 pixels narrower than the box and masks the text inside it.
            Place((RectTransform)viewport.transform,
                (RectTransform)gameObject.transform, 0, -16, width - 14, 28);
            TMP_Text text = Label("Text", (RectTransform)viewport.transform, "", 0, -14, width - 14, 28, 14);
            text.richText = false; text.textWrappingMode = TextWrappingModes.NoWrap;
            TMP_Text prompt = Label("Placeholder", (RectTransform)viewport.transform, placeholder, 0, -14,
                width - 14, 28, 14);
            // The placeholder keeps the skin's colour at 55% alpha.
            prompt.color = new Color(prompt.color.r, prompt.color.g, prompt.color.b, .55f);
            TMP_InputField input = gameObject.GetComponent<TMP_InputField>();
            input.textViewport = (RectTransform)viewport.transform;
            input.textComponent = text;
            input.placeholder = prompt;
            input.targetGraphic = gameObject.GetComponent<Image>();
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.characterLimit = limit;
            input.richText = false;
            // Off by default; NameField turns it on for renaming.
            input.restoreOriginalTextOnEscape = false;
            input.onValueChanged.AddListener(value => changed?.Invoke(value));
            return input;
        }

        /// <summary>
        /// The draggable title bar is 70 pixels narrower than the window and shifted 20 left,
        /// leaving room for the close button. At width 480 the bar spans -225 to 185 and the close
        /// button 195 to 229.
        /// </summary>
        internal static WindowDrag Header(RectTransform parent, string title, float width, Action close)
        {
            GameObject handle = new GameObject(
                "Draggable title bar", typeof(RectTransform), typeof(Image), typeof(WindowDrag));
            Place((RectTransform)handle.transform, parent, -20, -27, width - 70, 48);
            handle.GetComponent<Image>().color = Color.clear;
            Label("Title", (RectTransform)handle.transform, title, 0, -24, width - 78, 36, 23, true,
                TextAlignmentOptions.Center);
            ButtonAt("Close", parent, "×", width / 2 - 28, -27, 34, 34, close, 16);
            return handle.GetComponent<WindowDrag>();
        }

        // The text is created while its object is inactive and activated once the skin has styled it.
        internal static TMP_Text Label(string name, RectTransform parent, string value, float x, float y,
            float width, float height, int size, bool heading = false,
            TextAlignmentOptions align = TextAlignmentOptions.Left, bool onButton = false)
        {
            // The object starts inactive, so the text component is created and styled before it is
            // first enabled.
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.SetActive(false);
            TMP_Text text = gameObject.AddComponent<TextMeshProUGUI>();
            skin.Text(text, heading, onButton);
            gameObject.SetActive(true);
            Place((RectTransform)gameObject.transform, parent, x, y, width, height);
            // These values are set after skin.Text, so the size, text and alignment given here
            // replace whatever the skin set.
            text.fontSize = size; text.text = value; text.alignment = align;
            // Wrap inside the rect; clip a word that will not fit by itself rather than drawing past it.
            text.raycastTarget = false;
            text.richText = true;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }

        /// <summary>
        /// The label is centred vertically at -height/2 because Place anchors to the parent's top,
        /// and it is 8 pixels narrower and 4 shorter than the button.
        /// </summary>
        internal static Button ButtonAt(string name, RectTransform parent, string title, float x, float y,
            float width, float height, Action action, int fontSize = 16)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            Place((RectTransform)gameObject.transform, parent, x, y, width, height);
            Button button = gameObject.GetComponent<Button>();
            skin.Button(button, gameObject.GetComponent<Image>());
            // The lambda reads the action passed at creation time.
            button.onClick.AddListener(() => action());
            Label("Text", (RectTransform)gameObject.transform, title, 0, -height / 2, width - 8,
                height - 4, fontSize, align: TextAlignmentOptions.Center, onButton: true);
            return button;
        }

        /// <summary>
        /// Anchors every rect at its parent's top centre with a centred pivot, so x is the offset
        /// from the parent's middle and y is the distance down to the rect's centre. A 26-pixel
        /// label at y = -68 has its top edge at -55.
        /// </summary>
        internal static void Place(RectTransform rect, RectTransform parent, float x, float y,
            float width, float height)
        {
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, 1);
            rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }
    }
}
