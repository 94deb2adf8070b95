// Stand-in for the game's Terminal, Chat and Console, written from the plug-in's calls. Console commands are
// registered by constructing a Terminal.ConsoleCommand; a typed console line runs one, and so does a chat line
// starting with "/". Every line a terminal shows is printed and kept (m_chatBuffer).

using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly ConsoleEvent m_action;

        /// <summary>Registers the command under its name.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public readonly List<string> m_chatBuffer = new List<string>();

    protected virtual string Label => "Console";

    /// <summary>Shows a line: printed and kept.</summary>
    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine("[" + Label + "] " + text);
    }

    /// <summary>Runs the line's command (its first word); false when there is none of that name.</summary>
    public bool TryRunCommand(string line)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(line.Trim(), this);
        if (args.Length == 0 || !commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command)) return false;
        command.RunAction(args);
        return true;
    }
}

public class Chat : Terminal
{
    public static Chat instance;

    /// <summary>Seconds since the chat last showed a line.</summary>
    public float m_hideTimer = 10f;
    public bool m_hasFocus;

    protected override string Label => "Chat";

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        m_hideTimer += Time.deltaTime;
    }

    public bool HasFocus() => m_hasFocus;

    public override void AddString(string text)
    {
        base.AddString(text);
        m_hideTimer = 0f;
    }

    /// <summary>Says a line: "/command args" runs the console command, anything else is shown as the player's.</summary>
    public void SendText(string text)
    {
        if (text.StartsWith("/"))
        {
            if (!TryRunCommand(text.Substring(1))) AddString("Unknown command: " + text);
            return;
        }
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
        AddString(name + ": " + text);
    }
}

public class Console : Terminal
{
    public static Console instance;

    public bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.F5)) m_visible = !m_visible;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>A typed line: echoed, then run as a command.</summary>
    public void InputText(string line)
    {
        AddString("> " + line);
        if (!TryRunCommand(line)) AddString("Unknown command: " + line);
    }
}
