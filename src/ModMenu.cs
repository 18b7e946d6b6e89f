using System.Diagnostics.CodeAnalysis;
using MioModLoader;

namespace MioModdingApi
{
    public static class ModMenu
    {
        /// <summary>
        /// Prefix for localization keys. Pages append the mod id, then ".TITLE" or ".DESCRIPTION".
        /// </summary>
        internal const string KeyPrefix = "MIO_MODDING_API.MOD_MENU.";

        private static readonly List<ModMenuPage> pages = [];

        /// <summary>All pages, in registration order.</summary>
        public static IReadOnlyList<ModMenuPage> Pages => pages;

        /// <summary>Creates this mod's page in the Mod Menu, or returns its existing one.</summary>
        public static ModMenuPage RegisterMod(Mod mod, string? displayName = null, string? description = null)
        {
            ArgumentNullException.ThrowIfNull(mod);
            // When no display name is given, mod.Name is used.
            return RegisterMod(mod.Id, displayName ?? mod.Name, description);
        }

        /// <summary>Creates this mod's page in the Mod Menu, or returns its existing one.</summary>
        public static ModMenuPage RegisterMod(string modId, string displayName, string? description = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(modId);
            ArgumentException.ThrowIfNullOrWhiteSpace(displayName);

            // A second registration returns the first page and ignores the new display name and
            // description.
            if (TryGetPage(modId, out ModMenuPage? existing))
                return existing;

            ModMenuPage page = new(modId, displayName, description);
            pages.Add(page);
            return page;
        }

        /// <summary>To be called by mods.</summary>
        public static bool TryGetPage(string modId, [NotNullWhen(true)] out ModMenuPage? page)
        {
            // Linear search with ordinal string equality, so mod ids are case-sensitive.
            page = pages.FirstOrDefault(p => p.ModId == modId);
            return page != null;
        }

        /// <summary>Returns the option with the given id from a mod's page, or null.</summary>
        public static T? GetOption<T>(string modId, string optionId) where T : ModMenuOption
        {
            if (!TryGetPage(modId, out ModMenuPage? page))
                return null;

            // This is also null when the id exists but the option is of another type.
            return page.GetOption<T>(optionId);
        }

        public static void ApplyHooks() => ModMenuUi.ApplyHooks();

        /// <summary>Pages worth showing: those with at least one option.</summary>
        internal static ModMenuPage[] VisiblePages() => pages.Where(p => p.Options.Count > 0).ToArray();

        /// <summary>
        /// Every option on every page is polled on each call, buttons included.
        /// </summary>
        internal static void PollValues()
        {
            foreach (ModMenuPage page in pages)
                foreach (ModMenuOption option in page.Options)
                    option.PollNative();
        }

        /// <summary>
        /// The message is dropped when there is no API instance.
        /// </summary>
        internal static void Log(string message) => MioModdingApi.Instance?.LogMessage($"[ModMenu] {message}");
    }
}
