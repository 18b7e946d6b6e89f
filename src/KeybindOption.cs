using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using MioGame;
using static MioGame.Input_state;

namespace MioModdingApi;

/// <summary>
/// A settings row for rebinding a key. A keyboard row holds a key or a mouse button, a
/// controller row holds a gamepad button, and an option can have both.
/// <see cref="IsDown"/>, <see cref="WasPressed"/> and <see cref="WasReleased"/> read the bound
/// inputs, and <see cref="Changed"/> fires when the binding changes.
/// </summary>
public sealed class KeybindOption : ModMenuOption {
    internal readonly unsafe Binding* Binding;

    /// <summary>
    /// The binding last reported through Changed. key_secondary is not part of it.
    /// </summary>
    private Binding known;

    /// <summary>The key that clears the binding while the player is rebinding it.</summary>
    public const Key ClearKey = Key.Delete;

    private const string ClearHint = "While rebinding, press Delete to clear.";

    private const string ControllerClearHint = "While rebinding, press Delete on the keyboard to clear.";

    internal unsafe KeybindOption(ModMenuPage page, string id, string title, string description,
        Key defaultKey, Mouse_button defaultMouse, Gamepad_button defaultButton,
        bool keyboard, bool controller) : base(page, id, title, description) {
        if (!keyboard && !controller) {
            throw new ArgumentException("A keybind needs a keyboard row, a controller row, or both.", nameof(keyboard));
        }

        // The keyboard half holds either a key or a mouse button, never both.
        if (defaultKey != Key.Key_dummy && defaultMouse != Mouse_button.Mouse_none) {
            throw new ArgumentException("A keybind's default is a key or a mouse button, not both.", nameof(defaultMouse));
        }

        HasKeyboard = keyboard;
        HasController = controller;
        // Defaults for a row the option does not have are forced to none.
        DefaultKey = keyboard ? defaultKey : Key.Key_dummy;
        DefaultMouseButton = keyboard ? defaultMouse : Mouse_button.Mouse_none;
        DefaultButton = controller ? defaultButton : Gamepad_button.Btn_none;

        // Gives "(Keyboard) Jump higher\nWhile rebinding, press Delete to clear.", or "(Keyboard)
        // While rebinding, press Delete to clear." with no description.
        KeyboardDescription = RowDescription("(Keyboard)", description, ClearHint);
        // Both row descriptions are registered even when the option has only one of the rows.
        KeyboardDescriptionKey = TitleKey + ".KEYBOARD_DESCRIPTION";
        Localization.AddString(KeyboardDescriptionKey, KeyboardDescription);

        ControllerDescription = RowDescription("(Controller)", description, ControllerClearHint);
        ControllerDescriptionKey = TitleKey + ".CONTROLLER_DESCRIPTION";
        Localization.AddString(ControllerDescriptionKey, ControllerDescription);

        // This allocation is never freed.
        Binding = (Binding*)NativeMemory.AllocZeroed((nuint)sizeof(Binding));
        // Write, not Set, so construction raises no Changed and saves nothing. Copying known
        // afterwards keeps PollNative from reporting the defaults.
        Write(DefaultKey, DefaultMouseButton, DefaultButton);
        known = *Binding;
    }

    private static string RowDescription(string device, string description, string hint)
        => string.IsNullOrEmpty(description) ? device + " " + hint : $"{device} {description}\n{hint}";

    /// <summary>The keyboard default the option starts at and <see cref="ResetToDefault"/> puts back.</summary>
    public Key DefaultKey { get; }

    /// <summary>The mouse button the option starts at, or <see cref="Mouse_button.Mouse_none"/>.</summary>
    public Mouse_button DefaultMouseButton { get; }

    /// <summary>The gamepad button the option starts at, or <see cref="Gamepad_button.Btn_none"/>.</summary>
    public Gamepad_button DefaultButton { get; }

    /// <summary>Runs when the key, mouse button or gamepad button changes.</summary>
    public event Action<KeybindOption>? Changed;

