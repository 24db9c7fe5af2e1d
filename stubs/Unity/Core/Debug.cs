// Stand-in for UnityEngine (Unity engine): Debug, Debug.unityLogger (Logger, ILogHandler, ILogger), LogType; writes to standard output.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }

    public interface ILogger : ILogHandler
    {
        ILogHandler logHandler { get; set; }
        void Log(LogType logType, object message);
    }

    sealed class Logger : ILogger
    {
        public Logger(ILogHandler logHandler) { this.logHandler = logHandler; }
        public ILogHandler logHandler { get; set; }
        public void Log(LogType logType, object message) { logHandler?.LogFormat(logType, null, "{0}", message?.ToString() ?? "Null"); }
        public void LogFormat(LogType logType, Object context, string format, params object[] args) { logHandler?.LogFormat(logType, context, format, args); }
        public void LogException(Exception exception, Object context) { logHandler?.LogException(exception, context); }
    }

    // prints as BepInEx's console shows Unity's log: [Info   : Unity Log] text
    sealed class ConsoleLogHandler : ILogHandler
    {
        /// <summary>
        /// The context is ignored here, while Unity's editor console uses it to highlight the
        /// object that logged.
        /// </summary>
        public void LogFormat(LogType logType, Object context, string format, params object[] args)
        {
            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            string level = logType == LogType.Log ? "Info" : logType == LogType.Warning ? "Warning" : "Error";
            Console.WriteLine("[" + level.PadRight(7) + ": Unity Log] " + text);
        }
        public void LogException(Exception exception, Object context) => LogFormat(LogType.Exception, context, "{0}", exception);
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new Logger(new ConsoleLogHandler());
        public static void LogWarning(object message) => unityLogger.Log(LogType.Warning, message);
        public static void LogError(object message) => unityLogger.Log(LogType.Error, message);
        public static void LogException(Exception exception) => unityLogger.LogException(exception, null);
    }
}
