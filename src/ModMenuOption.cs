using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using MioGame;

namespace MioModdingApi;

/// <summary>
/// One option in a mod's settings page. The current value lives in one native int: 0 or 1 for
/// a <see cref="ToggleOption"/> and the index of the current value for a
/// <see cref="ChoiceOption"/> or a <see cref="NumberOption"/>. <see cref="PollNative"/> picks up
/// changes written there from outside.
/// </summary>
public abstract class ModMenuOption {
    // The current value, a native int. It is never freed.
    internal readonly unsafe int* Cell;

    // The value the last Changed event reported, so that one is not raised again for the
    // same change.
    private int knownIndex;

    /// <summary>
    /// Set only after SetIndex writes a new value from managed code. PollNative leaves it alone
    /// because that change arrived through the cell itself.
    /// </summary>
    internal bool RowNeedsSync;

    private protected unsafe ModMenuOption(ModMenuPage page, string id, string title, string description) {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        Page = page;
        Id = id;
        Title = title;
        Description = description;
        // Zeroed so the cell holds 0 until the derived constructor calls InitIndex. The base
        // cannot call it, because DefaultIndex and ValueKeys read fields the derived constructor
        // has not set yet.
        Cell = (int*)NativeMemory.AllocZeroed(sizeof(int));
        // For ModId "MyMod" and id "Speed" this gives "MIO_MODDING_API.MOD_MENU.MyMod.Speed", and
        // the title key is that plus ".TITLE".
        var key = ModMenu.KeyPrefix + page.ModId + "." + id;
        TitleKey = key + ".TITLE";
        Localization.AddString(TitleKey, title);
        // Without a description no description string is registered.
        DescriptionKey = "";
        if (!string.IsNullOrEmpty(description)) {
            DescriptionKey = key + ".DESCRIPTION";
            Localization.AddString(DescriptionKey, description);
        }
    }

    /// <summary>The mod this option is in.</summary>
    public ModMenuPage Page { get; }

    /// <summary>The id the option was added with.</summary>
    public string Id { get; }

    /// <summary>The name shown next to the option.</summary>
    public string Title { get; }

    /// <summary>The description the game shows for the option, or "" for none.</summary>
    public string Description { get; }

    internal string TitleKey { get; }

    internal string DescriptionKey { get; }

    internal virtual bool IsToggle => false;

    internal virtual bool HasValue => true;

    internal virtual ModMenuRowKind RowKind => ModMenuRowKind.Choice;

    internal abstract string[] ValueKeys { get; }

    internal abstract int DefaultIndex { get; }

    /// <summary>
    /// Writes the default without raising Changed or saving. Setting knownIndex keeps the first
    /// PollNative from reporting the default as a change.
    /// </summary>
    private protected unsafe void InitIndex() {
        WriteIndex(DefaultIndex);
        knownIndex = DefaultIndex;
    }

    internal int Index => ReadIndex();

    private unsafe int ReadIndex() {
        // A button has no ValueKeys, so the clamp below would get max -1. Math.Clamp throws when
        // max is less than min.
        if (!HasValue) {
            return 0;
        }

        // Clamped so a stray native value stays a valid index: with 3 choices, a cell holding 7
        // reads as 2 and -1 reads as 0.
        return Math.Clamp(IsToggle ? *(byte*)Cell : *Cell, 0, ValueKeys.Length - 1);
    }

    private unsafe void WriteIndex(int index) {
        if (IsToggle) {
            // Only the low byte holds a toggle's state, everything above it stays 0.
            *Cell = 0;
            *(byte*)Cell = (byte)(index != 0 ? 1 : 0);
        } else {
            *Cell = index;
        }
    }

    private protected void SetIndex(int index, bool save) {
        // Out-of-range requests are pulled in: SelectedIndex = 10 with 3 choices stores 2.
        index = Math.Clamp(index, 0, ValueKeys.Length - 1);
        // Skips only when both the last reported value and the cell agree. A change the game wrote
        // but PollNative has not seen yet is still overwritten and reported.
        if (index == knownIndex && ReadIndex() == index) {
            return;
        }

        WriteIndex(index);
        knownIndex = index;
        RowNeedsSync = true;
        // Handlers run before the save is requested and already read the new value.
        NotifyChanged();
        if (save) {
            ModMenuConfig.Changed(this);
        }
    }

    internal virtual void PollNative() {
        if (!HasValue) {
            return;
        }

        // The change came from outside, so it is reported but only passed on with save: false.
        var index = ReadIndex();
        if (index == knownIndex) {
            return;
        }

        knownIndex = index;
        NotifyChanged();
        ModMenuConfig.Changed(this, save: false);
    }

    private protected abstract void RaiseChanged();

    private protected void NotifyChanged() {
        // A throwing handler is logged and swallowed, so the value still counts as known and the
        // save still happens.
        try {
            RaiseChanged();
        } catch (Exception ex) {
            ModMenu.Log($"a Changed handler for {Page.ModId}/{Id} threw: {ex}");
        }
    }