    /// <summary>True for a keyboard row, which writes only <see cref="Key"/> and the mouse button.</summary>
    public bool HasKeyboard { get; }

    /// <summary>True for a controller row, which writes only the gamepad slot.</summary>
    public bool HasController { get; }

    /// <summary>The row description on a keyboard row.</summary>
    internal string KeyboardDescription { get; }

    /// <summary>The row description on a controller row.</summary>
    internal string ControllerDescription { get; }

    /// <summary>The translation key of <see cref="KeyboardDescription"/>.</summary>
    internal string KeyboardDescriptionKey { get; }

    /// <summary>The translation key of <see cref="ControllerDescription"/>.</summary>
    internal string ControllerDescriptionKey { get; }

    /// <summary>
    /// The keyboard key a keybind uses. Setting a key clears the mouse button,
    /// and <see cref="Key.Key_dummy"/> clears the key.
    /// </summary>
    public unsafe Key Key {
        get => Binding->key_primary;
        // A real key clears the mouse button. Key_dummy clears only the key and keeps the mouse
        // button.
        set => Set(value, value != Key.Key_dummy ? Mouse_button.Mouse_none : Binding->mouse_btn, Binding->gamepad_button, true);
    }

    public unsafe Mouse_button MouseButton {
        get => Binding->mouse_btn;
        // A mouse button clears the key. Mouse_none clears only the mouse button and keeps the
        // key.
        set => Set(value != Mouse_button.Mouse_none ? Key.Key_dummy : Binding->key_primary, value, Binding->gamepad_button, true);
    }

    public unsafe Gamepad_button Button {
        get => Binding->gamepad_button;
        // On an option without a controller row, Write turns this into Btn_none, so setting it
        // changes nothing.
        set => Set(Binding->key_primary, Binding->mouse_btn, value, true);
    }

    /// <summary>True while any bound input is held down.</summary>
    public bool IsDown => Any(b => b.down);

    /// <summary>True when any bound input was pressed.</summary>
    public bool WasPressed => Any(b => b.pressed);

    /// <summary>True when any bound input was released.</summary>
    public bool WasReleased => Any(b => b.released);

    // Tests each bound slot against the game's input state.
    private unsafe bool Any(Func<Input_btn, bool> test) {
        // Taken by ref so the game's input state is read in place, not copied.
        ref var input = ref Globals.input.game;
        var key = Binding->key_primary;
        // The uint cast also makes negative values fail. Values outside these bounds are skipped,
        // not read.
        if (key != Key.Key_dummy && (uint)key < 512u) {
            if (test(input.kb.keys.keys.data[(int)key])) {
                return true;
            }
        }

        var mouse = Binding->mouse_btn;
        if (mouse != Mouse_button.Mouse_none && (uint)mouse < 6u) {
            if (test(input.mouse.buttons.data[(int)mouse])) {
                return true;
            }
        }

        var button = Binding->gamepad_button;
        if (button != Gamepad_button.Btn_none && (uint)button < 22u) {
            if (test(input.pad.buttons.data[(int)button])) {
                return true;
            }
        }

        return false;
    }

    internal override ModMenuRowKind RowKind => ModMenuRowKind.Keybind;

    internal override string[] ValueKeys => [];

    internal override int DefaultIndex => 0;

    private unsafe void Write(Key key, Mouse_button mouse, Gamepad_button button) {
        // Halves for a missing row are always forced to none, and key_secondary is always cleared.
        Binding->key_primary = HasKeyboard ? key : Key.Key_dummy;
        Binding->mouse_btn = HasKeyboard ? mouse : Mouse_button.Mouse_none;
        Binding->gamepad_button = HasController ? button : Gamepad_button.Btn_none;
        Binding->key_secondary = Key.Key_dummy;
    }

    private unsafe void Set(Key key, Mouse_button mouse, Gamepad_button button, bool save = true) {
        Write(key, mouse, button);
        // Compared after writing: an unchanged binding raises no Changed and is not saved.
        if (SameAs(known)) {
            return;
        }

        known = *Binding;
        NotifyChanged();
        if (save) {
            ModMenuConfig.Changed(this);
        }
    }

