using System;
using BepInEx.Logging;

namespace TreeRibbons
{
    // Writes a line straight into BepInEx's own log file through its disk listener,
    // found once; without one, the line goes to the log source as a debug line.
    internal static class FileLog
    {
        private static ILogListener s_disk;
        private static bool s_looked;

        internal static void Info(ManualLogSource src, string msg)
        {
            try
            {
                // Looked up only once, on the first call, and the result is kept even when no disk
                // listener was found; a listener added later is never picked up.
                if (!s_looked)
                {
                    s_looked = true;
                    foreach (ILogListener listener in Logger.Listeners)
                    {
                        if (listener is DiskLogListener) { s_disk = listener; break; }
                    }
                }
                if (s_disk != null)
                {
                    s_disk.LogEvent(src, new LogEventArgs(msg, LogLevel.Info, src));
                    return;
                }
            }
            catch (Exception) { }
            // Also reached when the disk write threw, so a failed line still ends up in the log
            // source at debug level.
            try { if (src != null) src.LogDebug(msg); } catch (Exception) { }
        }
    }
}
