/*
 * Exercises the ModMenu registry and the option types through their public API. It covers
 * registering pages and options, value changes and their Changed events, resetting, saving to the
 * mod-menu JSON file, and the rules each option keeps on range, step and keybind halves. Pages
 * come from Start.Page, and some tests expect a saved value to be in place already, such as the
 * "saved" and "shapes" pages. The written file is read back with System.Text.Json to check what
 * was stored.
 */
using System.Text.Json.Nodes;
using MioGame;

namespace MioModdingApi.Tests;

public class ModMenuTests
{
    [Fact]
    public void AModRegistersOnePageWithItsOptions()
    {
        ModMenuPage page = Start.Page("register");
        ToggleOption toggle = page.RegisterToggle("toggle", "Toggle");
        page.RegisterChoice("choice", "Choice", ["a", "b"]);
        page.RegisterNumber("number", "Number", 0, 10);
        page.RegisterButton("button", "Button");
        page.RegisterKeybind("keybind", "Keybind", Key.K);

        // With no display name given, the id followed by " mod" is used.
        Assert.Equal("register mod", page.DisplayName);
        Assert.Equal(5, page.Options.Count);
        // Registering an id again returns the page already there and keeps its first name, while a
        // repeated option id on a page throws.
        Assert.Same(page, ModMenu.RegisterMod("register", "Another name"));
        Assert.True(ModMenu.TryGetPage("register", out ModMenuPage? found));
        Assert.Same(page, found);
        Assert.Same(toggle, ModMenu.GetOption<ToggleOption>("register", "toggle"));
        // GetOption returns null both for the wrong option type and for an unknown mod id.
        Assert.Null(ModMenu.GetOption<ChoiceOption>("register", "toggle"));
        Assert.Null(ModMenu.GetOption<ToggleOption>("nobody", "toggle"));
        Assert.Throws<ArgumentException>(() => page.RegisterToggle("toggle", "Again"));
    }

    [Fact]
    public void SettingAValueRaisesChangedOnceAndResetPutsTheDefaultsBack()
    {
        ModMenuPage page = Start.Page("values");
        ToggleOption toggle = page.RegisterToggle("toggle", "Toggle");
        ChoiceOption choice = page.RegisterChoice("choice", "Choice", ["low", "mid", "high"], 1);
        NumberOption number = page.RegisterNumber("number", "Number", 0, 100, 10, 50);
        KeybindOption keybind = page.RegisterKeybind("keybind", "Keybind", Key.K);
        // One counter serves all four options, so it counts events raised rather than assignments.
        int changes = 0;
        toggle.Changed += _ => changes++;
        choice.Changed += _ => changes++;
        number.Changed += _ => changes++;
        keybind.Changed += _ => changes++;

        // Assigning the value an option already holds raises nothing. The second toggle and
        // keybind assignments are silent, so seven assignments give five events: toggle, two
        // choice changes, number and keybind.
        toggle.Value = true;
        toggle.Value = true;
        choice.SelectedIndex = 2;
        // Setting Value by name selects that name's index, here 0.
        choice.Value = "low";
        // 37 snaps to the nearest step of 10, giving 40.
        number.Value = 37;
        keybind.Key = Key.L;
        keybind.Key = Key.L;
        Assert.Equal(5, changes);
        Assert.Equal((true, 0, 40, Key.L), (toggle.Value, choice.SelectedIndex, number.Value, keybind.Key));
        Assert.Throws<ArgumentException>(() => choice.Value = "none");

        // All four options differ from their defaults, so the reset raises four more events and
        // the count goes from 5 to 9.
        page.ResetToDefaults();
        Assert.Equal(9, changes);
        Assert.Equal((false, "mid", 50, Key.K), (toggle.Value, choice.Value, number.Value, keybind.Key));
    }

    [Fact]
    public void AThrowingHandlerIsLoggedAndTheChangeStillCounts()
    {
        ModMenuPage page = Start.Page("throwing");
        ToggleOption toggle = page.RegisterToggle("toggle", "Toggle");
        toggle.Changed += _ => throw new InvalidOperationException("changed");
        // The handler throws, yet the value is still written under mod id then option id. The
        // failure is logged with both ids, so a failing handler does not stop the save.
        toggle.Value = true;
        Assert.True((bool)JsonNode.Parse(File.ReadAllText(Start.ConfigFile))!["throwing"]!["toggle"]!);
        Assert.Contains(Start.Log, line => line.Contains("a Changed handler for throwing/toggle threw"));
    }

    [Fact]
    public void AValueSetFromCodeIsSavedInModMenuJson()
    {
        ChoiceOption choice = Start.Page("saving").RegisterChoice("choice", "Choice", ["low", "high"]);
        choice.Value = "high";
        // A choice is stored by its name, not its index.
        Assert.Equal("high", (string?)JsonNode.Parse(File.ReadAllText(Start.ConfigFile))!["saving"]!["choice"]);
    }

