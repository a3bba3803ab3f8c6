// Replaces the maker's shared library (Shared.Debug): levelled logging to a file, the console or both.
using System;
using System.IO;
using Shared.Debug.Interfaces;

namespace Shared.Debug.Interfaces
{
    public interface ILogger
    {
        void Write(LogLevel level, string message);
    }
}

namespace Shared.Debug
{
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error
    }

    public static class Log
    {
        public static LogLevel Level { get; set; } = LogLevel.Info;
        public static ILogger Logger { get; set; }
        public static bool IsDebugEnabled => Level <= LogLevel.Debug;

        public static void Trace(string message) => Write(LogLevel.Trace, message);
        public static void Debug(string message) => Write(LogLevel.Debug, message);
        public static void Info(string message) => Write(LogLevel.Info, message);
        public static void Warn(string message) => Write(LogLevel.Warn, message);
        public static void Error(string message) => Write(LogLevel.Error, message);

        private static void Write(LogLevel level, string message)
        {
            if (level >= Level)
            {
                Logger?.Write(level, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
            }
        }
    }

    /// <summary>
    /// Appends to "name.log" in the folder, which is created when missing.
    /// </summary>
    public class FileLog : ILogger
    {
        private readonly string _path;

        public FileLog(string folder, string name = "client")
        {
            Directory.CreateDirectory(folder);
            _path = Path.Combine(folder, name + ".log");
        }

        public void Write(LogLevel level, string message)
        {
            lock (this)
            {
                File.AppendAllText(_path, message + Environment.NewLine);
            }
        }
    }

    public class ConsoleLog : ILogger
    {
        public void Write(LogLevel level, string message) => Console.WriteLine(message);
    }

    /// <summary>
    /// Writes to each logger given; null entries are skipped.
    /// </summary>
    public class CompositeLogger : ILogger
    {
        private readonly ILogger[] _loggers;

        public CompositeLogger(params ILogger[] loggers)
        {
            _loggers = loggers;
        }

        public void Write(LogLevel level, string message)
        {
            foreach (var logger in _loggers)
            {
                logger?.Write(level, message);
            }
        }
    }
}
