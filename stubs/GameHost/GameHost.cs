// The host example: does the Godot engine's part for the game in SupremeAscendance/src, on the Godot stand-in.
// MapView is the root scene; typed lines on standard input are the player's devices; frames run at 60
// per game second, and only while a command asks for time.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Godot;

public sealed class GameHost
{
    public const int FramesPerSecond = 60;

    public GameHost(int width = 1280, int height = 720)
    {
        Tree.Root.Size = new Vector2I(width, height);
        Tree.Root.AddChild(View);
        Frames(1);
    }

    public SceneTree Tree { get; } = new();

    public MapView View { get; } = new();

    public static void Main(string[] args)
    {
        int at = Array.IndexOf(args, "--size");
        string[] size = (at >= 0 && at + 1 < args.Length ? args[at + 1] : "1280x720").Split('x');
        var host = new GameHost(int.Parse(size[0]), int.Parse(size[1]));
        for (string? line; (line = Console.ReadLine()) != null;)
        {
            Console.Write(host.Run(line));
        }
    }

    /// <summary>Runs one typed line and returns what it prints.</summary>
    public string Run(string line)
    {
        string[] words = line.Trim().Split(' ', 2);
        string rest = words.Length > 1 ? words[1].Trim() : "";
        switch (words[0])
        {
            case "":
                return "";
            case "wait":
                Frames(Seconds(rest));
                return "";
            case "click":
            case "hold":
                string[] xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var at = new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
                Tree.Root.PushInput(new InputEventMouseButton { Position = at, ButtonIndex = MouseButton.Left, Pressed = true });
                Frames(words[0] == "hold" ? Math.Max(1, Seconds(xy[2])) : 1);
                Tree.Root.PushInput(new InputEventMouseButton { Position = at, ButtonIndex = MouseButton.Left, Pressed = false });
                Frames(1);
                return "";
            case "key":
                if (!Enum.TryParse(rest, true, out Key key))
                {
                    return $"? no key {rest}\n";
                }
                Tree.Root.PushInput(new InputEventKey { Keycode = key, Pressed = true });
                Tree.Root.PushInput(new InputEventKey { Keycode = key, Pressed = false });
                Frames(1);
                return "";
            case "press":
                var button = Visible<BaseButton>().FirstOrDefault(b => Text(b).StartsWith(rest, StringComparison.Ordinal));
                if (button == null || button.Disabled)
                {
                    return $"? no {(button == null ? "visible" : "enabled")} button \"{rest}\"\n";
                }
                // This fires the button's Pressed handlers directly, without the mouse press,
                // release and hit test that a click in Godot goes through. The Disabled check
                // above is made here because EmitPressed fires even on a disabled button.
                button.EmitPressed();
                Frames(1);
                return "";
            case "type":
                var input = Visible<LineEdit>().FirstOrDefault();
                if (input == null)
                {
                    return "? no visible text field\n";
                }
                input.Text = rest;
                Frames(1);
                return "";
            case "screen":
                return Screen();
            default:
                return $"? unknown command: {line}\n";
        }
    }

    /// <summary>Runs the frame loop for <paramref name="count"/> frames.</summary>
    public void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Each step advances the tree by exactly one sixtieth of a second, whatever the wall
            // clock does, so a given script of lines always runs the same number of frames. In
            // Godot, the main loop's process delta follows real elapsed time.
            Tree.Step(1.0 / FramesPerSecond);
        }
    }

    /// <summary>The visible controls with their texts, then each canvas item's last drawing: strings
    /// with their positions, circles with their centres and radii, and counts of the rest.</summary>
    public string Screen()
    {
        var screen = new StringBuilder($"--- screen {Tree.Root.Size.X}x{Tree.Root.Size.Y} ---\n");
        foreach (var control in Visible<Control>())
        {
            string kind = control switch
            {
                LinkButton => "link",
                Button b => b.Disabled ? "button (disabled)" : "button",
                Label l => l.Text.Length > 0 ? "label" : "",
                LineEdit l => $"input [{l.PlaceholderText}]",
                _ => "",
            };
            if (kind.Length > 0)
            {
                string text = Text(control).Replace("\n", " ");
                screen.Append($"{kind} \"{(text.Length > 100 ? text[..100] + "…" : text)}\"\n");
            }
        }
        foreach (var canvas in Visible<CanvasItem>().Where(c => c.Drawn.Count > 0))
        {
            screen.Append($"drawn by {canvas.GetType().Name}:\n");
            foreach (var d in canvas.Drawn)
            {
                if (d.Kind == "string")
                {
                    screen.Append(Invariant($"string {d.At} {d.Size} #{d.Color.ToHtml(false)} \"{d.Text.Replace("\n", " ")}\"\n"));
                }
                else if (d.Kind == "circle")
                {
                    screen.Append(Invariant($"circle {d.At} r={d.Size:0.#} #{d.Color.ToHtml(false)}\n"));
                }
            }
            var others = canvas.Drawn.Where(d => d.Kind is not ("string" or "circle")).GroupBy(d => d.Kind).Select(g => $"{g.Key} ×{g.Count()}");
            screen.Append(string.Join(", ", others)).Append('\n');
        }
        return screen.ToString();
    }

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    private static int Seconds(string text) => (int)Math.Round(double.Parse(text, CultureInfo.InvariantCulture) * FramesPerSecond);

    private static string Text(Control control) => control switch
    {
        Button b => b.Text,
        LinkButton l => l.Text,
        Label l => l.Text,
        LineEdit e => e.Text,
        _ => "",
    };

    /// <summary>The nodes of type T shown on screen, in tree order.</summary>
    private System.Collections.Generic.IEnumerable<T> Visible<T>() where T : CanvasItem
    {
        var stack = new System.Collections.Generic.Stack<Node>();
        stack.Push(Tree.Root);
        while (stack.Count > 0)
        {
            Node node = stack.Pop();
            if (node is CanvasItem { Visible: false })
            {
                continue;
            }
            if (node is T item)
            {
                yield return item;
            }
            foreach (Node child in node.GetChildren().AsEnumerable().Reverse())
            {
                stack.Push(child);
            }
        }
    }
}