    [Fact]
    public void AnOptionStartsAtTheValueSavedBeforeTheStart()
    {
        // The saved value 7 is applied at registration, while DefaultValue stays at 0.
        NumberOption number = Start.Page("saved").RegisterNumber("number", "Number", 0, 10);
        Assert.Equal((7, 0), (number.Value, number.DefaultValue));
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("{\"MioModdingApi\":{},\"MioModdingApi\":{}}")]
    public void AnUnreadableFileIsKeptAsBroken(string config)
    {
        (string output, string game) = Start.RunExample("quit\n", config);
        // Both malformed text and a duplicate top-level key count as unreadable, and the exact
        // text is kept beside the config as mod-menu.json.broken.
        Assert.Contains("could not read", output);
        Assert.Equal(config, File.ReadAllText(Path.Combine(game, "mods", "MioModdingApi", "mod-menu.json.broken")));
    }

    [Fact]
    public void NumbersKeepToTheirRangeAndStep()
    {
        ModMenuPage page = Start.Page("numbers");
        NumberOption number = page.RegisterNumber("number", "Number", 0, 10, 3, 5);
        // 10 is not reachable in steps of 3 from 0, and the default 5 snaps to the nearest value.
        Assert.Equal((9, 6), (number.Max, number.DefaultValue));
        // A value above the range clamps to the reachable maximum 9, not to 10, and one below
        // clamps to the minimum.
        number.Value = 100;
        Assert.Equal(9, number.Value);
        number.Value = -5;
        Assert.Equal(0, number.Value);

        // A zero step, a minimum above the maximum, and a range of 0 to 1000 in the default step
        // all throw. None of them is added, so "number" stays the page's only option.
        Assert.Throws<ArgumentOutOfRangeException>(() => page.RegisterNumber("step", "Step", 0, 10, 0));
        Assert.Throws<ArgumentException>(() => page.RegisterNumber("range", "Range", 10, 0));
        Assert.Throws<ArgumentException>(() => page.RegisterNumber("many", "Many", 0, 1000));
        Assert.Single(page.Options);
    }

    [Fact]
    public void AKeybindHoldsAKeyOrAMouseButtonAndOnlyTheHalvesItHas()
    {
        ModMenuPage page = Start.Page("keybinds");
        // A keybind default may hold a key or a mouse button but not both, and at least one of
        // keyboard or controller must be allowed.
        Assert.Throws<ArgumentException>(() => page.RegisterKeybind("both", "Both", Key.K, defaultMouseButton: Mouse_button.Mouse_left));
        Assert.Throws<ArgumentException>(() => page.RegisterKeybind("none", "None", keyboard: false, controller: false));

        // With controller turned off, the gamepad half is dropped, so both the default and a later
        // Button assignment read Btn_none.
        KeybindOption keyboard = page.RegisterKeybind("keyboard", "Keyboard", Key.K, Gamepad_button.Btn_a, controller: false);
        keyboard.Button = Gamepad_button.Btn_b;
        Assert.Equal((Gamepad_button.Btn_none, Gamepad_button.Btn_none), (keyboard.DefaultButton, keyboard.Button));
        // Setting a mouse button replaces the key with Key_dummy, and setting a key clears the
        // mouse button, so the keyboard half holds only one of the two.
        keyboard.MouseButton = Mouse_button.Mouse_right;
        Assert.Equal((Key.Key_dummy, Mouse_button.Mouse_right), (keyboard.Key, keyboard.MouseButton));
        keyboard.Key = Key.L;
        Assert.Equal((Key.L, Mouse_button.Mouse_none), (keyboard.Key, keyboard.MouseButton));

        // With keyboard turned off, the key reads Key_dummy, and Clear empties the gamepad button.
        KeybindOption controller = page.RegisterKeybind("controller", "Controller", Key.K, Gamepad_button.Btn_a, keyboard: false);
        Assert.Equal((Key.Key_dummy, Gamepad_button.Btn_a), (controller.Key, controller.Button));
        controller.Clear();
        Assert.Equal(Gamepad_button.Btn_none, controller.Button);
    }

    [Fact]
    public void SavedValuesLoadByTheirShapeAndSaveByName()
    {
        // The file held "yes" for the toggle, a choice that is gone, and a key beside a mouse button.
        ModMenuPage page = Start.Page("shapes");
        ToggleOption toggle = page.RegisterToggle("toggle", "Toggle", true);
        ChoiceOption choice = page.RegisterChoice("choice", "Choice", ["Here", "There"], 1);
        KeybindOption keybind = page.RegisterKeybind("keybind", "Keybind", Key.J);
        // The missing choice name falls back to the default index 1, "There".
        Assert.Equal((true, "There"), (toggle.Value, choice.Value));
        // Of the saved key and mouse button only the key K is kept, together with the saved
        // gamepad button X, and the registered default J is not used.
        Assert.Equal((Key.K, Mouse_button.Mouse_none, Gamepad_button.Btn_x), (keybind.Key, keybind.MouseButton, keybind.Button));

        // Each half is saved by its enum name, and once a mouse button is chosen the key is
        // written as Key_dummy.
        keybind.MouseButton = Mouse_button.Mouse_middle;
        JsonNode saved = JsonNode.Parse(File.ReadAllText(Start.ConfigFile))!["shapes"]!["keybind"]!;
        Assert.Equal("""{"key":"Key_dummy","mouse":"Mouse_middle","button":"Btn_x"}""", saved.ToJsonString());
    }
}
