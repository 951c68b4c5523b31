// Stand-in for the Godot engine: the engine's typed array, as GetChildren returns it.
namespace Godot.Collections;

public sealed class Array<T> : List<T>
{
    public Array()
    {
    }

    public Array(IEnumerable<T> items) : base(items)
    {
    }
}
