/*
 * Holds one mod's options in registration order. Each Register method builds an option and passes
 * it to Add, which rejects a duplicate id and then restores any saved value from ModMenuConfig.
 * The constructor registers English localization strings for the page title and, when one is
 * given, the description, under keys built from the mod id. GetOption and ResetToDefaults both
 * work over the same list.
 */
using MioGame;

namespace MioModdingApi
{
    /// <summary>One mod's page in the Mod Menu and the options registered on it.</summary>
    public sealed class ModMenuPage
    {
        /// <summary>
        /// Ids are unique within this list, because Add refuses duplicates.
        /// </summary>
        private readonly List<ModMenuOption> options = [];

        public string ModId { get; }
        public string DisplayName { get; }
        public string? Description { get; }
        public IReadOnlyList<ModMenuOption> Options => options;

        internal string TitleKey { get; }
        internal string DescriptionKey { get; }

        internal ModMenuPage(string modId, string displayName, string? description)
        {
            ModId = modId;
            DisplayName = displayName;
            Description = description;

            // For mod id "foo", the title key is "MIO_MODDING_API.MOD_MENU.foo.TITLE".
            TitleKey = ModMenu.KeyPrefix + modId + ".TITLE";
            Localization.AddString(TitleKey, displayName, Language.english);

            // An empty key means the page has no description. A null or empty description
            // registers no string.
            DescriptionKey = "";
            if (!string.IsNullOrEmpty(description))
            {
                DescriptionKey = ModMenu.KeyPrefix + modId + ".DESCRIPTION";
                Localization.AddString(DescriptionKey, description, Language.english);
            }
        }

        public ToggleOption RegisterToggle(string id, string title, bool defaultValue = false, string? description = null)
            => Add(new ToggleOption(this, id, title, description, defaultValue));

        public ChoiceOption RegisterChoice(string id, string title, IReadOnlyList<string> choices, int defaultIndex = 0,
                                           string? description = null)
            => Add(new ChoiceOption(this, id, title, description, choices, defaultIndex));

        /// <summary>
        /// With no default given, the value starts at min. For example, min 5 and max 10 start at
        /// 5.
        /// </summary>
        public NumberOption RegisterNumber(string id, string title, int min, int max, int step = 1, int? defaultValue = null,
                                           string? description = null, string format = "{0}")
            => Add(new NumberOption(this, id, title, description, min, max, step, defaultValue ?? min, format));

        public ButtonOption RegisterButton(string id, string title, Action? onPressed = null, string? description = null)
            => Add(new ButtonOption(this, id, title, description, onPressed));

        public KeybindOption RegisterKeybind(string id, string title, Key defaultKey = default,
                                             Gamepad_button defaultButton = default, Mouse_button defaultMouseButton = default,
                                             string? description = null, bool keyboard = true, bool controller = true)
            => Add(new KeybindOption(this, id, title, description, defaultKey, defaultMouseButton, defaultButton,
                                     keyboard, controller));

        public void ResetToDefaults()
        {
            foreach (ModMenuOption option in options)
                option.ResetToDefault();
        }

        /// <summary>
        /// Returns null both when no option has the id and when the option with that id is of
        /// another type.
        /// </summary>
        public T? GetOption<T>(string id) where T : ModMenuOption
            => options.FirstOrDefault(o => o.Id == id) as T;

        private T Add<T>(T option) where T : ModMenuOption
        {
            // The check throws before anything is added, so each saved entry, keyed by mod id and
            // then option id, maps to exactly one option.
            if (options.Any(o => o.Id == option.Id))
                throw new ArgumentException($"Mod '{ModId}' already has an option with id '{option.Id}'.", "id");

            options.Add(option);
            // The saved value is applied after the option is in the list, and only to options that
            // hold a value.
            if (option.HasValue)
                ModMenuConfig.ApplySaved(option);
            return option;
        }
    }
}
