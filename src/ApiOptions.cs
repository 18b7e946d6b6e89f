/*
 * Registers the API's own menu page, with a debug-mode toggle and a button that opens the mods
 * folder, and hooks Metagame.update so that a saved toggle value is applied once at startup.
 * Register has to run before the first ready update. Otherwise debugMode is still null at that
 * point, the startup check reads false, and startupApplied then blocks any later try. Turning the
 * toggle on afterwards calls EnableDebug at once.
 */
using MioGame;
using MioModLoader;

namespace MioModdingApi
{
    /// <summary>
    /// Options on the API's own mod menu page: starting in debug mode, and an "Open mods folder" button.
    /// </summary>
    internal static class ApiOptions
    {
        private static ToggleOption debugMode = null!;
        private static ButtonOption openMods = null!;
        private static string modsPath = "";

        // Startup work happens on the first Metagame.update once the metagame is ready.
        private static bool startupApplied;

        internal static void Register(MioModdingApi api)
        {
            ModMenuPage page = ModMenu.RegisterMod(api, "Modding API", "Core API for modifying MIO.");

            debugMode = page.RegisterToggle("debug_mode", "Start in debug mode", false,
                "Turns on the game's debug mode automatically, without the d-pad input. " +
                "Turning it off takes effect the next time the game starts.");
            // Only turning the toggle on acts here. Turning it off changes nothing until the next
            // launch.
            debugMode.Changed += enabled =>
            {
                if (enabled)
                    EnableDebug();
            };

            modsPath = AppContext.BaseDirectory + "mods\\";
            openMods = page.RegisterButton("open_mods", "Open mods folder", description:
                "Opens the mods folder in your filesystem.");
            openMods.Pressed += OpenMods_Pressed;
        }

        internal static unsafe void ApplyHooks()
        {
            On.MioGame.On_Metagame.update.Suffix += Metagame_update_Suffix;
        }

        private static unsafe void Metagame_update_Suffix(Metagame* self)
        {
            // This runs on every update. The flag limits the work to the first update whose state
            // has reached ready or later in the enum's order.
            if (startupApplied || self->state < Metagame_state.ready)
                return;
            startupApplied = true;

            try
            {
                if (debugMode?.Value ?? false)
                    EnableDebug();
            }
            catch (Exception e)
            {
                // A failure is logged but never retried, because startupApplied is already true.
                ModMenu.Log($"enabling debug mode failed: {e}");
            }
        }

        private static void EnableDebug()
        {
            // A ref local, so the write to debug_allowed below changes the global itself and not a
            // copy.
            ref Metagame metagame = ref Globals.metagame;
            // The early return makes a second call harmless, for example the startup path followed
            // by the toggle.
            if (metagame.debug_enabled)
                return;

            // debug_allowed is normally set by the game's d-pad handling, which is skipped here.
            if (!metagame.debug_allowed)
            {
                metagame.debug_allowed = true;
                ModMenu.Log("debug mode wasn't allowed on this install (no debug key); allowing it");
            }

            GlobalFunctions.game.metagame.enable_debug();
            // The flag is read back after the call, so the log shows whether debug mode actually
            // took effect.
            ModMenu.Log($"debug mode turned on (debug_enabled={metagame.debug_enabled})");
        }

        private static void OpenMods_Pressed()
        {
            try
            {
                // With UseShellExecute, the shell opens the folder path in the file browser. Any
                // exception is logged rather than passed out of the Pressed handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = modsPath,
                    UseShellExecute = true,
                    Verb = "open",
                });
            }
            catch (Exception e)
            {
                ModMenu.Log($"could not open mods folder: {e}");
            }
        }
    }
}
