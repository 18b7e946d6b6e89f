/*
 * Plays the Mods screens through the Settings window with simulated key, mouse and gamepad
 * presses. It checks rows, descriptions, option values, saving, keybind capture, reset
 * confirmation, and the way back to host pages. The pages "screen" and "other" are static and
 * registered once for the class. xUnit builds a new instance for each test, so the constructor's
 * reset keeps one test's values out of the next. Rows and pages are read through Start helpers
 * over pointers into the game's settings structures. Page index 6 is shared between the mod list,
 * a mod's screen and a host page's own rows.
 */
using System.Text.Json.Nodes;
using MioGame;

namespace MioModdingApi.Tests;

/// <summary>The Mods screens, used in the stand-in game's Settings window as a player would.</summary>
public unsafe class ScreenTests
{
    /// <summary>
    /// This description is what the list shows while the mod's row is hovered.
    /// </summary>
    private static readonly ModMenuPage page = Start.Page("screen", "Options for the screen tests.");
    private static readonly ToggleOption toggle = page.RegisterToggle("toggle", "Toggle");
    private static readonly ChoiceOption choice = page.RegisterChoice("choice", "Choice", ["low", "mid", "high"]);
    private static readonly NumberOption number = page.RegisterNumber("number", "Number", 0, 100, 10, 50);
    private static readonly ButtonOption button = page.RegisterButton("button", "Button");
    /// <summary>
    /// Registering both halves gives two Keybind rows, one for the key and one for the gamepad
    /// button below it.
    /// </summary>
    private static readonly KeybindOption keybind = page.RegisterKeybind("keybind", "Keybind", Key.J, Gamepad_button.Btn_x);
    /// <summary>
    /// A second mod's toggle, used to check that reset touches only the screen page.
    /// </summary>
    private static readonly ToggleOption other = Start.Page("other").RegisterToggle("toggle", "Toggle");

    public ScreenTests() => page.ResetToDefaults();

    /// <summary>
    /// Pages without options are left out of the list, so this index counts only pages that have
    /// options.
    /// </summary>
    private static int ListIndex => ModMenu.Pages.Where(p => p.Options.Count > 0).ToList().IndexOf(page);

    [Fact]
    public void TheModsRowOpensTheListAndAModScreen()
    {
        // Passing false opens Settings without tabs, with the Mods row on page 0 below Show hints.
        // The empty Press steps a frame so the rows exist before they are read.
        Game_loop.OpenSettings(false);
        Start.Press();
        Assert.Equal(new[] { ">Show hints", "Mods" }, Start.Rows(0));
        Start.Press(Key.Down);
        Start.Press(Key.Enter);
        string[] titles = ModMenu.Pages.Where(p => p.Options.Count > 0).Select(p => p.DisplayName).ToArray();
        Assert.Equal(titles, Start.Rows(6).Select(row => row.TrimStart('>')));
        // The API's own page comes first and shows its description while hovered.
        Assert.Equal(">Modding API", Start.Rows(6)[0]);
        Assert.Equal("Core API for modifying MIO.", Start.Description(6));

        for (int i = 0; i < ListIndex; i++)
            Start.Press(Key.Down);
        Assert.Equal("Options for the screen tests.", Start.Description(6));
        Start.Press(Key.Enter);
        Assert.Equal(new[] { ">Toggle", "Choice", "Number", "Button", "Keybind", "Keybind" }, Start.Rows(6));

        // Two Escapes go from the mod screen back to the list and then to page 0, with the Mods
        // row still hovered.
        Start.Press(Key.Escape);
        Start.Press(Key.Escape);
        Assert.Equal(0, Game_loop.Settings->page_opened);
        Assert.Equal(new[] { "Show hints", ">Mods" }, Start.Rows(0));
    }

