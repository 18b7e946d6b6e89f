using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using MioGame;
using MioModLoader;

namespace MioModdingApi
{
    /// <summary>
    /// Routes the loader/mod log into the game's own log file.
    /// </summary>
    internal static class GameLogFile
    {
        // Windows-only, same as every other P/Invoke in this project.

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool WriteFile(void* file, byte* buffer, uint bytesToWrite,
                                                    out uint bytesWritten, nint overlapped);

        /// <summary>
        /// Serializes writes so lines from different threads don't interleave inside the file.
        /// </summary>
        private static readonly object Lock = new();

        private static bool flushedOnce;
        private static MethodInfo? flushFileLog;

        internal static unsafe void ApplyHooks()
        {
            // Looked up by reflection so this works with loaders that have FileLogSink and with
            // those that don't. The branch is chosen once, when the hooks are applied.
            if (typeof(ModLoader).GetProperty("FileLogSink", BindingFlags.Public | BindingFlags.Static) is { } sink)
            {
                // Write returns false until the game has a log handle. Once it has one,
                // FlushFileLog is invoked once from the update hook.
                sink.SetValue(null, (Func<string, bool>)Write);
                flushFileLog = typeof(ModLoader).GetMethod("FlushFileLog", BindingFlags.Public | BindingFlags.Static);
                On.MioGame.On_Metagame.update.Suffix += Metagame_update_Suffix;
            }
            else
            {
                // A loader without FileLogSink: route its output through the game's console,
                // set up before the game's main() runs.
                On.MioGame.GlobalFunctions.platform.win32.On_entrypoint.main.Prefix += Main_Prefix_Legacy;
            }
        }

        private static unsafe void Metagame_update_Suffix(Metagame* self)
        {
            // Once the game has opened its log file, flush what the loader logged before that.
            if (flushedOnce || Globals.log_output_file.fd == null)
                return;
            // Set before flushing, so a failing flush is not retried every frame.
            flushedOnce = true;
            // This is null when the loader has no FlushFileLog, and then nothing is flushed.
            flushFileLog?.Invoke(null, null);
        }

        private static unsafe void Main_Prefix_Legacy(int argc, sbyte** argv, sbyte** envp)
        {
            ModLoader.logOverride = message =>
            {
                using TempString line = new(message + '\n');
                // Console only, not the log file.
                GlobalFunctions.core.win32_io.write_console(line, log_file: false, log_direct: true);
            };
        }

        // Writes one already-formatted line to the log file; false until the game has a handle.
        private static unsafe bool Write(string line)
        {
            // The handle is read once, so the null check and the writes use the same value.
            void* handle = Globals.log_output_file.fd;
            if (handle == null)
                return false;

            // The newline is added here, so callers pass a line without one.
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            lock (Lock)
            {
                fixed (byte* buffer = bytes)
                {
                    uint written = 0;
                    // WriteFile may write fewer bytes than asked, so the loop advances by each
                    // chunk. A failed or zero-byte write stops the loop and drops the rest, yet
                    // the method still returns true.
                    while (written < bytes.Length)
                    {
                        if (!WriteFile(handle, buffer + written, (uint)bytes.Length - written, out uint chunk, 0)
                            || chunk == 0)
                            break;
                        written += chunk;
                    }
                }
            }
            return true;
        }
    }
}
