// Replacement for a missing library: the API updater's log levels and listeners.
using System;
using System.IO;

namespace APIUpdater.Framework.Log
{
    public enum LogLevel
    {
        Info,
        Error
    }

    /// <summary>
    /// What the updater reports to.
    /// </summary>
    public interface IAPIUpdaterListener
    {
        void Log(LogLevel level, string message);
    }

    /// <summary>
    /// Writes each message at or above the minimum level, prefixed with the listener's name:
    /// errors to standard error, the rest to standard output.
    /// </summary>
    public class ConsoleUpdateListener : IAPIUpdaterListener
    {
        private readonly LogLevel minimum;
        private readonly string name;

        public ConsoleUpdateListener(LogLevel minimum, string name)
        {
            this.minimum = minimum;
            this.name = name;
        }

        public void Log(LogLevel level, string message)
        {
            if (level >= minimum)
                TargetFromLevel(level).WriteLine($"[{name}] {message}");
        }

        protected virtual TextWriter TargetFromLevel(LogLevel level)
        {
            return level == LogLevel.Error ? Console.Error : Console.Out;
        }
    }
}
