// Stand-in for Valheim (assembly_valheim), written for JallaFen: Terminal (console commands, binds, output), Console (F5) and Chat. Not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GUIFramework;
using TMPro;
using UnityEngine;

public abstract class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(' ');
        }

        public int Length
        {
            get { return Args.Length; }
        }

        public string this[int i]
        {
            get { return Args[i]; }
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsSecret;

        private readonly ConsoleEvent action;

        // Registers itself in Terminal.commands under its lower-case name.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            // This stub keeps only the name, description, action and the cheat and secret flags,
            // and drops isNetwork, onlyServer, allowInDevBuild, the options fetcher,
            // alwaysRefreshTabOptions, remoteCommand and onlyAdmin, whereas the game's command
            // stores them.
            Command = command.ToLower();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsSecret = isSecret;
            commands[Command] = this;
        }

        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            // In this stub only the cheat flag counts and skipAllowedCheck is ignored. The game's
            // check also needs the command to be allowed in the context (unless skipAllowedCheck
            // is set), a network for network commands and a server for server-only ones.
            return !IsCheat || context.IsCheatsEnabled();
        }

        public void RunAction(ConsoleEventArgs args)
        {
            action?.Invoke(args);
        }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    protected static Dictionary<KeyCode, List<string>> m_binds = new Dictionary<KeyCode, List<string>>();
    protected static bool m_cheat;
    private static bool m_terminalInitialized;

    public RectTransform m_chatWindow;
    public GuiInputField m_input;
    public TMP_Text m_output;

    protected readonly List<string> m_chatBuffer = new List<string>();
    protected const int m_maxBufferLength = 300;

    protected virtual void Awake()
    {
        InitTerminal();
        if (!m_chatWindow)
        {
            GuiParts.EnsureCanvas(gameObject);
            m_chatWindow = GuiParts.Rect(GetType().Name + "Window", transform, new Vector2(0f, 300f), new Vector2(1000f, 400f));
            GuiParts.Panel(m_chatWindow, new Vector2(1000f, 400f));
            m_output = GuiParts.Text("Output", m_chatWindow, "", new Vector2(0f, 20f), new Vector2(960f, 340f), 14f);
            RectTransform input = GuiParts.Rect("Input", m_chatWindow, new Vector2(0f, -175f), new Vector2(960f, 30f));
            m_input = input.gameObject.AddComponent<GuiInputField>();
            m_input.textComponent = GuiParts.Text("Text", input, "", Vector2.zero, new Vector2(950f, 28f));
        }
    }

    protected virtual void Update()
    {
    }

    // The game's own commands; each command registers itself.
    public static void InitTerminal()
    {
        if (m_terminalInitialized)
        {
            return;
        }
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows a list of console commands (optional: help 2 for second page)", delegate(ConsoleEventArgs args)
        {
            // In this stub every valid, non-secret command goes into one list and a page argument
            // such as "help 2" is ignored, unlike the game's help, which splits its output into
            // pages.
            List<string> lines = new List<string>();
            foreach (ConsoleCommand command in commands.Values)
            {
                if (!command.IsSecret && command.IsValid(args.Context))
                {
                    lines.Add(command.Command + " - " + command.Description);
                }
            }
            lines.Sort(StringComparer.Ordinal);
            foreach (string line in lines)
            {
                args.Context.AddString(line);
            }
        });
        new ConsoleCommand("devcommands", "enables cheats", delegate(ConsoleEventArgs args)
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
            args.Context.AddString("WARNING: using any dev commands is not recommended and is done at your own risk.");
        });
        new ConsoleCommand("bind", "[keycode] [command and parameters] bind a key to a console command. Note: may cause conflicts with game controls", delegate(ConsoleEventArgs args)
        {
            if (args.Length < 3)
            {
                args.Context.AddString("Usage: bind [keycode] [command and parameters]");
                return;
            }
            if (!Enum.TryParse(args[1], true, out KeyCode key))
            {
                args.Context.AddString("Failed to parse keycode " + args[1]);
                return;
            }
            if (!m_binds.TryGetValue(key, out List<string> bound))
            {
                bound = new List<string>();
                m_binds[key] = bound;
            }
            bound.Add(args.FullLine.Substring(args[0].Length + args[1].Length + 2));
        });
        new ConsoleCommand("unbind", "[keycode] clears all binds connected to keycode", delegate(ConsoleEventArgs args)
        {
            if (args.Length >= 2 && Enum.TryParse(args[1], true, out KeyCode key))
            {
                m_binds.Remove(key);
            }
        });
    }

    public bool IsCheatsEnabled()
    {
        return m_cheat;
    }

    // The line goes to the window's output and, in this stand-in, to standard output after "> ".
    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxBufferLength)
        {
            m_chatBuffer.RemoveAt(0);
        }
        if (m_output)
        {
            m_output.text = string.Join("\n", m_chatBuffer);
        }
        System.Console.Out.WriteLine("> " + text);
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] words = text.Split(' ');
        if (commands.TryGetValue(words[0].ToLower(), out ConsoleCommand command))
        {
            if (command.IsValid(this, skipAllowedCheck))
            {
                command.RunAction(new ConsoleEventArgs(text, this));
            }
            else if (!silentFail)
            {
                AddString("'" + words[0] + "' is not valid in the current context.");
            }
        }
        else if (!silentFail)
        {
            AddString("'" + words[0] + "' is not a recognized command. Type 'help' to see a list of valid commands.");
        }
    }
}

public class Console : Terminal
{
    private static Console m_instance;

    public static Console instance
    {
        get { return m_instance; }
    }

    protected override void Awake()
    {
        base.Awake();
        m_instance = this;
        m_chatWindow.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    protected override void Update()
    {
        base.Update();
        if (ZInput.GetKeyDown(KeyCode.F5) || (IsVisible() && ZInput.GetKeyDown(KeyCode.Escape)))
        {
            m_chatWindow.gameObject.SetActive(!m_chatWindow.gameObject.activeSelf);
        }
    }

    public static bool IsVisible()
    {
        return m_instance && m_instance.m_chatWindow.gameObject.activeInHierarchy;
    }
}

public class Chat : Terminal
{
    private static Chat m_instance;

    public static Chat instance
    {
        get { return m_instance; }
    }

    protected override void Awake()
    {
        base.Awake();
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public bool HasFocus()
    {
        return m_chatWindow && m_chatWindow.gameObject.activeInHierarchy && m_input && m_input.isFocused;
    }

    // Runs the console binds of the keys pressed this frame, unless something is being typed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        base.Update();
        if (HasFocus() || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible())
        {
            return;
        }
        foreach (KeyValuePair<KeyCode, List<string>> bind in new List<KeyValuePair<KeyCode, List<string>>>(m_binds))
        {
            if (!ZInput.GetKeyDown(bind.Key))
            {
                continue;
            }
            foreach (string command in bind.Value.ToArray())
            {
                TryRunCommand(command, true, true);
            }
        }
    }
}
