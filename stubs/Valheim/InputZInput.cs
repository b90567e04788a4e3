// Stand-in for Valheim (assembly_valheim), written for JallaFen: ZInput, the game's named buttons over Unity's keys. Not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    private sealed class ButtonDef
    {
        public string m_name;
        public KeyCode m_key;
        public bool m_down;
        public bool m_held;
    }

    // Runs ZInput's per-frame update, as the game's own loop does.
    private sealed class Updater : MonoBehaviour
    {
        private void Update()
        {
            ZInput.Update(Time.unscaledDeltaTime);
        }
    }

    private static ZInput m_instance;
    private static readonly List<KeyValuePair<string, int>> m_pending = new List<KeyValuePair<string, int>>();

    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();
    private int m_updatedFrame = -1;
    private Updater m_updater;

    // Host-side: exclusive gamepad mode.
    public static bool Gamepad { get; set; }

    public static ZInput instance
    {
        get { return m_instance; }
    }

    public static Vector2 pointerPosition
    {
        get { return Input.mousePosition; }
    }

    public static Vector3 mousePosition
    {
        get { return Input.mousePosition; }
    }

    public static void Initialize()
    {
        if (m_instance != null && m_instance.m_updater)
        {
            return;
        }
        m_instance = new ZInput();
        m_pending.Clear();
        GameObject go = new GameObject("ZInput");
        UnityEngine.Object.DontDestroyOnLoad(go);
        m_instance.m_updater = go.AddComponent<Updater>();
    }

    private ZInput()
    {
        Add("Inventory", KeyCode.Tab);
        Add("Use", KeyCode.E);
        Add("JoyButtonA", KeyCode.JoystickButton0);
        Add("JoyButtonB", KeyCode.JoystickButton1);
        Add("JoyButtonX", KeyCode.JoystickButton2);
        Add("JoyButtonY", KeyCode.JoystickButton3);
        Add("JoyLBumper", KeyCode.JoystickButton4);
        Add("JoyRBumper", KeyCode.JoystickButton5);
        Add("JoyTabLeft", KeyCode.JoystickButton4);
        Add("JoyTabRight", KeyCode.JoystickButton5);
        Add("JoyBack", KeyCode.JoystickButton6);
        Add("JoyMap", KeyCode.JoystickButton6);
        Add("JoyChat", KeyCode.JoystickButton6);
        Add("JoyStart", KeyCode.JoystickButton7);
        Add("JoyMenu", KeyCode.JoystickButton7);
        Add("JoyToggleHUD", KeyCode.JoystickButton7);
        Add("JoyLStick", KeyCode.JoystickButton8);
        Add("JoyCrouch", KeyCode.JoystickButton8);
        Add("JoyRun", KeyCode.JoystickButton8);
        Add("JoyPrevSnap", KeyCode.JoystickButton8);
        Add("JoyAutoPickup", KeyCode.JoystickButton8);
        Add("JoyRStick", KeyCode.JoystickButton9);
        Add("JoyHide", KeyCode.JoystickButton9);
        Add("JoyRadial", KeyCode.JoystickButton9);
        Add("JoyNextSnap", KeyCode.JoystickButton9);
        Add("JoyAltPlace", KeyCode.JoystickButton9);
        foreach (string name in new[]
        {
            "JoyLTrigger", "JoyRTrigger", "JoyAltKeys", "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight",
            "JoyLStickUp", "JoyLStickDown", "JoyLStickLeft", "JoyLStickRight",
        })
        {
            // These pad inputs have no key here, so only Press sets them, unlike the game, where
            // they follow the pad's triggers, sticks and D-pad.
            Add(name, KeyCode.None);
        }
    }

    private void Add(string name, KeyCode key)
    {
        m_buttons[name] = new ButtonDef { m_name = name, m_key = key };
    }

    // Host-side: the named button (and every button on the same physical key) is down during the next Host.Step only.
    public static void Press(string buttonName)
    {
        Initialize();
        if (buttonName == null || !m_instance.m_buttons.ContainsKey(buttonName))
        {
            throw new ArgumentException("Unknown input name: " + buttonName, nameof(buttonName));
        }
        // Between two steps Time.frameCount already names the coming frame.
        m_pending.Add(new KeyValuePair<string, int>(buttonName, Time.frameCount));
    }

    public static void Update(float dt)
    {
        if (m_instance != null)
        {
            m_instance.InternalUpdate(dt);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InternalUpdate(float dt)
    {
        Refresh();
        // A pad button pressed makes the pad the input in use.
        foreach (ButtonDef button in m_buttons.Values)
        {
            if (button.m_down && button.m_name.StartsWith("Joy", StringComparison.Ordinal))
            {
                Gamepad = true;
            }
        }
    }

    // Takes this frame's button states once per frame, whoever asks first; a press made since is added at once.
    private void Refresh()
    {
        int frame = Time.frameCount;
        if (m_updatedFrame != frame)
        {
            m_updatedFrame = frame;
            foreach (ButtonDef button in m_buttons.Values)
            {
                button.m_down = button.m_key != KeyCode.None && Input.GetKeyDown(button.m_key);
                button.m_held = button.m_down || (button.m_key != KeyCode.None && Input.GetKey(button.m_key));
            }
        }
        for (int i = 0; i < m_pending.Count; i++)
        {
            if (m_pending[i].Value > frame)
            {
                continue;
            }
            if (m_pending[i].Value == frame)
            {
                ButtonDef pressed = m_buttons[m_pending[i].Key];
                foreach (ButtonDef button in m_buttons.Values)
                {
                    if (button == pressed || (pressed.m_key != KeyCode.None && button.m_key == pressed.m_key))
                    {
                        button.m_down = true;
                        button.m_held = true;
                    }
                }
            }
            m_pending.RemoveAt(i);
            i--;
        }
    }

    private static ButtonDef Button(string name)
    {
        if (m_instance == null || name == null)
        {
            return null;
        }
        m_instance.Refresh();
        m_instance.m_buttons.TryGetValue(name, out ButtonDef button);
        return button;
    }

    public static bool GetButtonDown(string name)
    {
        ButtonDef button = Button(name);
        return button != null && button.m_down;
    }

    public static bool GetButton(string name)
    {
        ButtonDef button = Button(name);
        return button != null && button.m_held;
    }

    public static void ResetButtonStatus(string name)
    {
        ButtonDef button = Button(name);
        if (button != null)
        {
            button.m_down = false;
            button.m_held = false;
        }
    }

    public static void ResetAllButtonStates()
    {
        if (m_instance == null)
        {
            return;
        }
        m_instance.Refresh();
        foreach (ButtonDef button in m_instance.m_buttons.Values)
        {
            button.m_down = false;
            button.m_held = false;
        }
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return Input.GetKeyDown(key);
    }

    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        return Input.GetKey(key);
    }

    public static bool IsGamepadActive()
    {
        return Gamepad;
    }

    public static bool IsExclusiveGamepadActive()
    {
        return Gamepad;
    }

    // The key or pad button the input is bound to, as shown in hints.
    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false)
    {
        if (name != null && m_buttons.TryGetValue(name, out ButtonDef button))
        {
            if (name.StartsWith("Joy", StringComparison.Ordinal))
            {
                return PadLabel(button.m_key, name);
            }
            return button.m_key.ToString();
        }
        return emptyStringOnMissing ? "" : name;
    }

    private static string PadLabel(KeyCode key, string name)
    {
        switch (key)
        {
            case KeyCode.JoystickButton0: return "A";
            case KeyCode.JoystickButton1: return "B";
            case KeyCode.JoystickButton2: return "X";
            case KeyCode.JoystickButton3: return "Y";
            case KeyCode.JoystickButton4: return "LB";
            case KeyCode.JoystickButton5: return "RB";
            case KeyCode.JoystickButton6: return "Back";
            case KeyCode.JoystickButton7: return "Start";
            case KeyCode.JoystickButton8: return "LS";
            case KeyCode.JoystickButton9: return "RS";
            default: return name.Substring(3);
        }
    }
}
