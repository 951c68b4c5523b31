// Stand-in for the Godot engine: the input events the game reads, with the keys and buttons it uses.
namespace Godot;

public enum MouseButton
{
    None = 0,
    Left = 1,
    Right = 2,
    Middle = 3,
}

public enum Key : long
{
    None = 0,
    Enter = 4194309,
    Space = 32,
    R = 82,
}

public class InputEvent : Resource
{
}

public class InputEventWithModifiers : InputEvent
{
}

public class InputEventMouse : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
}

public class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }

    public bool Pressed { get; set; }
}

public class InputEventKey : InputEventWithModifiers
{
    public Key Keycode { get; set; }

    public bool Pressed { get; set; }

    public bool Echo { get; set; }
}
