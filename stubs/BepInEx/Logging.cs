// Stands in for BepInEx's logging (BepInEx.Logging): sources that hand each line to every
// listener, a console listener, and the disk listener that writes BepInEx/LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public override string ToString() => "[" + Level.ToString().PadRight(7) + ":" + (Source?.SourceName ?? "").PadLeft(10) + "] " + Data;
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            foreach (ILogListener l in new List<ILogListener>(Logger.Listeners)) l.LogEvent(this, e);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    // Every line but debug ones, on the console.
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (eventArgs.Level != LogLevel.Debug) Console.WriteLine(eventArgs);
        }

        public void Dispose() { }
    }

    // Every line, appended to the log file as it comes.
    public class DiskLogListener : ILogListener
    {
        public string FilePath { get; }

        public DiskLogListener(string filePath)
        {
            FilePath = filePath;
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, "");
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            // Each line reaches the file at once here, whereas BepInEx's disk listener buffers its
            // writes and flushes them on a timer.
            File.AppendAllText(FilePath, eventArgs + Environment.NewLine);
        }

        public void Dispose() { }
    }
}
