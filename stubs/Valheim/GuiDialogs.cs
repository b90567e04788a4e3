// Stand-in for Valheim (assembly_valheim), written for JallaFen: the inventory's split and variant dialogs. Not the game's code.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SplitDialog : MonoBehaviour
{
    [SerializeField]
    private Transform m_panel;

    public Slider m_splitSlider;
    public TMP_Text m_splitAmount;
    public Image m_splitIcon;
    public TMP_Text m_splitIconName;
    public Button m_splitOkButton;
    public Button m_splitCancelButton;

    // The dialog's own plain UI, hidden until the inventory shows it.
    internal static SplitDialog Build(Transform parent)
    {
        RectTransform root = GuiParts.Stretch("SplitDialog", parent);
        SplitDialog dialog = root.gameObject.AddComponent<SplitDialog>();
        Image panel = GuiParts.Panel(root, new Vector2(360f, 220f));
        dialog.m_panel = panel.transform;
        dialog.m_splitIcon = GuiParts.Image("icon", panel.transform, new Vector2(0f, 60f), new Vector2(64f, 64f));
        dialog.m_splitIconName = GuiParts.Text("name", panel.transform, "", new Vector2(0f, 10f), new Vector2(320f, 24f));
        RectTransform sliderRect = GuiParts.Rect("Slider", panel.transform, new Vector2(0f, -25f), new Vector2(300f, 20f));
        dialog.m_splitSlider = sliderRect.gameObject.AddComponent<Slider>();
        dialog.m_splitSlider.wholeNumbers = true;
        dialog.m_splitAmount = GuiParts.Text("amount", panel.transform, "", new Vector2(0f, -50f), new Vector2(200f, 24f));
        dialog.m_splitOkButton = GuiParts.Button("SplitOk", panel.transform, "Split", new Vector2(-80f, -85f), new Vector2(140f, 36f), null);
        dialog.m_splitCancelButton = GuiParts.Button("SplitCancel", panel.transform, "Cancel", new Vector2(80f, -85f), new Vector2(140f, 36f), null);
        root.gameObject.SetActive(false);
        return dialog;
    }
}

public class VariantDialog : MonoBehaviour
{
    public void OnClose()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Builds only an empty panel, with no variants to pick. The game's dialog lists an item's
    /// variants for the player to choose from.
    /// </summary>
    internal static VariantDialog Build(Transform parent)
    {
        RectTransform root = GuiParts.Stretch("VariantDialog", parent);
        VariantDialog dialog = root.gameObject.AddComponent<VariantDialog>();
        GuiParts.Panel(root, new Vector2(420f, 300f));
        root.gameObject.SetActive(false);
        return dialog;
    }
}
