// Stand-in for the loader's logging (BepInEx.Logging): named log sources whose every line reaches the static listeners.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    /// <summary>
    /// Only four levels are defined here; BepInEx's LogLevel also has None, Fatal, Debug and All.
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }

        public LogLevel Level { get; }

        public ManualLogSource Source { get; }

        public override string ToString()
        {
            return string.Format("[{0,-7}:{1}] {2}", Level, Source.SourceName, Data);
        }
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        internal static void Dispatch(object sender, LogEventArgs args)
        {
            ILogListener[] listeners;
            lock (Listeners)
            {
                listeners = new ILogListener[Listeners.Count];
                Listeners.CopyTo(listeners, 0);
            }
            foreach (ILogListener listener in listeners)
            {
                try
                {
                    listener.LogEvent(sender, args);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("log listener " + listener.GetType().Name + " failed: " + e.Message);
                }
            }
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            Logger.Dispatch(this, new LogEventArgs(data, level, this));
        }

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        /// <summary>
        /// There is no LogFatal or LogDebug here, unlike BepInEx's ManualLogSource.
        /// </summary>
        public void LogMessage(object data) => Log(LogLevel.Message, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
