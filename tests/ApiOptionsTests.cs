/*
 * Drives the API's own mod page and the game's log file. It checks that the debug_mode toggle
 * switches the metagame debug flags and carries over to the next run, that the open-mods-folder
 * row lists the mods folder, and that loader lines reach the game's log file.
 */
using MioGame;

namespace MioModdingApi.Tests;

/// <summary>The API's own page, and the log in the game's log file.</summary>
public class ApiOptionsTests
{
    [Fact]
    public void DebugModeTurnsOnFromTheModsScreenAndAtAStartWhereItIsSaved()
    {
        ModMenuPage api = Start.ApiPage;
        // Both flags are cleared first, so the assertion after Right shows that the toggle set
        // them and not an earlier test.
        Globals.metagame.debug_allowed = false;
        Globals.metagame.debug_enabled = false;
        Start.OpenScreen(api);
        Start.Press(Key.Right);
        Assert.True(Globals.metagame.debug_allowed && Globals.metagame.debug_enabled);
        Assert.Contains("[Modding API] [ModMenu] debug mode turned on (debug_enabled=True)", Start.Log);
        // Turning it off leaves debug mode on until the next start.
        Start.Press(Key.Left);
        // The option's own value follows the row back to false, even though the game flag stays
        // on.
        Assert.False(api.GetOption<ToggleOption>("debug_mode")!.Value);
        Assert.True(Globals.metagame.debug_enabled);

        // RunExample plays the input lines in a new run with this JSON as the saved config. Each
        // blank line gives one frame, and debug mode reads off on frame 1 and on from frame 2.
        string output = Start.RunExample("\n\nquit\n", """{ "MioModdingApi": { "debug_mode": true } }""").Output;
        Assert.Contains("== frame 1 ==\ndebug mode: off\n== frame 2 ==\ndebug mode: on\n", output);
    }

    [Fact]
    public void OpenModsFolderShowsTheModsFolderInTheFileBrowser()
    {
        (string output, string game) = Start.RunExample("settings without-tabs\nDown\nEnter\nEnter\nDown\nEnter\nquit\n", "{}");
        Assert.Contains($"file browser: {game}/mods/\n  MioModdingApi\n", output);
    }

    [Fact]
    public void TheLogGoesIntoTheGameLogFile()
    {
        string Read()
        {
            using FileStream file = new(Game_loop.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(file).ReadToEnd();
        }

        // The game opens its log file a few frames after the start.
        for (int i = 0; i < 3; i++)
            Start.Press();
        Assert.StartsWith("[loader] loading Modding API (MioModdingApi)\n", Read());
        // Opening a page for a new mod id writes its loader line, so that line must be the last
        // one in the file.
        Start.Page("logging");
        Assert.EndsWith("[loader] loading logging mod (logging)\n", Read());
    }
}
