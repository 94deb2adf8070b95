// The host's part: the game's own start-up, frame loop and the player's hands and eyes, for the stand-in game.
// dotnet run --project example -- [--data DIR] [--name NAME] [--host PORT | --server PORT | --connect PORT]
// Standard input: a plain line goes to the game's console, "/..." is said in chat, "!..." lines are the hands and eyes.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Runs the game from the console. It parses the command line, loads the plug-ins and starts
    /// the world, then runs frames at about 30 per second. A reader thread feeds input lines, and
    /// the main loop handles at most one of them per pass.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Target frame length: one thirtieth of a second.
        /// </summary>
        private const double FrameSeconds = 1.0 / 30.0;

        /// <summary>
        /// Lines read by the background reader thread and taken by the main loop; this concurrent
        /// queue is the only state the two threads share.
        /// </summary>
        private static readonly ConcurrentQueue<string> input = new ConcurrentQueue<string>();
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Clock time at the start of the last frame. It gives the next frame's dt and paces the
        /// loop's sleep.
        /// </summary>
        private static double lastFrame;
        /// <summary>
        /// Clock time before which no input line is taken; set by "!wait".
        /// </summary>
        private static double resumeAt;

        private static int Main(string[] args)
        {
            // When an "example" folder exists in the working directory, the data folder is
            // example/data; otherwise it is "data" there.
            string data = Directory.Exists("example") ? Path.Combine("example", "data") : "data";
            string name = "Player";
            ZNet.Mode mode = ZNet.Mode.SinglePlayer;
            int port = 0;
            // Options come as flag/value pairs, hence the step of two.
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : "";
                // Only a value from 1 to 65535 is a port; anything else becomes -1, e.g. "--host
                // 0" or "--host x".
                int number = int.TryParse(value, out int n) && n > 0 && n < 65536 ? n : -1;
                switch (args[i])
                {
                    case "--data": data = value; break;
                    case "--name": name = value; break;
                    case "--host": mode = ZNet.Mode.ListenHost; port = number; break;
                    case "--server": mode = ZNet.Mode.Dedicated; port = number; break;
                    case "--connect": mode = ZNet.Mode.Client; port = number; break;
                    // An unknown flag blanks the value so the check below rejects it.
                    default: value = ""; break;
                }
                // A flag without a value (last on the line), an empty value, an unknown flag or a
                // bad port prints the usage and exits with code 2.
                if (value.Length == 0 || port < 0)
                {
                    System.Console.Error.WriteLine("usage: [--data DIR] [--name NAME] [--host PORT | --server PORT | --connect PORT]");
                    return 2;
                }
            }

            // The data folder is set first; then the Jotunn, framework and companion assemblies
            // are handed to the chainloader, all before the world starts.
            BepInEx.Paths.SetDataFolder(data);
            Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly, typeof(ItemFavoriteFramework.API).Assembly, typeof(Companion).Assembly);
            try
            {
                // A failure to start ends the program with code 1 and the exception's message.
                GameHost.Start(data, name, mode, port);
            }
            catch (Exception e)
            {
                System.Console.Error.WriteLine("Could not start the world: " + e.Message);
                return 1;
            }
            Say("world started (" + mode + (port > 0 ? ", port " + port : "") + "), data " + Path.GetFullPath(data)
                + (mode == ZNet.Mode.Dedicated ? "" : ", character " + name));

            // ReadLine blocks, so reading runs on its own background thread. When input ends,
            // "!quit" is queued, so the world is left as with that command.
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null) input.Enqueue(line);
                input.Enqueue("!quit");
            }) { IsBackground = true };
            reader.Start();

            // Each pass runs one frame, then handles at most one input line, then sleeps out the
            // rest of the frame.
            while (true)
            {
                Step();
                // Once the game instance is gone the world has been left, and the program ends
                // with code 0.
                if (Game.instance == null)
                {
                    Say("the world was left");
                    return 0;
                }
                // During a wait, frames keep running but no line is taken. Handle returning false
                // (quit) ends the program.
                if (clock.Elapsed.TotalSeconds >= resumeAt && input.TryDequeue(out string line) && !Handle(line.Trim())) return 0;
                // Time left until the next frame is due. With the last frame at 1.000 s and now at
                // 1.010 s, it sleeps (1.000 + 0.0333 - 1.010) x 1000, about 23 ms; a late frame
                // gives a negative value and no sleep.
                int sleep = (int)((lastFrame + FrameSeconds - clock.Elapsed.TotalSeconds) * 1000.0);
                if (sleep > 0) Thread.Sleep(sleep);
            }
        }

        /// <summary>One frame, its length taken from the real clock.</summary>
        private static void Step()
        {
            double now = clock.Elapsed.TotalSeconds;
            // Real elapsed time is clamped to 1–250 ms, so a 2 s stall advances the game by only
            // 0.25 s.
            float dt = (float)Math.Clamp(now - lastFrame, 0.001, 0.25);
            lastFrame = now;
            // A frame that throws is reported, and the loop goes on with the next frame.
            try
            {
                Frame.Run(dt);
            }
            catch (Exception e)
            {
                Say("frame error: " + e);
            }
        }

        private static void Say(string text) => System.Console.WriteLine("[Host] " + text);

        /// <summary>
        /// Also used by ScreenPrinter; null translates as "".
        /// </summary>
        internal static string L(string text) => Localization.instance.Localize(text ?? "");

        /// <summary>Runs one input line; false when the program is to end.</summary>
        private static bool Handle(string line)
        {
            // Blank lines are ignored.
            if (line.Length == 0) return true;
            try
            {
                // Lines starting with "/" go to chat as typed, the slash included.
                if (line.StartsWith("/"))
                {
                    if (Chat.instance != null) Chat.instance.SendText(line);
                    else Say("no chat");
                    return true;
                }
                // Any other line without "!" goes to the game's console, e.g. "companion-roll
                // SwordIron".
                if (!line.StartsWith("!"))
                {
                    if (Console.instance != null) Console.instance.InputText(line);
                    else Say("no console");
                    return true;
                }
                // The words after "!" go to Command together with the whole line, from which
                // Command recovers text with its spacing intact.
                return Command(line.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries), line);
            }
            catch (Exception e)
            {
                // An exception from any command is reported, and the program keeps running.
                Say(line + ": error " + e);
                return true;
            }
        }

        /// <summary>
        /// Runs one "!" command; only "quit" returns false.
        /// </summary>
        private static bool Command(string[] w, string line)
        {
            string verb = w.Length > 0 ? w[0].ToLowerInvariant() : "";
            // rest is the line after "!" and the verb, with the +1 skipping the "!". For example,
            // "!button Save changes" gives "Save changes", inner spaces kept.
            string rest = line.Length > verb.Length + 1 ? line.Substring(verb.Length + 1).Trim() : "";
            Player player = Player.m_localPlayer;
            switch (verb)
            {
                case "hold":
                case "release":
                case "press":
                    // Key names parse as Unity KeyCode names ignoring case, e.g. "!hold c".
                    // "press" calls ZInput.Press, while "hold" and "release" set the key's held
                    // state.
                    if (w.Length < 2 || !Enum.TryParse(w[1], true, out KeyCode key)) { Say(verb + ": unknown key " + rest); break; }
                    if (verb == "press") ZInput.Press(key);
                    else ZInput.SetKey(key, verb == "hold");
                    Say(verb + " " + key);
                    break;

                case "click":
                {
                    // X and Y are slot coordinates; the optional words "right", "middle" and
                    // "chest" pick the button and the grid, e.g. "!click 2 0 right chest".
                    if (w.Length < 3 || !int.TryParse(w[1], out int x) || !int.TryParse(w[2], out int y)) { Say("click: X Y expected"); break; }
                    string[] opts = w.Skip(3).Select(o => o.ToLowerInvariant()).ToArray();
                    PointerEventData.InputButton button = opts.Contains("right") ? PointerEventData.InputButton.Right
                        : opts.Contains("middle") ? PointerEventData.InputButton.Middle : PointerEventData.InputButton.Left;
                    bool chest = opts.Contains("chest");
                    InventoryGrid grid = Grid(chest);
                    if (grid == null) break;
                    // The item is read before the click, which may move it, so the report names
                    // what was in the slot.
                    ItemDrop.ItemData item = grid.GetInventory()?.GetItemAt(x, y);
                    if (!grid.Click(x, y, button)) { Say("click: no slot " + x + "," + y); break; }
                    // A middle click shows its effect only on the next frame, so the drag state is
                    // reported only for the other buttons.
                    Say("click " + button.ToString().ToLowerInvariant() + " " + (chest ? "chest" : "player") + " (" + x + "," + y + ") "
                        + (item != null ? L(item.m_shared.m_name) : "empty")
                        + (button == PointerEventData.InputButton.Middle ? " (seen next frame)"
                            : "; dragging: " + (InventoryGui.instance.m_dragGo != null ? "yes" : "no")));
                    break;
                }

                case "screen":
                    ScreenPrinter.Print();
                    break;

                case "button":
                    PressButton(rest);
                    break;

                case "field":
                    FillField(w.Skip(1).ToArray());
                    break;

                case "tooltip":
                {
                    if (w.Length < 3 || !int.TryParse(w[1], out int x) || !int.TryParse(w[2], out int y)) { Say("tooltip: X Y expected"); break; }
                    InventoryGrid grid = Grid(false);
                    InventoryElement element = grid != null ? grid.GetElement(x, y) : null;
                    // The slot must hold an item in the player grid; the tooltip's topic and text
                    // are printed translated.
                    if (element == null || grid.GetInventory().GetItemAt(x, y) == null) { Say("tooltip: no item at " + x + "," + y); break; }
                    Say("tooltip (" + x + "," + y + "): " + L(element.m_tooltip.m_topic) + "\n" + L(element.m_tooltip.m_text));
                    break;
                }

                case "spawn":
                {
                    // Count defaults to 1 and distance to 5 m; the distance parses in invariant
                    // culture, so "2.5" is read the same everywhere.
                    int count = w.Length > 2 && int.TryParse(w[2], out int c) ? c : 1;
                    float distance = w.Length > 3 && float.TryParse(w[3], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float d) ? d : 5f;
                    ItemDrop drop = w.Length > 1 ? GameHost.SpawnItem(w[1], count, distance) : null;
                    Say(drop != null ? "spawned " + w[1] + " x" + count + " at " + distance + " m" : "spawn: unknown prefab " + rest);
                    break;
                }

                case "look":
                {
                    Vector3 at = player != null ? player.transform.position : Vector3.zero;
                    // Drops within 10 m of the local player, or of the origin without one, nearest
                    // first; each hover text is printed on one line with " | " between its lines.
                    List<ItemDrop> near = ItemDrop.s_instances.Where(dr => dr != null && Vector3.Distance(dr.transform.position, at) <= 10f)
                        .OrderBy(dr => Vector3.Distance(dr.transform.position, at)).ToList();
                    Say("look: " + near.Count + " drop(s) within 10 m");
                    foreach (ItemDrop dr in near)
                        System.Console.WriteLine("  " + Vector3.Distance(dr.transform.position, at).ToString("0.0") + " m: "
                            + L(dr.GetHoverText()).Replace("\n", " | "));
                    break;
                }

                case "open":
                    Say(GameHost.OpenChest() != null ? "opened a chest" : "open: no local player");
                    break;

                case "craft":
                {
                    if (w.Length < 3 || !int.TryParse(w[1], out int x) || !int.TryParse(w[2], out int y)) { Say("craft: X Y expected"); break; }
                    // Upgrades the item in the player's slot through the inventory GUI and reports
                    // its quality before and after, or "gone" if the slot is then empty.
                    ItemDrop.ItemData item = player != null ? player.GetInventory().GetItemAt(x, y) : null;
                    if (item == null) { Say("craft: no item at " + x + "," + y); break; }
                    InventoryGui.instance.CraftUpgrade(item);
                    ItemDrop.ItemData now = player.GetInventory().GetItemAt(x, y);
                    Say("craft (" + x + "," + y + "): " + L(item.m_shared.m_name) + " quality " + item.m_quality + " -> "
                        + (now != null ? now.m_quality.ToString() : "gone"));
                    break;
                }

                case "wait":
                {
                    double seconds = w.Length > 1 && double.TryParse(w[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double s) ? s : 1.0;
                    // The main loop takes no further input until this time, while frames keep
                    // running. The default is 1 s; "!wait 2.5" waits 2.5 s.
                    resumeAt = clock.Elapsed.TotalSeconds + seconds;
                    Say("wait " + seconds + " s");
                    break;
                }

                case "quit":
                    // Whether a player exists is read before GameHost.Quit; one more frame then
                    // runs before the report and the false that ends the loop.
                    string saved = player != null ? "character saved, " : "";
                    GameHost.Quit();
                    Step();
                    Say("quit: " + saved + "world left");
                    return false;

                default:
                    Say("unknown command: " + line);
                    break;
            }
            return true;
        }

        /// <summary>The player's or the open chest's grid, showing the inventory first (grids exist once shown for a frame).</summary>
        private static InventoryGrid Grid(bool chest)
        {
            // Both the GUI and a local player must exist, and the chest grid also needs an open
            // container.
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || Player.m_localPlayer == null) { Say("no local player"); return null; }
            if (chest && gui.m_currentContainer == null) { Say("no chest is open (!open)"); return null; }
            if (!InventoryGui.IsVisible())
            {
                // The Step right after Show is that frame, so the grid returned below already has
                // its elements.
                gui.Show(null, 1);
                Step();
            }
            return chest ? gui.m_containerGrid : gui.m_playerGrid;
        }

        /// <summary>Where panels live: the front GUI, the pause menu and the inventory screen when shown.</summary>
        internal static List<GameObject> Roots()
        {
            // CustomGUIFront is always searched; the pause menu and the inventory only while they
            // are visible.
            List<GameObject> roots = new List<GameObject> { Jotunn.Managers.GUIManager.CustomGUIFront };
            if (Menu.IsVisible()) roots.Add(Menu.instance.m_root);
            if (InventoryGui.IsVisible()) roots.Add(InventoryGui.instance.m_root);
            return roots;
        }

        /// <summary>
        /// Presses the active button labelled LABEL or named "&lt;Kind&gt; LABEL" (ConfigUI's "Button …", "Cycle …", "Pick …"),
        /// else flips the toggle of the row labelled LABEL; "LABEL #N" picks the Nth of several.
        /// </summary>
        private static void PressButton(string label)
        {
            // Only active, interactable controls count. Buttons match by their shown label or by
            // their name after the kind word; toggles are searched only when no button matches, by
            // name or by any Text in the toggle's row.
            List<Button> buttons = Roots().SelectMany(r => r.GetComponentsInChildren<Button>()).Where(b => b.isActiveAndEnabled && b.interactable).ToList();
            List<Toggle> toggles = Roots().SelectMany(r => r.GetComponentsInChildren<Toggle>()).Where(t => t.isActiveAndEnabled && t.interactable).ToList();
            Func<string, List<Behaviour>> find = text =>
            {
                List<Behaviour> found = buttons.Where(b => ScreenPrinter.Label(b) == text || AfterKind(b.gameObject.name) == text).Cast<Behaviour>().ToList();
                return found.Count > 0 ? found : toggles.Where(t => AfterKind(t.gameObject.name) == text || RowTexts(t).Contains(text)).Cast<Behaviour>().ToList();
            };
            List<Behaviour> matches = find(label);
            int index = 0;
            // The " #N" suffix is tried only when the whole label matches nothing, so a label that
            // really contains " #2" still matches as written. "!button x #2" presses the second
            // "x" button found.
            int hash = label.LastIndexOf(" #", StringComparison.Ordinal);
            if (matches.Count == 0 && hash > 0 && int.TryParse(label.Substring(hash + 2), out int n) && n >= 1)
            {
                matches = find(label.Substring(0, hash));
                index = n - 1;
            }
            // Also covers the case of no match at all, since an index of 0 is not below a count of
            // 0.
            if (index >= matches.Count)
            {
                Say("button: none labelled \"" + label + "\"" + (matches.Count > 0 ? " with that number (" + matches.Count + " found)" : ""));
                return;
            }
            string of = matches.Count > 1 ? " (" + (index + 1) + " of " + matches.Count + ")" : "";
            if (matches[index] is Toggle toggle)
            {
                toggle.isOn = !toggle.isOn;
                Say("button: toggled [" + label + "] " + (toggle.isOn ? "on" : "off") + of);
                return;
            }
            // The report is printed before the listeners run, so it comes before any output they
            // cause.
            Say("button: pressed [" + label + "]" + of);
            ((Button)matches[index]).onClick.Invoke();
        }

        /// <summary>
        /// Text after the first space: "Toggle Stackable only" gives "Stackable only"; a name
        /// without a space comes back whole, since IndexOf's -1 plus 1 is 0.
        /// </summary>
        private static string AfterKind(string name) => name.Substring(name.IndexOf(' ') + 1);

        private static IEnumerable<string> RowTexts(Component control)
        {
            // Texts on the control's parent's direct children, the control included, such as the
            // label Text of a ConfigUI row.
            Transform parent = control.transform.parent;
            if (parent == null) return Enumerable.Empty<string>();
            return Enumerable.Range(0, parent.childCount).Select(i => parent.GetChild(i).GetComponent<Text>()).Where(t => t != null).Select(t => t.text).ToList();
        }

        /// <summary>Fills the field of the row labelled LABEL (or with that placeholder); the words split into label and text.</summary>
        private static void FillField(string[] words)
        {
            // Only active fields count.
            List<InputField> fields = Roots().SelectMany(r => r.GetComponentsInChildren<InputField>()).Where(f => f.isActiveAndEnabled).ToList();
            // Tries the longest label first, dropping one word each time; the words left over
            // become the text. "!field Name contains sword" tries "Name contains sword", then
            // "Name contains", which matches and gets "sword". When every word forms the label,
            // the field is set to "".
            for (int split = words.Length; split >= 1; split--)
            {
                string label = string.Join(" ", words.Take(split));
                // Matches the row label, the placeholder text or the object name "Input <label>".
                // The last covers list-editor fields such as "Input Families 1", which have no
                // label Text beside them.
                InputField field = fields.FirstOrDefault(f => FieldLabel(f) == label || (f.placeholder as Text)?.text == label
                    || f.gameObject.name == "Input " + label);
                if (field == null) continue;
                string text = string.Join(" ", words.Skip(split));
                field.text = text;
                // onEndEdit is invoked by hand, since no real editing session ends here.
                field.onEndEdit.Invoke(text);
                Say("field: " + label + " = \"" + text + "\"");
                return;
            }
            Say("field: no field labelled \"" + string.Join(" ", words) + "\"");
        }

        /// <summary>The label of the field's row: the nearest Text before it among its siblings.</summary>
        internal static string FieldLabel(InputField field)
        {
            // A field without a parent, or with no active Text before it, has no label (null).
            Transform parent = field.transform.parent;
            if (parent == null) return null;
            for (int i = field.transform.GetSiblingIndex() - 1; i >= 0; i--)
            {
                Text text = parent.GetChild(i).GetComponent<Text>();
                if (text != null && text.isActiveAndEnabled) return text.text;
            }
            return null;
        }
    }
}
