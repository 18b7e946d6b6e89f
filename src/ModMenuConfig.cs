using System.Text.Json;
using System.Text.Json.Nodes;

namespace MioModdingApi
{
    /// <summary>
    /// mod-menu.json in the API's config folder holds every value saved by the mod menu, keyed by mod id then option id.
    /// It doesn't fit the per-mod config system because one file holds values from any number of mods.
    /// </summary>
    internal static class ModMenuConfig
    {
        private const string FileName = "mod-menu.json";

        private static JsonObject? root;
        private static bool dirty;

        /// <summary>
        /// This is null until the API instance exists. Then Load finds nothing and saves are
        /// skipped.
        /// </summary>
        private static string? FilePath =>
            MioModdingApi.Instance is { } api
                ? Path.Combine(api.GetModConfigPath(), FileName)
                : null;

        /// <summary>
        /// Loaded on first access. A missing, unreadable or non-object file gives an empty object,
        /// which a later save writes over the file.
        /// </summary>
        private static JsonObject Root => root ??= Load() ?? [];

        private static JsonObject? Load()
        {
            string? path = FilePath;
            if (path == null || !File.Exists(path))
                return null;

            try
            {
                // Valid JSON that isn't an object gives null here and makes no .broken copy. A
                // repeated property fails here, not on its first read.
                return JsonNode.Parse(File.ReadAllText(path),
                    documentOptions: new JsonDocumentOptions { AllowDuplicateProperties = false }) as JsonObject;
            }
            catch (Exception e)
            {
                ModMenu.Log($"could not read {path}, using defaults: {e.Message}");
                // Keep the broken file around instead of overwriting it with defaults.
                try
                {
                    // Overwrites any earlier .broken copy.
                    File.Copy(path, path + ".broken", true);
                }
                catch
                {
                    /* its loss is not worth dying over */
                }
                return null;
            }
        }

        /// <summary>Sets a freshly registered option from disk.</summary>
        internal static void ApplySaved(ModMenuOption option)
        {
            // A missing mod or option entry leaves the option at its default.
            if (Root[option.Page.ModId] is not JsonObject modConfig || modConfig[option.Id] is not { } saved)
                return;

            option.FromJson(saved);
        }

        /// <summary>Called by an option after its value changes; saves now or marks the file dirty.</summary>
        internal static void Changed(ModMenuOption option, bool save = true)
        {
            if (!option.HasValue) // buttons don't store anything
                return;

            // An entry for this mod that isn't an object is replaced, which discards it.
            if (Root[option.Page.ModId] is not JsonObject)
                Root[option.Page.ModId] = new JsonObject();

            ((JsonObject)Root[option.Page.ModId]!)[option.Id] = option.ToJson();

            dirty = true;
            if (save)
                SaveIfDirty();
        }

        /// <summary>Saves if anything changed since the last save; safe to call whenever.</summary>
        internal static void SaveIfDirty()
        {
            if (!dirty)
                return;
            // Cleared before writing, so a failed save is not retried until the next change.
            dirty = false;

            string? path = FilePath;
            // With no path the change stays only in memory, because dirty is already cleared.
            if (path == null)
                return;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                // Written to a sibling file and moved over, so a crash mid-write can't leave half a file.
                string tempPath = path + ".tmp";
                File.WriteAllText(tempPath, Root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                // The move overwrites mod-menu.json, so the old file is only replaced once the new
                // text is fully written.
                File.Move(tempPath, path, true);
            }
            catch (Exception e)
            {
                ModMenu.Log($"could not save {path}: {e.Message}");
            }
        }
    }
}
