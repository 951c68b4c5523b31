// Stand-in for the Godot engine: the value types (Vector2, Vector2I, Rect2, Color) the game calls.
using System.Globalization;

namespace Godot;

public struct Vector2
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2 Zero => new(0, 0);

    public readonly float DistanceSquaredTo(Vector2 to) => (X - to.X) * (X - to.X) + (Y - to.Y) * (Y - to.Y);

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);

    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);

    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);

    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X:0.#}, {Y:0.#})");
}

public struct Vector2I
{
    public int X;
    public int Y;

    public Vector2I(int x, int y)
    {
        X = x;
        Y = y;
    }
}

public struct Rect2
{
    public Vector2 Position;
    public Vector2 Size;

    public Rect2(Vector2 position, Vector2 size)
    {
        Position = position;
        Size = size;
    }

    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height))
    {
    }
}

public struct Color
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public Color(Color c, float a) : this(c.R, c.G, c.B, a)
    {
    }

    /// <summary>An HTML colour: "rgb", "rgba", "rrggbb" or "rrggbbaa", with or without '#'.</summary>
    public Color(string code)
    {
        var hex = code.TrimStart('#');
        if (hex.Length is 3 or 4)
        {
            hex = string.Concat(hex.Select(c => $"{c}{c}"));
        }
        // A colour name such as "red" throws here. Godot's string constructor also accepts colour
        // names.
        if (hex.Length is not (6 or 8))
        {
            throw new ArgumentOutOfRangeException(nameof(code), code, "not an HTML colour");
        }
        float Channel(int i) => Convert.ToInt32(hex.Substring(i * 2, 2), 16) / 255f;
        R = Channel(0);
        G = Channel(1);
        B = Channel(2);
        A = hex.Length == 8 ? Channel(3) : 1f;
    }

    public readonly string ToHtml(bool withAlpha = true)
    {
        static string Byte(float v) => ((int)MathF.Round(Math.Clamp(v, 0f, 1f) * 255)).ToString("x2");
        return Byte(R) + Byte(G) + Byte(B) + (withAlpha ? Byte(A) : "");
    }
}
