using System.Diagnostics;
using MioGame;
using MioModLoader;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MioModdingApi.Tests;

/// <summary>
/// Starts the API with the stand-in loader once for the test run, as the example does, with a
/// mod-menu.json written before the start. Tests then act as mods and as the player would.
/// </summary>
internal static unsafe class Start
{
    public static readonly List<string> Log = [];

    static Start()
    {
        string config = Path.Combine(AppContext.BaseDirectory, "mods", "MioModdingApi");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "mod-menu.json"), """
            {
              "saved": { "number": 7 },
              "shapes": { "toggle": "yes", "choice": "Gone", "keybind": { "key": "K", "mouse": "Mouse_left", "button": "Btn_x" } }
            }
            """);
        ModLoader.logOverride = Log.Add;
        ModLoader.Load(new MioModdingApi(), "MioModdingApi", "Modding API");
        GlobalFunctions.platform.win32.entrypoint.main(0, null, null);
    }

    public static ModMenuPage ApiPage => ModMenu.Pages.Single(page => page.ModId == "MioModdingApi");

    public static string ConfigFile => Path.Combine(MioModdingApi.Instance!.GetModConfigPath(), "mod-menu.json");

    /// <summary>A loaded mod's page in the Mod Menu.</summary>
    public static ModMenuPage Page(string id, string? description = null)
    {
        TestMod mod = new();
        ModLoader.Load(mod, id, id + " mod");
        return ModMenu.RegisterMod(mod, description: description);
    }

    /// <summary>Opens Settings without a tab bar and goes to the page's screen through the Mods row.</summary>
    public static void OpenScreen(ModMenuPage page)
    {
        Game_loop.OpenSettings(false);
        Press();
        Press(Key.Down);
        Press(Key.Enter);
        for (int i = ModMenu.Pages.Where(p => p.Options.Count > 0).ToList().IndexOf(page); i > 0; i--)
            Press(Key.Down);
        Press(Key.Enter);
    }

    public static void Press(params Enum[] inputs) => Game_loop.Frame(inputs);

    public static Ui_settings.Page* SettingsPage(int index) => &((Ui_settings.Page*)&Game_loop.Settings->pages)[index];

    public static Ui_settings.Widget* Row(int page, int index) =>
        &((Ui_settings.Widget*)SettingsPage(page)->widget_list.data.data)[index];

    /// <summary>The titles of the page's shown rows, with a '>' before the hovered one.</summary>
    public static string[] Rows(int page) => Enumerable.Range(0, (int)SettingsPage(page)->widget_list.count)
        .Where(i => (Row(page, i)->node.n->flags & Node2.Flags.Hidden_bit) == 0)
        .Select(i => (Hovered(Row(page, i)->node) ? ">" : "") + Text(Row(page, i)->name))
        .ToArray();

    public static bool Hovered(TNode_Ui_interactive_node node) =>
        (node.d->rt_flags & Ui_interactive_node.Rt_flags.Is_interactive) != 0;

    public static string Description(int page) => Text(SettingsPage(page)->description_node.n->text);

    public static string Text(MioGame.String text) => Localization.Translate(Util.MioStringToString(text));

    /// <summary>Runs the example in a game folder of its own and returns what it printed.</summary>
    public static (string Output, string GameFolder) RunExample(string input, string? config = null)
    {
        string game = Directory.CreateTempSubdirectory("game").FullName;
        foreach (string file in new[] { "Example.dll", "Example.runtimeconfig.json", "MioModdingApi.dll", "MioGame.dll", "libkernel32.dll.so" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(game, file));
        if (config != null)
        {
            Directory.CreateDirectory(Path.Combine(game, "mods", "MioModdingApi"));
            File.WriteAllText(Path.Combine(game, "mods", "MioModdingApi", "mod-menu.json"), config);
        }

        string stubs = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(stubs, "stubs", "xdg-open")))
            stubs = Path.GetDirectoryName(stubs)!;
        ProcessStartInfo start = new("dotnet", [Path.Combine(game, "Example.dll")])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["PATH"] = Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        using Process example = Process.Start(start)!;
        example.StandardInput.Write(input);
        example.StandardInput.Close();
        string output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        return (output, game);
    }

    private sealed class TestMod : Mod
    {
        public override void Init()
        {
        }
    }
}
