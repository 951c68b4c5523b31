// Stand-in for the Godot engine: the GUI controls, containers, style boxes and fonts the game builds.
// Controls keep their state (text, visibility, position, size, theme overrides); containers do no
// layout, and buttons are pressed by the host through EmitPressed.
namespace Godot;

public class Control : CanvasItem
{
    private readonly Dictionary<string, object> _themeOverrides = new();

    public enum SizeFlags
    {
        ShrinkBegin = 0,
        Fill = 1,
        Expand = 2,
        ExpandFill = 3,
        ShrinkCenter = 4,
        ShrinkEnd = 8,
    }

    public enum LayoutPreset
    {
        TopLeft = 0,
        FullRect = 15,
    }

    public Vector2 Position { get; set; }

    /// <summary>
    /// The size is stored as given. Godot raises a size below the control's minimum,
    /// CustomMinimumSize included, up to that minimum.
    /// </summary>
    public Vector2 Size { get; set; }

    public Vector2 CustomMinimumSize { get; set; }

    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;

    public LayoutPreset AnchorsPreset { get; private set; }

    /// <summary>
    /// Only the preset is recorded; anchors, offsets, Position and Size stay as they were. Godot
    /// moves the anchors and, unless keepOffsets is set, the offsets too.
    /// </summary>
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false) => AnchorsPreset = preset;

    /// <summary>
    /// The override is only kept in the dictionary and nothing reads it back. Godot applies theme
    /// overrides to how the control is drawn.
    /// </summary>
    public void AddThemeConstantOverride(string name, int constant) => _themeOverrides[name] = constant;

    public void AddThemeFontSizeOverride(string name, int fontSize) => _themeOverrides[name] = fontSize;

    public void AddThemeColorOverride(string name, Color color) => _themeOverrides[name] = color;

    public void AddThemeStyleboxOverride(string name, StyleBox stylebox) => _themeOverrides[name] = stylebox;
}

public class Container : Control
{
}

public class BoxContainer : Container
{
    public enum AlignmentMode
    {
        Begin,
        Center,
        End,
    }

    public AlignmentMode Alignment { get; set; }
}

public class VBoxContainer : BoxContainer
{
}

public class HBoxContainer : BoxContainer
{
}

public class CenterContainer : Container
{
}

public class PanelContainer : Container
{
}

public class ColorRect : Control
{
    public Color Color { get; set; } = new(1, 1, 1);
}

public class TextureRect : Control
{
    public enum ExpandModeEnum
    {
        KeepSize,
        IgnoreSize,
    }

    public enum StretchModeEnum
    {
        Scale,
        Tile,
        Keep,
        KeepCentered,
        KeepAspect,
        KeepAspectCentered,
        KeepAspectCovered,
    }

    public Texture2D Texture { get; set; }

    public ExpandModeEnum ExpandMode { get; set; }

    public StretchModeEnum StretchMode { get; set; }
}

public class TextServer : GodotObject
{
    public enum AutowrapMode
    {
        Off,
        Arbitrary,
        Word,
        WordSmart,
    }
}

public class Label : Control
{
    public string Text { get; set; } = "";

    public HorizontalAlignment HorizontalAlignment { get; set; }

    public TextServer.AutowrapMode AutowrapMode { get; set; }
}

public class LineEdit : Control
{
    public string Text { get; set; } = "";

    public string PlaceholderText { get; set; } = "";
}

public class BaseButton : Control
{
    public event Action Pressed;

    public bool Disabled { get; set; }

    /// <summary>What the engine does when the button is clicked: the host's press.</summary>
    public void EmitPressed() => Pressed?.Invoke();
}

public class Button : BaseButton
{
    public string Text { get; set; } = "";

    public bool Flat { get; set; }
}

public class LinkButton : BaseButton
{
    public string Text { get; set; } = "";
}

public class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; }

    public float ContentMarginTop { get; set; }

    public float ContentMarginRight { get; set; }

    public float ContentMarginBottom { get; set; }

    public void SetContentMarginAll(float offset) =>
        ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset;
}

public class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);

    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);

    public int CornerRadius { get; private set; }

    public int BorderWidth { get; private set; }

    /// <summary>
    /// One radius stands for all four corners here, while Godot's StyleBoxFlat keeps a radius per
    /// corner, which this call sets alike.
    /// </summary>
    public void SetCornerRadiusAll(int radius) => CornerRadius = radius;

    public void SetBorderWidthAll(int width) => BorderWidth = width;
}

public class Font : Resource
{
    /// <summary>A fixed-pitch estimate: each character is 0.6 of the font size wide, a line 1.2 tall.</summary>
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f,
        int fontSize = 16) =>
        new(text.Length * fontSize * 0.6f, fontSize * 1.2f);
}

public static class ThemeDB
{
    public static Font FallbackFont { get; } = new();
}
