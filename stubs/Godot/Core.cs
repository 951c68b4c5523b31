// Stand-in for the Godot engine: the base objects, the error codes and the global helpers (GD, OS,
// DisplayServer, Time, Mathf) that the game calls, printing where the engine would act on the desktop.
namespace Godot;

public enum Error
{
    Ok = 0,
    Failed = 1,
    Unavailable = 2,
    FileNotFound = 7,
    CantOpen = 19,
    InvalidParameter = 31,
    Busy = 44,
}

public class GodotObject : IDisposable
{
    public void Dispose() => Dispose(true);

    protected virtual void Dispose(bool disposing)
    {
    }
}

public class RefCounted : GodotObject
{
}

public class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";

    /// <summary>A shallow copy, as the engine's default duplicate is.</summary>
    public Resource Duplicate(bool subresources = false) => (Resource)MemberwiseClone();
}

public class Texture2D : Resource
{
}

public static class GD
{
    /// <summary>Loads <c>res://</c> files; a missing one prints an error and gives null, as the engine does.</summary>
    public static T Load<T>(string path) where T : class
    {
        if (!File.Exists(ProjectPaths.Globalize(path)))
        {
            PushError($"Cannot open file '{path}'.");
            return null;
        }
        // Only textures are loaded by the game; the stand-in keeps the path, not the pixels.
        return typeof(T).IsAssignableFrom(typeof(Texture2D)) ? new Texture2D { ResourcePath = path } as T : null;
    }

    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));

    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);

    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
}

public static class OS
{
    /// <summary>The engine opens the browser; the stand-in prints what it was given.</summary>
    public static Error ShellOpen(string uri)
    {
        Console.WriteLine("[OS.ShellOpen] " + uri);
        return Error.Ok;
    }

    public static string GetEnvironment(string variable) => Environment.GetEnvironmentVariable(variable) ?? "";
}

public static class DisplayServer
{
    public static void ClipboardSet(string clipboard) => Console.WriteLine("[DisplayServer.ClipboardSet] " + clipboard);
}

public static class Time
{
    public static double GetUnixTimeFromSystem() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
}

public static class Mathf
{
    public const float Tau = MathF.Tau;

    public static int Max(int a, int b) => Math.Max(a, b);

    public static float Max(float a, float b) => MathF.Max(a, b);

    public static double Max(double a, double b) => Math.Max(a, b);

    public static int Min(int a, int b) => Math.Min(a, b);

    public static float Min(float a, float b) => MathF.Min(a, b);

    public static double Min(double a, double b) => Math.Min(a, b);
}

public static class StringExtensions
{
    public static string GetStringFromUtf8(this byte[] bytes) => System.Text.Encoding.UTF8.GetString(bytes);
}
