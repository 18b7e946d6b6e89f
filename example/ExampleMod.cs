/*
 * Sets up a mod page with a toggle, a choice, a number, a button and a keybind, and logs each
 * change through the options' Changed events. The button flips the toggle from code. Update is
 * attached as a suffix of the metagame's update, so it runs on each call of that update and polls
 * the keybind for presses.
 */
using MioGame;
using MioModdingApi;
using MioModLoader;

/// <summary>A short mod with one option of each kind; it logs what happens to them.</summary>
internal sealed class ExampleMod : Mod
{
    /// <summary>
    /// Assigned only in Init and read in Update, which is hooked as Init's last step, so the null!
    /// placeholder is never read.
    /// </summary>
    private KeybindOption keybind = null!;

    public override unsafe void Init()
    {
        ModMenuPage page = ModMenu.RegisterMod(this, description: "One option of each kind.");
        ToggleOption toggle = page.RegisterToggle("toggle", "Toggle", description: "Turns something on or off.");
        toggle.Changed += value => LogMessage($"toggle changed to {value}");
        ChoiceOption choice = page.RegisterChoice("choice", "Choice", ["Low", "Medium", "High"], 1);
        choice.Changed += _ => LogMessage($"choice changed to {choice.Value}");
        NumberOption number = page.RegisterNumber("number", "Number", 0, 100, 10, 50, "A number in steps of ten.", "{0}%");
        number.Changed += value => LogMessage($"number changed to {value}");
        // Sets the toggle from code, which shows in its row.
        page.RegisterButton("button", "Flip the toggle", () =>
        {
            LogMessage("button pressed");
            toggle.Value = !toggle.Value;
        });
        keybind = page.RegisterKeybind("keybind", "Keybind", Key.J, Gamepad_button.Btn_x, description: "Logs when pressed.");
        keybind.Changed += option => LogMessage($"keybind changed to {option.Key}, {option.MouseButton}, {option.Button}");
        On.MioGame.On_Metagame.update.Suffix += Update;
    }

    private unsafe void Update(Metagame* self)
    {
        if (keybind.WasPressed)
            LogMessage("keybind pressed");
    }
}
