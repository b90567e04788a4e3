/*
 * Copies the game's own UI look onto new interface elements, and places item models for display.
 * VanillaUiSkin reads sprites, fonts and colors from the inventory GUI, its split dialog, the
 * inventory slot prefab and the settings menu prefab. It must be built after those exist, and its
 * styling methods then reuse the cached sources, with fixed colors wherever a source was not
 * found. ModelPlan stores a model's pose relative to a frame and repeats that pose on a new model.
 * VisualCapabilities decides which prefabs have usable worn, dropped or thrown models and builds
 * the matching plans.
 */
using System;
using System.IO;
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using TMPro;

namespace JallaFen {
    internal sealed class VanillaUiSkin {
        /// <summary>
        /// Resolved once by reflection; if the field is missing this is null and the constructor
        /// skips the split-dialog panel.
        /// </summary>
        private static readonly FieldInfo SplitPanel =
            AccessTools.Field(typeof(SplitDialog), "m_panel");
        /// <summary>
        /// When this is null, ButtonColor returns ButtonOrange instead of reading the field.
        /// </summary>
        private static readonly FieldInfo NormalButtonText =
            AccessTools.Field(typeof(ButtonTextColor), "m_defaultColor");
        private static readonly Color ButtonOrange =
            new Color(1f, 0.631f, 0.235f);

        /// <summary>
        /// Any of these sources may stay null; ImageStyle and SelectableStyle then apply only their
        /// fallback or navigation settings.
        /// </summary>
        private readonly Image panel;
        private readonly Image slot;
        private readonly Image checkbox;
        private readonly Image checkmark;
        private readonly Button button;
        private readonly Toggle toggle;
        private readonly TMP_Text bodyFont;
        private readonly TMP_Text titleFont;
        private readonly TMP_Text buttonFont;
        private readonly Color buttonColor;

