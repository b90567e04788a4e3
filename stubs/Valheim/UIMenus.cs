// Stand-in for Valheim (assembly_valheim), written for JallaFen: Game, FejdStartup and the windows the inventory checks (Menu, Minimap, StoreGui, TextInput, UnifiedPopup, TextViewer). Not the game's code.
using UnityEngine;
using UnityEngine.UI;

public class Game : MonoBehaviour
{
    private static Game m_instance;

    public GameObject m_playerPrefab;

    public static Game instance
    {
        get { return m_instance; }
    }

    /// <summary>
    /// The game's Game builds the world and spawns the player when it starts. This stub does none
    /// of that: it only registers the instance, initializes input and adds an event system when the
    /// scene has none.
    /// </summary>
    private void Awake()
    {
        m_instance = this;
        ZInput.Initialize();
        // The scene's UI event system, which keeps the selected object.
        if (!UnityEngine.EventSystems.EventSystem.current)
        {
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        }
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }
}

public class FejdStartup : MonoBehaviour
{
    private static FejdStartup m_instance;

    private GameObject m_playerInstance;

    public static FejdStartup instance
    {
        get { return m_instance; }
    }

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    /// <summary>
    /// Nothing in this stub ever sets m_playerInstance, so this always returns null. In the game,
    /// the start screen fills that field when it spawns the character preview.
    /// </summary>
    public Player GetPreviewPlayer()
    {
        return m_playerInstance ? m_playerInstance.GetComponent<Player>() : null;
    }
}

// The pause menu; its settings prefab holds the game's toggles.
public class Menu : MonoBehaviour
{
    private static Menu m_instance;

    public Transform m_root;
    public GameObject m_settingsPrefab;

    public static Menu instance
    {
        get { return m_instance; }
    }

    private void Awake()
    {
        m_instance = this;
        if (!m_root)
        {
            GuiParts.EnsureCanvas(gameObject);
            m_root = GuiParts.Stretch("Menu", transform);
            GuiParts.Panel(m_root, new Vector2(400f, 500f));
            m_root.gameObject.SetActive(false);
        }
        // When no settings prefab is assigned, this stub builds a plain panel holding a single
        // toggle with its checkmark and label. In the game, the prefab is the full settings
        // window.
        if (!m_settingsPrefab)
        {
            Transform prefabs = GuiParts.PrefabHolder(transform);
            RectTransform settings = GuiParts.Rect("Settings", prefabs, Vector2.zero, new Vector2(800f, 600f));
            GuiParts.Panel(settings, new Vector2(800f, 600f));
            Image box = GuiParts.Image("Toggle", settings, new Vector2(0f, 200f), new Vector2(28f, 28f));
            Toggle toggle = box.gameObject.AddComponent<Toggle>();
            Image mark = GuiParts.Image("Checkmark", box.transform, Vector2.zero, new Vector2(22f, 22f));
            mark.color = new Color(1f, 0.83f, 0.45f);
            toggle.targetGraphic = box;
            toggle.graphic = mark;
            GuiParts.Text("Label", settings, "Toggle", new Vector2(120f, 200f), new Vector2(200f, 28f));
            m_settingsPrefab = settings.gameObject;
        }
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public static bool IsVisible()
    {
        return m_instance && m_instance.m_root.gameObject.activeSelf;
    }
}

public class Minimap : MonoBehaviour
{
    private static Minimap m_instance;

    public GameObject m_largeRoot;

    private void Awake()
    {
        m_instance = this;
        if (!m_largeRoot)
        {
            GuiParts.EnsureCanvas(gameObject);
            m_largeRoot = GuiParts.Stretch("large", transform).gameObject;
            m_largeRoot.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public static bool IsOpen()
    {
        return m_instance && m_instance.m_largeRoot.activeSelf;
    }
}

public class StoreGui : MonoBehaviour
{
    private static StoreGui m_instance;

    public GameObject m_rootPanel;

    private void Awake()
    {
        m_instance = this;
        if (!m_rootPanel)
        {
            GuiParts.EnsureCanvas(gameObject);
            m_rootPanel = GuiParts.Stretch("Store", transform).gameObject;
            m_rootPanel.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public static bool IsVisible()
    {
        return m_instance && m_instance.m_rootPanel.activeSelf;
    }
}

public class TextInput : MonoBehaviour
{
    private static TextInput m_instance;

    public GameObject m_panel;

    private void Awake()
    {
        m_instance = this;
        if (!m_panel)
        {
            GuiParts.EnsureCanvas(gameObject);
            m_panel = GuiParts.Stretch("TextInput", transform).gameObject;
            m_panel.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public static bool IsVisible()
    {
        return m_instance && m_instance.m_panel.activeSelf;
    }
}

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;

    [SerializeField]
    private GameObject popupUIParent;

    private void Awake()
    {
        instance = this;
        if (!popupUIParent)
        {
            GuiParts.EnsureCanvas(gameObject);
            popupUIParent = GuiParts.Stretch("Popup", transform).gameObject;
            popupUIParent.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        return instance && instance.popupUIParent.activeInHierarchy;
    }
}

public class TextViewer : MonoBehaviour
{
    private static TextViewer m_instance;

    public GameObject m_root;

    public static TextViewer instance
    {
        get { return m_instance; }
    }

    private void Awake()
    {
        m_instance = this;
        if (!m_root)
        {
            GuiParts.EnsureCanvas(gameObject);
            RectTransform root = GuiParts.Stretch("TextViewer", transform);
            GuiParts.Panel(root, new Vector2(800f, 600f));
            m_root = root.gameObject;
            m_root.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public bool IsVisible()
    {
        return m_root.activeSelf;
    }
}