    [Fact]
    public void ChangingARowChangesTheOptionRunsChangedAndSaves()
    {
        int changes = 0;
        // A local function, so the same delegate can be removed afterwards from the static toggle,
        // which outlives this test.
        void Count(bool value) => changes++;
        toggle.Changed += Count;
        Start.OpenScreen(page);
        // Right turns the toggle on, Right moves the choice from low to mid, and Left takes the
        // number down one step of 10 from 50 to 40. Only the toggle handler counts, once.
        Start.Press(Key.Right);
        Start.Press(Key.Down);
        Start.Press(Key.Right);
        Start.Press(Key.Down);
        Start.Press(Key.Left);
        toggle.Changed -= Count;
        Assert.Equal((true, "mid", 40, 1), (toggle.Value, choice.Value, number.Value, changes));
        JsonNode saved = JsonNode.Parse(File.ReadAllText(Start.ConfigFile))!["screen"]!;
        Assert.Equal((true, "mid", 40), ((bool)saved["toggle"]!, (string?)saved["choice"], (int)saved["number"]!));

        // A value set from code reaches the row after a frame: 90 is the tenth step from 0, which
        // is index 9.
        number.Value = 90;
        Start.Press();
        Assert.Equal(9, Start.Row(6, 2)->current_choice);
    }

    [Fact]
    public void ConfirmingAButtonRowRunsPressed()
    {
        int presses = 0;
        void Count() => presses++;
        button.Pressed += Count;
        Start.OpenScreen(page);
        // Three Downs reach the Button row, the fourth row.
        for (int i = 0; i < 3; i++)
            Start.Press(Key.Down);
        Start.Press(Key.Enter);
        button.Pressed -= Count;
        Assert.Equal(1, presses);
        // Confirming runs Pressed once and stays on the mod screen with the row still hovered.
        Assert.Equal(6, Game_loop.Settings->page_opened);
        Assert.Equal(">Button", Start.Rows(6)[3]);
    }

    [Fact]
    public void KeybindRowsRebindFromTheKeyboardAndTheController()
    {
        // Taken by ref so that later reads see the live vanilla bindings.
        ref Input_state.Game input = ref Globals.input.game;
        Start.OpenScreen(page);
        for (int i = 0; i < 4; i++)
            Start.Press(Key.Down);
        // Each Enter starts listening on the keybind row, and the next press becomes the binding.
        // Delete clears that half instead of binding Delete.
        Start.Press(Key.Enter);
        Start.Press(Key.K);
        Assert.Equal(Key.K, keybind.Key);
        Start.Press(Key.Enter);
        Start.Press(Mouse_button.Mouse_right);
        Assert.Equal((Key.Key_dummy, Mouse_button.Mouse_right), (keybind.Key, keybind.MouseButton));
        Start.Press(Key.Enter);
        Start.Press(Key.Delete);
        Assert.Equal((Key.Key_dummy, Mouse_button.Mouse_none), (keybind.Key, keybind.MouseButton));
        // The vanilla up action has this key too, and keeps it.
        Start.Press(Key.Enter);
        Start.Press(Key.Up);
        Assert.Equal((Key.Up, Key.Up), (keybind.Key, input.bindings.data[(int)MioGame.Action.up].key_primary));

        // The second Keybind row holds the gamepad button. After binding Y, the vanilla reset
        // action still reads Y.
        Start.Press(Key.Down);
        Start.Press(Key.Enter);
        Start.Press(Gamepad_button.Btn_y);
        Assert.Equal((Gamepad_button.Btn_y, Gamepad_button.Btn_y), (keybind.Button, input.bindings.data[(int)MioGame.Action.reset].gamepad_button));
        Start.Press(Key.Enter);
        Start.Press(Key.Delete);
        Assert.Equal(Gamepad_button.Btn_none, keybind.Button);
        // After the Delete, the window is no longer waiting for input.
        Assert.False(Game_loop.Settings->listening_input);

        // Up is now the keybind's key, so pressing it outside listening sets WasPressed.
        Start.Press(Key.Up);
        Assert.True(keybind.WasPressed);
    }

