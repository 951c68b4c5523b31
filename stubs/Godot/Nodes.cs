// Stand-in for the Godot engine: the scene tree, its timers and viewport, and CanvasItem drawing. Each
// frame runs timers, then every node's processing, then frees queued nodes, then redraws what asked to.
namespace Godot;

public class Node : GodotObject
{
    private readonly List<Node> _children = new();
    private Node _parent;
    private SceneTree _tree;
    private bool _ready;
    private bool _queuedForDeletion;

    public virtual void _Ready()
    {
    }

    public virtual void _Process(double delta)
    {
    }

    public virtual void _UnhandledInput(InputEvent @event)
    {
    }

    public void AddChild(Node node, bool forceReadableName = false)
    {
        node._parent = this;
        _children.Add(node);
        if (_tree != null)
        {
            node.Enter(_tree);
        }
    }

    public void RemoveChild(Node node)
    {
        _children.Remove(node);
        node._parent = null;
        node.Exit();
    }

    public Node GetParent() => _parent;

    public Godot.Collections.Array<Node> GetChildren() => new(_children);

    public bool IsInsideTree() => _tree != null;

    public bool IsQueuedForDeletion() => _queuedForDeletion;

    public void QueueFree()
    {
        _queuedForDeletion = true;
        _tree?.QueueDelete(this);
    }

    public SceneTree GetTree() => _tree;

    public Viewport GetViewport() => _tree?.Root;

    /// <summary>This node and everything under it, parents first.</summary>
    internal IEnumerable<Node> Subtree()
    {
        yield return this;
        foreach (var child in _children.ToArray())
        {
            foreach (var n in child.Subtree())
            {
                yield return n;
            }
        }
    }

    /// <summary>The engine's own per-frame work for built-in nodes, before the script's _Process.</summary>
    internal virtual void EngineProcess(double delta)
    {
    }

    internal void Enter(SceneTree tree)
    {
        _tree = tree;
        foreach (var child in _children.ToArray())
        {
            child.Enter(tree);
        }
        // Children are ready before their parent, and _Ready runs once per node.
        if (!_ready)
        {
            _ready = true;
            _Ready();
        }
        (this as CanvasItem)?.QueueRedraw();
    }

    private void Exit()
    {
        foreach (var n in Subtree())
        {
            n._tree = null;
        }
    }
}

public class SceneTreeTimer : RefCounted
{
    public double TimeLeft { get; set; }

    public event Action Timeout;

    internal void Fire() => Timeout?.Invoke();
}

public class Viewport : Node
{
    private Vector2 _mouse;

    public event Action SizeChanged;

    public Rect2 GetVisibleRect() => new(Vector2.Zero, VisibleSize);

    public Vector2 GetMousePosition() => _mouse;

    /// <summary>Hands an input event to the nodes' _UnhandledInput, the last-added first, as the
    /// engine does once no control took it; a mouse event also moves the pointer.</summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        if (@event is InputEventMouse mouse)
        {
            _mouse = mouse.Position;
        }
        foreach (var node in Subtree().Reverse().ToArray())
        {
            node._UnhandledInput(@event);
        }
    }

    internal virtual Vector2 VisibleSize => Vector2.Zero;

    protected void RaiseSizeChanged() => SizeChanged?.Invoke();
}

public class Window : Viewport
{
    private Vector2I _size = new(1280, 720);

    public Vector2I Size
    {
        get => _size;
        set
        {
            _size = value;
            RaiseSizeChanged();
        }
    }

    internal override Vector2 VisibleSize => new(_size.X, _size.Y);
}

/// <summary>The main loop: the host calls <see cref="Step"/> once per frame, as the engine does. Frames
/// run as fast as they can, except while the network is in use.</summary>
public class SceneTree : GodotObject
{
    private readonly List<SceneTreeTimer> _timers = new();
    private readonly List<Node> _deletions = new();

    public SceneTree()
    {
        Root = new Window();
        Root.Enter(this);
    }

    public Window Root { get; }

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false,
        bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer { TimeLeft = timeSec };
        _timers.Add(timer);
        return timer;
    }

    /// <summary>One frame of <paramref name="delta"/> seconds.</summary>
    public void Step(double delta)
    {
        NetworkActivity.InFrame = false;
        foreach (var timer in _timers.ToArray())
        {
            timer.TimeLeft -= delta;
            if (timer.TimeLeft <= 0)
            {
                _timers.Remove(timer);
                timer.Fire();
            }
        }
        foreach (var node in Root.Subtree().ToArray())
        {
            if (node.IsInsideTree())
            {
                node.EngineProcess(delta);
                node._Process(delta);
            }
        }
        foreach (var node in _deletions.ToArray())
        {
            node.GetParent()?.RemoveChild(node);
        }
        _deletions.Clear();
        foreach (var node in Root.Subtree())
        {
            (node as CanvasItem)?.RedrawIfQueued();
        }
        if (NetworkActivity.InFrame)
        {
            Thread.Sleep(TimeSpan.FromSeconds(delta));
        }
    }

    internal void QueueDelete(Node node) => _deletions.Add(node);
}