        /// <summary>
        /// Fonts fall back in a chain: body uses the button font if the recipe description is
        /// missing, and the title uses the body font.
        /// </summary>
        internal VanillaUiSkin(InventoryGui gui) {
            button = gui.m_craftButton;
            buttonFont = button ? button.GetComponentInChildren<TMP_Text>(true) : null;
            buttonColor = ButtonColor(button, buttonFont);
            bodyFont = gui.m_recipeDecription ? gui.m_recipeDecription : buttonFont;
            titleFont = gui.m_recipeName ? gui.m_recipeName : bodyFont;
            Transform split = gui.m_splitDialog && SplitPanel != null
                ? SplitPanel.GetValue(gui.m_splitDialog) as Transform
                : null;
            // The panel image is taken from the split dialog first, then the crafting panel, then
            // the variant dialog.
            panel = Background(split ? split : gui.m_crafting);
            if (!panel && gui.m_variantDialog)
                panel = Background(gui.m_variantDialog.transform);
            GameObject prefab = gui.m_playerGrid
                ? gui.m_playerGrid.m_elementPrefab
                : null;
            InventoryElement element = prefab
                ? prefab.GetComponent<InventoryElement>()
                : null;
            slot = prefab ? prefab.GetComponent<Image>() : null;
            // The slot prefab's root image is used only if it has a sprite; otherwise the
            // element's button image is used.
            if (!slot || !slot.sprite) {
                if (element && element.m_button)
                    slot = element.m_button.image;
            }
            GameObject settings = Menu.instance
                ? Menu.instance.m_settingsPrefab
                : null;
            // Takes the first settings toggle whose box and checkmark are different images that
            // both have sprites; if none matches, the checkbox sources stay null.
            if (settings) {
                Toggle[] controls = settings.GetComponentsInChildren<Toggle>(
                    true);
                foreach (Toggle source in controls) {
                    Image box = source.targetGraphic as Image;
                    Image mark = source.graphic as Image;
                    if (box && box.sprite && mark && mark.sprite &&
                        box != mark) {
                        toggle = source;
                        checkbox = box;
                        checkmark = mark;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the button's default text color, then the label's current color, then
        /// ButtonOrange.
        /// </summary>
        private static Color ButtonColor(Button craft, TMP_Text label) {
            ButtonTextColor source = craft
                ? craft.GetComponent<ButtonTextColor>()
                : null;
            if (source) {
                return NormalButtonText == null
                    ? ButtonOrange
                    : (Color)NormalButtonText.GetValue(source);
            }
            return label ? label.color : ButtonOrange;
        }

        /// <summary>
        /// Picks the frame's largest sprite image and adds a 1,000,000 bonus to sliced or bordered
        /// sprites, so a 100x100 sliced frame (1,010,000) beats a 400x300 plain image (120,000).
        /// Images on or under a Selectable are skipped. Ties keep the first match because the
        /// comparison is strict, and the start value of -1 lets even a zero-area image be chosen.
        /// </summary>
        private static Image Background(Transform frame) {
            if (!frame) return null;
            Image selected = null;
            float best = -1f;
            Image[] images = frame.GetComponentsInChildren<Image>(true);
            foreach (Image image in images) {
                if (!image.sprite || image.GetComponentInParent<Selectable>())
                    continue;
                Rect rect = image.rectTransform.rect;
                float score = Mathf.Abs(rect.width * rect.height);
                if (image.type == Image.Type.Sliced ||
                    image.sprite.border.sqrMagnitude > 0f) {
                    score += 1000000f;
                }
                if (score > best) {
                    best = score;
                    selected = image;
                }
            }
            return selected;
        }

        /// <summary>
        /// The fallback color is set first so that the target is colored even with no source; a
        /// source then overrides it along with the other properties it copies.
        /// </summary>
        private static void ImageStyle(
            Image target, Image source, Color fallback) {
            target.color = fallback;
            if (!source) return;
            target.sprite = source.sprite;
            target.material = source.material;
            target.type = source.type;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            target.fillCenter = source.fillCenter;
            target.preserveAspect = source.preserveAspect;
            target.color = source.color;
        }

        internal void Panel(Image target) {
            ImageStyle(target, panel,
                new Color(0.13f, 0.105f, 0.075f, 0.98f));
            // Forced off after copying so the panel stretches to its own rect whatever the source
            // used.
            target.preserveAspect = false;
        }

        internal void Slot(Image target) {
            ImageStyle(target, slot,
                new Color(0.2f, 0.18f, 0.14f, 0.95f));
        }

        /// <summary>
        /// Navigation is turned off even when there is no source. A source's Animation transition
        /// becomes ColorTint, which uses the copied colors.
        /// </summary>
        private static void SelectableStyle(
            Selectable target, Selectable source) {
            Navigation navigation = target.navigation;
            navigation.mode = Navigation.Mode.None;
            target.navigation = navigation;
            if (!source) return;
            target.colors = source.colors;
            target.spriteState = source.spriteState;
            target.transition = source.transition == Selectable.Transition.Animation
                ? Selectable.Transition.ColorTint
                : source.transition;
        }

        internal void Button(Button target, Image image) {
            Badge(image);
            // The target graphic is set before the source's transition is copied, so the tint
            // applies to this image.
            target.targetGraphic = image;
            SelectableStyle(target, button);
        }

        internal void Badge(Image image) {
            ImageStyle(image, button ? button.image : null,
                new Color(0.32f, 0.27f, 0.17f));
        }

        internal void Checkbox(
            Toggle target, Image box, Image mark) {
            ImageStyle(box, checkbox, new Color(0.42f, 0.37f, 0.25f));
            ImageStyle(mark, checkmark, new Color(1f, 0.83f, 0.45f));
            target.targetGraphic = box;
            target.graphic = mark;
            SelectableStyle(target, toggle);
        }

        internal void Text(
            TMP_Text target, bool heading = false, bool onButton = false) {
            // A button label uses the button font only when one was found; otherwise the heading
            // flag chooses between the title and body fonts.
            TMP_Text source = onButton && buttonFont
                ? buttonFont : heading ? titleFont : bodyFont;
            target.font = source
                ? source.font : TMP_Settings.defaultFontAsset;
            if (source) {
                target.fontSharedMaterial = source.fontSharedMaterial;
                target.fontStyle = source.fontStyle;
            }
            // Button text always gets buttonColor; other text takes the source's color, or a fixed
            // heading or body color when there is no source font.
            target.color = onButton
                ? buttonColor
                : source
                    ? source.color
                    : heading
                        ? new Color(1f, 0.82f, 0.42f)
                        : new Color(0.94f, 0.92f, 0.86f);
        }
    }

    /// <summary>
    /// Source is measured in Frame's space; Rule adds an extra offset, rotation and scale.
    /// </summary>
    internal sealed class ModelPlan {
        internal GameObject Source;
        internal Transform Frame;
        internal Compatibility.ModelRule Rule;
        internal string Description;

        /// <summary>
        /// With a Frame, the source position is converted into Frame's local space, the offset is
        /// added, and the result is mapped into targetFrame. Rotation is built as targetFrame times
        /// inverse Frame times source times the rule rotation. Without a Frame, only the local
        /// offset and rotation are set. For example, fit 0.5 with offset (0, 0.2, 0) gives (0, 0.1,
        /// 0) and halves the scale. Scale is multiplied, not assigned, so placing the same model
        /// twice compounds it.
        /// </summary>
        internal void Place(GameObject model, Transform targetFrame,
            float fit = 1f) {
            Vector3 offset = (Rule == null ? Vector3.zero : Rule.Offset) * fit;
            Quaternion rotation = Rule == null ? Quaternion.identity
                : Quaternion.Euler(Rule.Rotation);
            if (Frame) {
                model.transform.position = targetFrame.TransformPoint(
                    Frame.InverseTransformPoint(Source.transform.position) +
                    offset);
                model.transform.rotation = targetFrame.rotation *
                    Quaternion.Inverse(Frame.rotation) *
                    Source.transform.rotation * rotation;
            } else {
                model.transform.localPosition = offset;
                model.transform.localRotation = rotation;
            }
            if (Rule != null) {
                model.transform.localScale = Vector3.Scale(
                    model.transform.localScale, Rule.Scale);
            }
            if (fit != 1f)
                model.transform.localScale =
                    model.transform.localScale * fit;
        }
    }

    internal static class VisualCapabilities {
        /// <summary>
        /// Matches a rule by item name and purpose and resolves its path under root; on any failure
        /// it returns null and rule stays null.
        /// </summary>
        internal static GameObject Registered(
            GameObject item, GameObject root, ModelPurpose purpose,
            out Compatibility.ModelRule rule) {
            rule = null;
            Compatibility.ModelRule found;
            if (!item || !root ||
                !Compatibility.Model(item.name, purpose, out found))
                return null;
            Transform result = root.transform.Find(found.Path);
            // Only a strict descendant of root is accepted, never root itself.
            if (!result || result == root.transform ||
                !result.IsChildOf(root.transform)) {
                return null;
            }
            rule = found;
            return result.gameObject;
        }

        /// <summary>
        /// Trophy helmets of mobs are decided only by whether MonsterHelmets finds a model.
        /// Otherwise, a registered node is enough for non-body gear, but chest, legs and cape also
        /// need a skinned rule.
        /// </summary>
        internal static bool Equipment(GameObject prefab, GearKind kind) {
            if (!prefab) return false;
            MobLook mob;
            if (MobLooks.TryGet(prefab.name, out mob) && mob.Helmet) {
                return MonsterHelmets.Model(prefab) != null;
            }
            Compatibility.ModelRule rule;
            GameObject registered = Registered(
                prefab, prefab, ModelPurpose.Equipped, out rule);
            bool bodyWorn = kind == GearKind.Chest ||
                kind == GearKind.Legs || kind == GearKind.Cape;
            if (registered && (!bodyWorn || rule.Skinned))
                return true;
            // Without a skinned registration, body gear qualifies through an armor material or a
            // direct child whose name starts with "attach_".
            if (bodyWorn) {
                if (prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared
                    ?.m_armorMaterial) {
                    return true;
                }
                foreach (Transform child in prefab.transform) {
                    if (child.name.StartsWith(
                        "attach_", StringComparison.Ordinal)) {
                        return true;
                    }
                }
                return false;
            }
            // Other gear needs a direct child named "attach" or "attach_skin".
            return prefab.transform.Find("attach") ||
                prefab.transform.Find("attach_skin");
        }

        /// <summary>
        /// Trophies count as listable only if they can be worn as helmets; all other prefabs use
        /// the Equipment test.
        /// </summary>
        internal static bool Listable(GameObject prefab, GearKind kind) {
            if (prefab && MobLooks.IsTrophy(prefab.name)) {
                return MonsterHelmets.Wearable(prefab);
            }
            return Equipment(prefab, kind);
        }

        internal static ModelPlan Dropped(GameObject prefab) {
            if (!prefab) return null;
            // Trophies may be useful transmogs, but their original prefab is
            // a whole pedestal-like diorama rather than a wearable accessory
            // node. Keep their trusted 2D icon and avoid inventing a crooked
            // world model out of that fixed scene.
            if (MobLooks.IsTrophy(prefab.name)) return null;
            Compatibility.ModelRule rule;
            GameObject registered = Registered(
                prefab, prefab, ModelPurpose.Dropped, out rule);
            // A registered drop node wins over the native attachment, and only it brings a Rule
            // with offset, rotation and scale.
            if (registered) {
                return new ModelPlan {
                    Source = registered, Frame = prefab.transform,
                    Rule = rule,
                    Description = "registered drop: " + rule.Path
                };
            }
            // The fallback plan has no Rule, so Place uses zero offset, no extra rotation and
            // unchanged rule scale.
            GameObject attach = ItemStand.GetAttachPrefab(prefab);
            return !attach ? null : new ModelPlan {
                Source = ItemStand.GetAttachGameObject(attach),
                Frame = prefab.transform,
                Description = "native attachment"
            };
        }

        /// <summary>
        /// The donor model comes from SpearModels. A rule is applied only when the registered
        /// thrown node under the secondary-attack projectile is that same donor object.
        /// </summary>
        internal static ModelPlan Thrown(GameObject prefab) {
            Transform frame;
            GameObject source = SpearModels.DonorModel(prefab, out frame);
            if (!source) return null;
            Compatibility.ModelRule exact = null;
            GameObject projectile = prefab.GetComponent<ItemDrop>()?
                .m_itemData?.m_shared?.m_secondaryAttack?.m_attackProjectile;
            Compatibility.ModelRule rule;
            if (Registered(prefab, projectile, ModelPurpose.Thrown,
                out rule) == source) {
                exact = rule;
            }
            // The description reports the registered path, or else whether a projectile frame or
            // the equipment fallback was used.
            return new ModelPlan {
                Source = source, Frame = frame, Rule = exact,
                Description = exact != null
                    ? "registered throw: " + exact.Path
                    : frame ? "projectile model" : "equipment fallback"
            };
        }

        /// <summary>
        /// Returns null when the prefab, its item data or its icon array is missing, or when the
        /// variant index is out of range.
        /// </summary>
        internal static Sprite Icon(GameObject prefab, int variant) {
            Sprite[] icons = prefab
                ? prefab.GetComponent<ItemDrop>()?.m_itemData?
                    .m_shared?.m_icons
                : null;
            return icons == null || variant < 0 ||
                variant >= icons.Length ? null : icons[variant];
        }
    }
}
