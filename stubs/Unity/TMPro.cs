// Stand-in for TextMesh Pro (TMPro), written for JallaFen: TMP_Text, TextMeshProUGUI and TMP_InputField keeping their values and firing their events. Not TextMesh Pro's code.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514,
        Right = 516
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Page = 5
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0
    }

    public class TMP_Asset : ScriptableObject
    {
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public Material material;
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
    }

    public class TMP_Settings : ScriptableObject
    {
        private static TMP_FontAsset defaultFont;

        // The project's default font: one shared placeholder asset here.
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (!defaultFont) defaultFont = new TMP_FontAsset { name = "LiberationSans SDF" };
                return defaultFont;
            }
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected TMP_SpriteAsset m_spriteAsset;

        public virtual string text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }

        public TMP_FontAsset font
        {
            get { return m_fontAsset; }
            set { m_fontAsset = value; }
        }

        public virtual Material fontSharedMaterial
        {
            get { return m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset != null ? m_fontAsset.material : null; }
            set { m_sharedMaterial = value; }
        }

        public float fontSize
        {
            get { return m_fontSize; }
            set { m_fontSize = value; }
        }

        public FontStyles fontStyle
        {
            get { return m_fontStyle; }
            set { m_fontStyle = value; }
        }

        public TextAlignmentOptions alignment
        {
            get { return m_textAlignment; }
            set { m_textAlignment = value; }
        }

        public TextWrappingModes textWrappingMode
        {
            get { return m_TextWrappingMode; }
            set { m_TextWrappingMode = value; }
        }

        public TextOverflowModes overflowMode
        {
            get { return m_overflowMode; }
            set { m_overflowMode = value; }
        }

        public bool richText
        {
            get { return m_isRichText; }
            set { m_isRichText = value; }
        }

        public TMP_SpriteAsset spriteAsset
        {
            get { return m_spriteAsset; }
            set { m_spriteAsset = value; }
        }

        public float alpha
        {
            get { return color.a; }
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        // A plain measure: each visible character is half the font size wide, each line 1.2 font sizes high.
        public Vector2 GetPreferredValues(string text)
        {
            string shown = text ?? "";
            // Each sprite tag is measured as one ordinary character here, while TextMesh Pro sizes
            // inline sprites from the sprite asset's glyph metrics.
            if (m_isRichText) shown = System.Text.RegularExpressions.Regex.Replace(shown, "<sprite[^>]*>", "\u25A0");
            if (m_isRichText) shown = System.Text.RegularExpressions.Regex.Replace(shown, "<[^>]*>", "");
            string[] lines = shown.Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * m_fontSize * 0.5f, lines.Length * m_fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    // Focus and typing are driven by calls (ActivateInputField, Select, text); there is no keyboard here.
    public class TMP_InputField : Selectable
    {
        public enum LineType
        {
            SingleLine = 0
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [SerializeField] protected RectTransform m_TextViewport;
        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] private LineType m_LineType = LineType.SingleLine;
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private bool m_RichText = true;
        [SerializeField] protected string m_Text = "";
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private bool m_RestoreOriginalTextOnEscape = true;
        [NonSerialized] private bool m_AllowInput;
        [NonSerialized] private bool m_WasCanceled;

        public RectTransform textViewport { get { return m_TextViewport; } set { m_TextViewport = value; } }

        public TMP_Text textComponent
        {
            get { return m_TextComponent; }
            set
            {
                m_TextComponent = value;
                UpdateLabel();
            }
        }

        public Graphic placeholder
        {
            get { return m_Placeholder; }
            set
            {
                m_Placeholder = value;
                UpdateLabel();
            }
        }

        public LineType lineType { get { return m_LineType; } set { m_LineType = value; } }
        public bool richText { get { return m_RichText; } set { m_RichText = value; } }
        public bool restoreOriginalTextOnEscape { get { return m_RestoreOriginalTextOnEscape; } set { m_RestoreOriginalTextOnEscape = value; } }
        public SubmitEvent onEndEdit { get { return m_OnEndEdit; } }
        public OnChangeEvent onValueChanged { get { return m_OnValueChanged; } }

        public int characterLimit
        {
            get { return m_CharacterLimit; }
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) SetText(m_Text, true);
            }
        }

        public bool isFocused
        {
            get { return m_AllowInput; }
        }

        // Only the Escape key cancels an edit, and there is no keyboard here.
        public bool wasCanceled
        {
            get { return m_WasCanceled; }
        }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        protected virtual void SetText(string value, bool sendCallback = true)
        {
            string input = value ?? "";
            if (m_LineType == LineType.SingleLine) input = input.Replace("\0", string.Empty).Replace("\n", "").Replace("\r", "");
            if (m_CharacterLimit > 0 && input.Length > m_CharacterLimit) input = input.Substring(0, m_CharacterLimit);
            if (input == m_Text) return;
            m_Text = input;
            UpdateLabel();
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }

        private void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        public void ActivateInputField()
        {
            if (m_TextComponent == null || !isActiveAndEnabled || m_AllowInput) return;
            m_AllowInput = true;
            m_WasCanceled = false;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        protected override void OnDisable()
        {
            m_AllowInput = false;
            base.OnDisable();
        }
    }
}