    /// <summary>Sets the option back to the default it was added with.</summary>
    public virtual void ResetToDefault() {
        if (HasValue) {
            // A button has no value, so resetting it does nothing.
            SetIndex(DefaultIndex, true);
        }
    }

    // The localization key of the index-th value.
    private protected string ValueKey(int index) {
        // For option "MyMod.Speed" and index 2 this gives
        // "MIO_MODDING_API.MOD_MENU.MyMod.Speed.VALUE.2".
        return ModMenu.KeyPrefix + Page.ModId + "." + Id + ".VALUE." + index;
    }

    internal abstract JsonNode ToJson();

    internal abstract void FromJson(JsonNode node);
}

/// <summary>An option the player turns on or off.</summary>
public sealed class ToggleOption : ModMenuOption {
    /// <summary>
    /// The order matters: index 0 is off and index 1 is on, matching the 0/1 in the cell.
    /// </summary>
    private static readonly string[] YesNoKeys = [
        "UI_MENU_SETTINGS_BOOL_NO", // index 0: off
        "UI_MENU_SETTINGS_BOOL_YES" // index 1: on
    ];

    internal ToggleOption(ModMenuPage page, string id, string title, string description,
        bool defaultValue) : base(page, id, title, description) {
        DefaultValue = defaultValue;
        InitIndex();
    }

    /// <summary>The value the option starts at and Reset to Defaults puts back.</summary>
    public bool DefaultValue { get; }

    /// <summary>
    /// The state to show and act from. Reading it also picks up a change the game just made
    /// from the Settings screen. Setting it redraws the option and saves it.
    /// </summary>
    public bool Value { get => Index != 0; set => SetIndex(value ? 1 : 0, true); }

    /// <summary>Runs when the option's value changes.</summary>
    public event Action<bool>? Changed;

    private protected override void RaiseChanged() => Changed?.Invoke(Value);

    internal override string[] ValueKeys => YesNoKeys;

    internal override bool IsToggle => true;

    internal override int DefaultIndex => DefaultValue ? 1 : 0;

    internal override JsonNode ToJson() => JsonValue.Create(Value);

    internal override void FromJson(JsonNode node) {
        // Anything but a JSON bool is ignored and the current value stays.
        if (node is JsonValue value && value.TryGetValue<bool>(out var on)) {
            SetIndex(on ? 1 : 0, false);
        }
    }
}

/// <summary>An option the player picks one choice for from a list.</summary>
public sealed class ChoiceOption : ModMenuOption {
    private readonly string[] choices;
    private readonly string[] valueKeys;
    private readonly int defaultIndex;

    internal ChoiceOption(ModMenuPage page, string id, string title, string description,
        IReadOnlyList<string> choices, int defaultIndex) : base(page, id, title, description) {
        ArgumentNullException.ThrowIfNull(choices);
        if (choices.Count == 0) {
            throw new ArgumentException("A choice option needs at least one choice.", nameof(choices));
        }

        if (defaultIndex < 0 || defaultIndex >= choices.Count) {
            throw new ArgumentOutOfRangeException(nameof(defaultIndex));
        }

        // Copied, so later changes to the caller's list cannot shift indices or desync the value
        // keys.
        this.choices = choices.ToArray();
        this.defaultIndex = defaultIndex;
        valueKeys = new string[this.choices.Length];
        for (var i = 0; i < this.choices.Length; i++) {
            valueKeys[i] = ValueKey(i);
            Localization.AddString(valueKeys[i], this.choices[i]);
        }

        InitIndex();
    }

    /// <summary>The choices to pick one of, in the order they carry their index in.</summary>
    public IReadOnlyList<string> Choices => choices;

    /// <summary>The index of the chosen choice. Setting it redraws the option and saves it.</summary>
    public int SelectedIndex { get => Index; set => SetIndex(value, true); }

    /// <summary>
    /// The chosen choice's text. Reading it also picks up a change the game just made from the
    /// Settings screen. Setting it looks the text up in <see cref="Choices"/>, redraws the
    /// option, saves it and raises <see cref="Changed"/>, or throws
    /// <see cref="ArgumentException"/> when the text is not one of the choices.
    /// </summary>
    public string Value {
        get => choices[Index];
        set {
            // Ordinal string match. If the list has duplicates, the first one wins.
            var index = Array.IndexOf(choices, value);
            if (index < 0) {
                throw new ArgumentException($"'{value}' is not one of the choices.", nameof(value));
            }

            SetIndex(index, true);
        }
    }

    /// <summary>Runs when the option's value changes.</summary>
    public event Action<int>? Changed;

    private protected override void RaiseChanged() => Changed?.Invoke(Index);

    internal override string[] ValueKeys => valueKeys;

    internal override int DefaultIndex => defaultIndex;

    /// <summary>
    /// Saved by text, not index, so the saved choice survives reordering the list. Text no longer
    /// in the list is ignored on load.
    /// </summary>
    internal override JsonNode ToJson() => JsonValue.Create(Value);

