// Stand-in for the mod loader (namespace MioModLoader): it loads a mod, calls its entry method and
// keeps the log, which goes to the console and, through FileLogSink, into the game's log file.
namespace MioModLoader;

public abstract class Mod
{
    public string Id { get; private set; } = "";
    public string Name { get; private set; } = "";

    /// <summary>The entry method, called once the loader has loaded the mod.</summary>
    public abstract void Init();

    public void LogMessage(string message) => ModLoader.Log($"[{Name}] {message}");

    /// <summary>The mod's own folder in the game's mods folder.</summary>
    public string GetModConfigPath() => Path.Combine(ModLoader.ModsPath, Id);

    internal void Load(string id, string name)
    {
        Id = id;
        Name = name;
        Init();
    }
}

public static class ModLoader
{
    private static readonly List<string> kept = [];

    /// <summary>Where log lines go instead of the console.</summary>
    public static Action<string>? logOverride;

    /// <summary>Takes a log line for the game's log file; false while the file can't take it.</summary>
    public static Func<string, bool>? FileLogSink { get; set; }

    internal static string ModsPath => Path.Combine(AppContext.BaseDirectory, "mods");

    public static void Load(Mod mod, string id, string name)
    {
        Directory.CreateDirectory(ModsPath);
        Log($"[loader] loading {name} ({id})");
        mod.Load(id, name);
    }

    /// <summary>Writes the lines kept so far through FileLogSink.</summary>
    public static void FlushFileLog()
    {
        if (FileLogSink is { } sink)
            kept.RemoveAll(line => sink(line));
    }

    internal static void Log(string line)
    {
        if (logOverride is { } console)
            console(line);
        else
            Console.WriteLine(line);
        if (FileLogSink?.Invoke(line) != true)
            kept.Add(line);
    }
}
