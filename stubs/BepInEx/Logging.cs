// Stand-in for BepInEx's logging (BepInEx.Logging): named log sources writing "[Level  :Source] message" lines.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }

        public LogLevel Level { get; }

        public ILogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName}] {Data}";
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            // Each line goes straight to standard output here; in BepInEx a source only raises
            // LogEvent, and listeners choose where it is written.
            Console.Out.WriteLine(args.ToString());
            LogEvent?.Invoke(this, args);
            Logger.Dispatch(this, args);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogMessage(object data) => Log(LogLevel.Message, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        // Host hook: every line of every source, so the example and the tests can collect the log.
        public static event EventHandler<LogEventArgs> LogEvent;

        /// <summary>
        /// The new source is not registered anywhere here; BepInEx adds it to Logger.Sources.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Dispatch(ManualLogSource source, LogEventArgs args) => LogEvent?.Invoke(source, args);
    }
}
