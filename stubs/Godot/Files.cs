// Stand-in for the Godot engine: FileAccess and DirAccess over real files. user:// is the folder
// GODOT_USER_DIR names (default: the folder Godot uses for a project named SupremeAscendance);
// res:// is SupremeAscendance/, found upward from where the program runs.
namespace Godot;

internal static class ProjectPaths
{
    private const string ProjectName = "SupremeAscendance";

    private static readonly Lazy<string> ResRoot = new(() =>
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                var game = Path.Combine(dir.FullName, ProjectName);
                if (Directory.Exists(game))
                {
                    return game;
                }
            }
        }
        return Directory.GetCurrentDirectory();
    });

    /// <summary>Read on every call, so a test can point it at a fresh folder.</summary>
    private static string UserRoot()
    {
        var dir = Environment.GetEnvironmentVariable("GODOT_USER_DIR");
        if (string.IsNullOrEmpty(dir))
        {
            dir = OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Godot", "app_userdata", ProjectName)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata", ProjectName);
        }
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Globalize(string path)
    {
        if (path.StartsWith("user://", StringComparison.Ordinal))
        {
            return Path.Combine(UserRoot(), path["user://".Length..]);
        }
        if (path.StartsWith("res://", StringComparison.Ordinal))
        {
            return Path.Combine(ResRoot.Value, path["res://".Length..]);
        }
        return path;
    }
}

public class FileAccess : RefCounted
{
    private readonly string _path;
    private readonly string _text;
    private readonly StringReader _reader;

    public enum ModeFlags
    {
        Read = 1,
        Write = 2,
        ReadWrite = 3,
        WriteRead = 7,
    }

    private FileAccess(string path, string text)
    {
        _path = path;
        _text = text;
        _reader = new StringReader(text);
    }

    /// <summary>The file, or null when it cannot be opened. Write truncates, as the engine does; each
    /// store goes straight to the disk.</summary>
    public static FileAccess Open(string path, ModeFlags flags)
    {
        var real = ProjectPaths.Globalize(path);
        try
        {
            if (flags == ModeFlags.Read)
            {
                return new FileAccess(real, File.ReadAllText(real));
            }
            File.WriteAllText(real, "");
            return new FileAccess(real, "");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static bool FileExists(string path) => File.Exists(ProjectPaths.Globalize(path));

    public string GetAsText(bool skipCr = false) => _text;

    public string GetLine() => _reader.ReadLine() ?? "";

    public bool StoreString(string text)
    {
        File.AppendAllText(_path, text);
        return true;
    }

    public bool StoreLine(string line) => StoreString(line + "\n");
}

public class DirAccess : RefCounted
{
    private readonly string _dir;

    private DirAccess(string dir) => _dir = dir;

    public static DirAccess Open(string path)
    {
        var real = ProjectPaths.Globalize(path);
        return Directory.Exists(real) ? new DirAccess(real) : null;
    }

    /// <summary>Removes a file (or empty folder) named relative to this folder.</summary>
    public Error Remove(string path)
    {
        var real = Path.Combine(_dir, path);
        if (File.Exists(real))
        {
            File.Delete(real);
            return Error.Ok;
        }
        if (Directory.Exists(real))
        {
            Directory.Delete(real);
            return Error.Ok;
        }
        return Error.Failed;
    }
}
