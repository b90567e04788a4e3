// Stand-in for Valheim (assembly_valheim), written for JallaFen: builds the plain UI objects that stand in for the game's UI prefabs. Not the game's code.
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

internal static class GuiParts
{
    private static Sprite s_blank;

    // Missing art: one blank sprite for every panel, slot and button.
    internal static Sprite Blank
    {
        get
        {
            if (!s_blank)
            {
                s_blank = Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
                s_blank.name = "Blank";
            }
            return s_blank;
        }
    }

    // A UI object with no canvas above it becomes a screen-space canvas of its own.
    internal static void EnsureCanvas(GameObject go)
    {
        if (go.GetComponentInParent<Canvas>())
        {
            return;
        }
        if (!(go.transform is RectTransform))
        {
            go.AddComponent<RectTransform>();
        }
        go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
    }

    // Centred on the parent, at the given offset.
    internal static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    // Filling the parent.
    internal static RectTransform Stretch(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = Vector2.zero;
        return rect;
    }

    internal static Image Image(string name, Transform parent, Vector2 position, Vector2 size)
    {
        Image image = Rect(name, parent, position, size).gameObject.AddComponent<Image>();
        image.sprite = Blank;
        image.type = UnityEngine.UI.Image.Type.Sliced;
        return image;
    }

    internal static Image Panel(Transform parent, Vector2 size)
    {
        Image image = Image("Bkg", parent, Vector2.zero, size);
        image.color = new Color(0.13f, 0.105f, 0.075f, 0.98f);
        return image;
    }

    internal static TMP_Text Text(string name, Transform parent, string text, Vector2 position, Vector2 size, float fontSize = 16f)
    {
        TMP_Text label = Rect(name, parent, position, size).gameObject.AddComponent<TextMeshProUGUI>();
        label.fontSize = fontSize;
        label.text = text;
        label.raycastTarget = false;
        return label;
    }

    internal static Button Button(string name, Transform parent, string label, Vector2 position, Vector2 size, UnityAction onClick)
    {
        Image image = Image(name, parent, position, size);
        image.color = new Color(0.32f, 0.27f, 0.17f);
        Button button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        TMP_Text text = Text("Text", image.transform, label, Vector2.zero, size);
        text.color = new Color(1f, 0.631f, 0.235f);
        text.alignment = TextAlignmentOptions.Center;
        if (onClick != null)
        {
            button.onClick.AddListener(onClick);
        }
        return button;
    }

    // Holds prefabs: inactive, so their behaviours stay idle, while clones of them start active.
    internal static Transform PrefabHolder(Transform parent)
    {
        RectTransform holder = Rect("Prefabs", parent, Vector2.zero, Vector2.zero);
        holder.gameObject.SetActive(false);
        return holder;
    }
}