    internal override void FromJson(JsonNode node) {
        if (node is JsonValue value && value.TryGetValue<string>(out var text)) {
            var index = Array.IndexOf(choices, text);
            if (index >= 0) {
                SetIndex(index, false);
            }
        }
    }
}

/// <summary>An option the player picks one value for from a fixed whole number range.</summary>
public sealed class NumberOption : ModMenuOption {
    private const int MaxValueCount = 1000;
    private readonly string[] valueKeys;
    private readonly int defaultIndex;

    internal NumberOption(ModMenuPage page, string id, string title, string description,
        int min, int max, int step, int defaultValue, string format) : base(page, id, title, description) {
        if (step <= 0) {
            throw new ArgumentOutOfRangeException(nameof(step), "Step must be positive.");
        }

        if (max < min) {
            throw new ArgumentException("Max must be at least min.", nameof(max));
        }

        // Computed in long so extreme ranges do not overflow. With min 0, max 10 and step 3 this
        // gives 4 values: 0, 3, 6 and 9.
        var valueCount = ((long)max - min) / step + 1;
        if (valueCount > MaxValueCount) {
            throw new ArgumentException(
                $"Too many values ({valueCount}); Settings can show at most {MaxValueCount}. Use a larger step.",
                nameof(step));
        }

        Min = min;
        // Max is cut down to the last reachable value: 9 in the example above, not 10.
        Max = min + (int)(valueCount - 1) * step;
        Step = step;
        // The default snaps to the nearest value. Default 5 with step 3 gives index round(1.67) =
        // 2, so the value is 6. Math.Round rounds halves to even, so with step 2 a value of 1
        // gives index 0.
        defaultIndex = ToIndex(defaultValue);
        DefaultValue = FromIndex(defaultIndex);
        valueKeys = new string[valueCount];
        for (var i = 0; i < valueCount; i++) {
            valueKeys[i] = ValueKey(i);
            Localization.AddString(valueKeys[i],
                string.Format(System.Globalization.CultureInfo.InvariantCulture, format, FromIndex(i)));
        }

        InitIndex();
    }

    /// <summary>The smallest choice.</summary>
    public int Min { get; }

    /// <summary>The largest choice.</summary>
    public int Max { get; }

    /// <summary>The distance between two neighbouring choices.</summary>
    public int Step { get; }

    /// <summary>The value the option starts at and Reset to Defaults puts back.</summary>
    public int DefaultValue { get; }

    /// <summary>
    /// The value to show and act from. Reading it also picks up a change the game just made
    /// from the Settings screen. Setting it snaps to the nearest choice, redraws the option and
    /// saves it.
    /// </summary>
    public int Value { get => FromIndex(Index); set => SetIndex(ToIndex(value), true); }

    /// <summary>Runs when the option's value changes.</summary>
    public event Action<int>? Changed;

    private int FromIndex(int index) => Min + index * Step;

    /// <summary>
    /// Works in double and long so value - Min cannot overflow, and clamps to the last index.
    /// </summary>
    private int ToIndex(int value) => (int)Math.Clamp((long)Math.Round((value - (double)Min) / Step), 0L, ((long)Max - Min) / Step);

    private protected override void RaiseChanged() => Changed?.Invoke(Value);

    internal override string[] ValueKeys => valueKeys;

    internal override int DefaultIndex => defaultIndex;

    internal override JsonNode ToJson() => JsonValue.Create(Value);

    internal override void FromJson(JsonNode node) {
        // Saved as the number itself, so after Min or Step change, a loaded value snaps into the
        // new range.
        if (node is JsonValue value && value.TryGetValue<int>(out var number)) {
            SetIndex(ToIndex(number), false);
        }
    }
}

/// <summary>An option whose row the player picks with confirm to run a function, not a value.</summary>
public sealed class ButtonOption : ModMenuOption {
    /// <summary>
    /// Runs each time the player presses the row. Later presses run again, there is nothing
    /// to save.
    /// </summary>
    public event Action? Pressed;

    internal ButtonOption(ModMenuPage page, string id, string title, string description,
        Action? onPressed) : base(page, id, title, description) {
        if (onPressed is not null) {
            Pressed += onPressed;
        }
    }

    /// <summary>
    /// With no value, ReadIndex returns 0, PollNative returns early and ResetToDefault does
    /// nothing.
    /// </summary>
    internal override bool HasValue => false;

    internal override ModMenuRowKind RowKind => ModMenuRowKind.Button;

    internal override string[] ValueKeys => [];

    internal override int DefaultIndex => 0;

    internal void Press() {
        try {
            Pressed?.Invoke();
        } catch (Exception ex) {
            ModMenu.Log($"button {Page.ModId}/{Id} threw: {ex}");
        }
    }

    private protected override void RaiseChanged() { }

    // A button has no value to save.
    internal override JsonNode ToJson() => JsonValue.Create(0);

    internal override void FromJson(JsonNode node) { }
}