    private unsafe bool SameAs(Binding other) =>
        Binding->key_primary == other.key_primary &&
        Binding->mouse_btn == other.mouse_btn &&
        Binding->gamepad_button == other.gamepad_button;

    /// <summary>
    /// ApplyKeyboardMouse, ApplyButton and ClearButton write the binding without notifying. Their
    /// change is reported here on the next poll, with save: false.
    /// </summary>
    internal override unsafe void PollNative() {
        if (SameAs(known)) {
            return;
        }

        known = *Binding;
        NotifyChanged();
        ModMenuConfig.Changed(this, save: false);
    }

    /// <summary>Sets the option back to the default it was added with.</summary>
    public override void ResetToDefault() => Set(DefaultKey, DefaultMouseButton, DefaultButton);

    /// <summary>Unassigns the key, the mouse button and the gamepad button.</summary>
    public void Clear() => Set(Key.Key_dummy, Mouse_button.Mouse_none, Gamepad_button.Btn_none);

    /// <summary>
    /// What the keyboard and mouse half of a pressed change means on a keyboard row:
    /// Delete clears the key and the mouse button, a key replaces both, a mouse button
    /// replaces both, and anything else changes nothing. Only one of the two is recorded.
    /// </summary>
    internal unsafe void ApplyKeyboardMouse(Key key, Mouse_button mouse) {
        // Checked first so Delete clears instead of being bound. Rebinding can never bind Delete
        // itself, though the Key setter can.
        if (key == ClearKey) {
            Write(Key.Key_dummy, Mouse_button.Mouse_none, Binding->gamepad_button);
        } else if (key != Key.Key_dummy) {
            Write(key, Mouse_button.Mouse_none, Binding->gamepad_button);
        } else if (mouse != Mouse_button.Mouse_none) {
            Write(Key.Key_dummy, mouse, Binding->gamepad_button);
        }
    }

    /// <summary>A pressed gamepad button becomes the bound button; no button changes nothing.</summary>
    internal unsafe void ApplyButton(Gamepad_button button) {
        if (button != Gamepad_button.Btn_none) {
            // Writes directly, bypassing Write, so this does not check HasController.
            Binding->gamepad_button = button;
        }
    }

    /// <summary>Unassigns only the controller button, the keyboard keys stay.</summary>
    internal unsafe void ClearButton() => Binding->gamepad_button = Gamepad_button.Btn_none;

    private protected override void RaiseChanged() => Changed?.Invoke(this);

    /// <summary>
    /// Saved by enum name, not number. A value without a name is saved as the matching none name.
    /// </summary>
    internal override unsafe JsonNode ToJson() => new JsonObject {
        ["key"] = Enum.GetName(Binding->key_primary) ?? nameof(Key.Key_dummy),
        ["mouse"] = Enum.GetName(Binding->mouse_btn) ?? nameof(Mouse_button.Mouse_none),
        ["button"] = Enum.GetName(Binding->gamepad_button) ?? nameof(Gamepad_button.Btn_none)
    };

    internal override unsafe void FromJson(JsonNode node) {
        if (node is not JsonObject obj) {
            return;
        }

        // A missing or unparsable field keeps the current binding for that slot.
        var key = Parse(obj["key"], Binding->key_primary);
        var mouse = Parse(obj["mouse"], Binding->mouse_btn);
        var button = Parse(obj["button"], Binding->gamepad_button);
        if (key != Key.Key_dummy) {
            mouse = Mouse_button.Mouse_none; // the keyboard half records one of keys and mouse buttons
        }

        // save: false, so loading does not request a save. Write still drops halves of rows the
        // option lacks.
        Set(key, mouse, button, false);
    }

    private static T Parse<T>(JsonNode? node, T fallback) where T : struct, Enum {
        // Case-sensitive. Enum.TryParse also accepts a numeric string, even one that is not a
        // defined member.
        if (node is JsonValue value && value.TryGetValue<string>(out var text) && Enum.TryParse<T>(text, out var parsed)) {
            return parsed;
        }

        return fallback;
    }
}
