/*
 * Stand-in for the product's internal logging library (Zentevik.GALNENIA.SpeechExec.Internal):
 * the loggers, the startup flag and the exception and environment helpers that both Trace.cs
 * copies call. Every logger writes its lines to standard error, which the host start script
 * sends to the service log. Debug lines are written only when the environment variable
 * SEE_LOG_DEBUG is 1.
 */
using System;

namespace Zentevik.GALNENIA.SpeechExec.Internal.Logging
{
    public interface ILog
    {
        bool IsInfoEnabled { get; }
        bool IsDebugEnabled { get; }
        bool IsErrorEnabled { get; }
        bool IsWarnEnabled { get; }
        bool IsUsageLogEnabled { get; }
        void Info(string message);
        void Debug(string message);
        void Error(string message);
        void Warn(string message);
        void Fatal(string message);
        void UsageLog(string message);
    }

    public class Logger : ILog
    {
        private static readonly object WriteLock = new object();
        private readonly string _name;

        private Logger(string name)
        {
            _name = name;
        }

        public static ILog GetLogger(string name)
        {
            return new Logger(name);
        }

        public static void LogError(string message)
        {
            Write("ERROR", "Default", message);
        }

        public static void LogError(Exception exception)
        {
            Write("ERROR", "Default", exception?.ToString());
        }

        public bool IsInfoEnabled => true;
        public bool IsDebugEnabled => Environment.GetEnvironmentVariable("SEE_LOG_DEBUG") == "1";
        public bool IsErrorEnabled => true;
        public bool IsWarnEnabled => true;
        public bool IsUsageLogEnabled => true;

        public void Info(string message) => Write("INFO", _name, message);
        public void Debug(string message) => Write("DEBUG", _name, message);
        public void Error(string message) => Write("ERROR", _name, message);
        public void Warn(string message) => Write("WARN", _name, message);
        public void Fatal(string message) => Write("FATAL", _name, message);
        public void UsageLog(string message) => Write("USAGE", _name, message);

        private static void Write(string level, string name, string message)
        {
            lock (WriteLock)
            {
                Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{name}] {message}");
            }
        }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Internal.SELogging
{
    public static class StartupTimeLogFlag
    {
        public static bool AssemblyInfoHasBeenLogged { get; set; }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Internal.ExceptionManagement
{
    public static class ExceptionManager
    {
        public static string ExceptionString(Exception exception)
        {
            return exception?.ToString() ?? "";
        }

        public static void Publish(Exception exception)
        {
            Logging.Logger.LogError(exception);
        }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Internal
{
    public static class OSFriendlyNameHelper
    {
        public static string FriendlyName => Environment.OSVersion.VersionString;
    }

    /// <summary>Plain stand-in: a service has no display, so its scale factor is 1.</summary>
    public static class DpiHelper
    {
        public static double GetScaleFactor(bool perMonitor)
        {
            return 1.0;
        }
    }
}
