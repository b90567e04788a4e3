// Stand-in for Valheim (assembly_valheim), written for JallaFen: UITooltip, UIGroupHandler, UIGamePad, ButtonTextColor and GuiBar. Not the game's code.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;
    public string m_text = "";
    public string m_topic = "";
    public GameObject m_gamepadFocusObject;

    private static UITooltip m_current;
    private static GameObject m_tooltip;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default(Vector2))
    {
        if (topic == m_topic && text == m_text && anchor == m_anchor && fixedPosition == m_fixedPosition)
        {
            return;
        }
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
        if (m_current == this && m_tooltip)
        {
            UpdateTextElements();
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        ShowTooltip();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_current == this)
        {
            HideTooltip();
        }
    }

    private void LateUpdate()
    {
        if (m_current == this && !m_tooltip)
        {
            m_current = null;
        }
        // With a pad, the tooltip follows the object that marks gamepad focus.
        if (ZInput.IsExclusiveGamepadActive() && m_gamepadFocusObject)
        {
            if (m_gamepadFocusObject.activeInHierarchy && m_current != this)
            {
                ShowTooltip();
            }
            else if (!m_gamepadFocusObject.activeInHierarchy && m_current == this)
            {
                HideTooltip();
            }
        }
    }

    private void OnDisable()
    {
        if (m_current == this)
        {
            HideTooltip();
        }
    }

    private void ShowTooltip()
    {
        if (!m_tooltipPrefab || (string.IsNullOrEmpty(m_topic) && string.IsNullOrEmpty(m_text)))
        {
            return;
        }
        HideTooltip();
        Canvas canvas = GetComponentInParent<Canvas>();
        Transform parent = canvas ? canvas.rootCanvas.transform : transform.root;
        m_tooltip = Instantiate(m_tooltipPrefab, parent, false);
        m_tooltip.SetActive(true);
        m_current = this;
        UpdateTextElements();
        Vector3 position = m_fixedPosition != Vector2.zero ? (Vector3)m_fixedPosition
            : m_anchor ? m_anchor.position : ZInput.mousePosition;
        m_tooltip.transform.position = position;
    }

    private void UpdateTextElements()
    {
        Transform topic = m_tooltip.transform.Find("Bkg/Topic");
        Transform text = m_tooltip.transform.Find("Bkg/Text");
        if (topic)
        {
            topic.GetComponent<TMP_Text>().text = Localization.instance.Localize(m_topic);
        }
        if (text)
        {
            text.GetComponent<TMP_Text>().text = Localization.instance.Localize(m_text);
        }
    }

    public static void HideTooltip()
    {
        if (m_tooltip)
        {
            Destroy(m_tooltip);
        }
        m_tooltip = null;
        m_current = null;
    }
}

// A group of UI controls; the enabled groups with the highest priority take the gamepad.
public class UIGroupHandler : MonoBehaviour
{
    public int m_groupPriority;

    private bool m_userActive = true;
    private static readonly List<UIGroupHandler> m_groups = new List<UIGroupHandler>();

    public bool IsActive
    {
        get
        {
            if (!m_userActive || !isActiveAndEnabled)
            {
                return false;
            }
            foreach (UIGroupHandler group in m_groups)
            {
                if (group && group != this && group.m_userActive && group.isActiveAndEnabled && group.m_groupPriority > m_groupPriority)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public void SetActive(bool active)
    {
        m_userActive = active;
    }

    private void OnEnable()
    {
        m_groups.Add(this);
    }

    private void OnDisable()
    {
        m_groups.Remove(this);
    }

    private void OnDestroy()
    {
        m_groups.Remove(this);
    }
}

// Presses its button from a pad input and shows the pad hint while a pad is used.
public class UIGamePad : MonoBehaviour
{
    public string m_zinputKey;
    public GameObject m_hint;

    private void Update()
    {
        if (m_hint)
        {
            m_hint.SetActive(ZInput.IsExclusiveGamepadActive());
        }
        Button button = GetComponent<Button>();
        UIGroupHandler group = GetComponentInParent<UIGroupHandler>();
        if (string.IsNullOrEmpty(m_zinputKey) || !button || !button.IsInteractable() || (group && !group.IsActive))
        {
            return;
        }
        if (ZInput.GetButtonDown(m_zinputKey))
        {
            ZInput.ResetButtonStatus(m_zinputKey);
            button.onClick.Invoke();
        }
    }
}

// Greys a button's text while the button can't be pressed.
public class ButtonTextColor : MonoBehaviour
{
    public Color m_disabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);

    private Color m_defaultColor = Color.white;
    private Button m_button;
    private TMP_Text m_text;

    private void Awake()
    {
        m_button = GetComponent<Button>();
        m_text = GetComponentInChildren<TMP_Text>(true);
        if (m_text)
        {
            m_defaultColor = m_text.color;
        }
    }

    private void Update()
    {
        if (m_button && m_text)
        {
            m_text.color = m_button.interactable ? m_defaultColor : m_disabledColor;
        }
    }
}

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;

    private float m_width = -1f;

    public void SetValue(float value)
    {
        if (!m_bar)
        {
            return;
        }
        if (m_width < 0f)
        {
            m_width = m_bar.sizeDelta.x;
        }
        // The bar jumps straight to the new width here, while Valheim's GuiBar eases toward it
        // over time.
        m_bar.sizeDelta = new Vector2(m_width * Mathf.Clamp01(value), m_bar.sizeDelta.y);
    }
}