    [Fact]
    public void ResetAnsweredYesPutsOnlyThatModsOptionsBack()
    {
        toggle.Value = true;
        other.Value = true;
        Start.OpenScreen(page);
        // Backspace first asks for confirmation, and Escape answers no, so the values stay as they
        // were.
        Start.Press(Key.Backspace);
        Assert.True(Game_loop.Settings->confirm_window.window_open);
        Start.Press(Key.Escape);
        Assert.True(toggle.Value);

        Start.Press(Key.Backspace);
        // Enter answers yes. Only the screen page resets, the other mod's toggle stays on, and the
        // toggle row shows choice 0.
        Start.Press(Key.Enter);
        Assert.Equal((false, true), (toggle.Value, other.Value));
        Assert.Equal(0, Start.Row(6, 0)->current_choice);

        // Back on the list, Backspace opens no confirmation window.
        Start.Press(Key.Escape);
        Start.Press(Key.Backspace);
        Assert.False(Game_loop.Settings->confirm_window.window_open);
    }

    [Fact]
    public void BackFromAModScreenReturnsToItsRowAndTheHostPageGetsItsRowsBack()
    {
        Game_loop.OpenSettings(true);
        Start.Press();
        // Six Rights move from the Game tab to the Mods tab.
        for (int i = 0; i < 6; i++)
            Start.Press(Key.Right);
        Start.Press(Key.Enter);
        for (int i = 0; i < ListIndex; i++)
            Start.Press(Key.Down);
        Start.Press(Key.Enter);
        Start.Press(Key.Escape);
        // Escape from the mod screen returns to the list with that mod's row hovered.
        Assert.Equal(">screen mod", Start.Rows(6)[ListIndex]);

        // Back to the Mods tab, then to page 6 through the Controller tab and page 4.
        Start.Press(Key.Escape);
        Start.Press(Key.Left);
        Start.Press(Key.Left);
        Start.Press(Key.Enter);
        Start.Press(Key.Enter);
        // Page 6 shows the Controller page's own binding rows again, so the rows the list borrowed
        // were given back.
        Assert.Equal(new[] { ">up", "down", "left", "right", "back", "reset", "confirm" }, Start.Rows(6));
    }

    [Fact]
    public void TheModsTabPreviewsTheListAndOpensIt()
    {
        Game_loop.OpenSettings(true);
        Start.Press();
        List<string> Tabs()
        {
            List<string> tabs = [];
            // Walks the tab bar's child nodes in order and marks the hovered one with ">", as the
            // row helpers do.
            for (Node2* tab = Game_loop.Settings->tab_bar->first_child; tab != null; tab = tab->next_sibling)
                tabs.Add((Start.Hovered(new() { d = tab->interactive }) ? ">" : "") + Start.Text(tab->first_child->text));
            return tabs;
        }
        Assert.Equal(new[] { ">Game", "Video", "Audio", "Keyboard", "Controller", "Accessibility", "Mods" }, Tabs());
        Assert.Equal(new[] { "Show hints" }, Start.Rows(0));

        for (int i = 0; i < 6; i++)
            Start.Press(Key.Right);
        Ui_settings.Page* host = Start.SettingsPage(6);
        // Hovering the Mods tab fills page 6 with one row per page with options and shows it as a
        // preview. Moving off the tab restores the page's own 7 rows.
        Assert.Equal(ModMenu.Pages.Count(p => p.Options.Count > 0), (int)host->widget_list.count);
        Assert.NotEqual(Ui_element.Status.Hidden, host->contents.d->element.status);
        Start.Press(Key.Left);
        Assert.Equal(7u, host->widget_list.count);

        Start.Press(Key.Right);
        Start.Press(Key.Enter);
        // Enter opens the previewed list, and Escape closes it back to no page open, which is -1,
        // with the Mods tab still hovered.
        Assert.Equal(6, Game_loop.Settings->page_opened);
        Start.Press(Key.Escape);
        Assert.Equal(-1, Game_loop.Settings->page_opened);
        Assert.Equal(">Mods", Tabs()[^1]);
    }
}
