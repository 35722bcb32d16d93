/*
 * Wraps a per-assembly ILog behind static helpers that check the logger's level before building
 * any message. The static constructor names the logger after this assembly and prepares a banner
 * with the entry assembly, version, OS, DPI scaling, machine and user. Most helpers call
 * innerLogStartupInfo first, which writes that banner once at Fatal level before the first logged
 * message. The error helpers fall back to the static Logger.LogError when the module logger is
 * missing or error logging is off, while the other levels are simply dropped in that case.
 */
using Zentevik.GALNENIA.SpeechExec.Internal;
using Zentevik.GALNENIA.SpeechExec.Internal.ExceptionManagement;
using Zentevik.GALNENIA.SpeechExec.Internal.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using Zentevik.GALNENIA.SpeechExec.Internal.SELogging;


namespace Zentevik.GALNENIA.SpeechExec
{
    [ExcludeFromCodeCoverage]
    internal class Trace
    {
        private static ILog ModuleLogger = null;
        /// <summary>
        /// Stays empty if building the banner throws, and then an empty Fatal entry is written in
        /// place of the banner.
        /// </summary>
        private static string m_sStartupInfo = "";

        static Trace()
        {
            Assembly executingAssembly = typeof(Trace).Assembly;
            AssemblyName assName = executingAssembly.GetName();

            ModuleLogger = Logger.GetLogger(assName.Name);
            // use the module name as name for the logger (this will be used in separate log files)

            try
            {
                // GetEntryAssembly can return null, for example under a web host, so the executing
                // assembly is used in its place.
                Assembly assembly = Assembly.GetEntryAssembly();
                assembly = assembly ?? Assembly.GetExecutingAssembly();
                if (assembly != null)
                {
                    AssemblyName _assName = assembly.GetName();
                    // The scale factor is multiplied by 100 and truncated, so a factor of 1.25
                    // prints as 125% and 1.254 also prints as 125%.
                    m_sStartupInfo = Environment.NewLine +
                                 "*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-" + Environment.NewLine +
                                 "Entry assembly: " + _assName.Name + Environment.NewLine +
                                 "File version  : " + _assName.Version.ToString() +
                                 string.Format("{0}OS            : {1}, {2}",
                                     Environment.NewLine,
                                     Environment.OSVersion,
                                     OSFriendlyNameHelper.FriendlyName) + GetSensitiveInformation() +
                                 string.Format("{0}DPI scaling   : {1}%",
                                     Environment.NewLine,
                                     (int)(DpiHelper.GetScaleFactor(false) * 100)) +
                                 Environment.NewLine +
                                 "*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-\n";
                }
            }
            catch
            {
                // ignored
            }
        }

        private static string GetSensitiveInformation()
        {
            return Environment.NewLine +
                   "Workstation   : " + Environment.MachineName + Environment.NewLine +
                   "User name     : " + Environment.UserDomainName + @"\" + Environment.UserName;
        }

        internal static void Log(string message)
        {
            if (ModuleLogger != null && ModuleLogger.IsInfoEnabled)
            {
                innerLogStartupInfo();

                innerLogInfo(message);
            }
        }

        /// <summary>
        /// functionName defaults to the caller's member name, so LogC("x") called from
        /// Configuration writes "Configuration - x".
        /// </summary>
        internal static void LogC(string message, [CallerMemberName] string functionName = "")
        {
            if (ModuleLogger != null && ModuleLogger.IsInfoEnabled)
            {
                innerLogStartupInfo();

                innerLogInfo($"{functionName} - {message}");
            }
        }

        internal static void LogCBegin([CallerMemberName] string functionName = "")
        {
            if (ModuleLogger != null && ModuleLogger.IsInfoEnabled)
            {
                innerLogStartupInfo();

                innerLogInfo($"{functionName} - BEGIN");
            }
        }

        internal static void LogCEnd([CallerMemberName] string functionName = "")
        {
            if (ModuleLogger != null && ModuleLogger.IsInfoEnabled)
            {
                innerLogStartupInfo();

                innerLogInfo($"{functionName} - END");
            }
        }

        /// <summary>
        /// Returns its argument unchanged so the call can wrap a return expression: inside Load,
        /// return LogCWithReturnValuePrefix(3) logs "Load return value: 3" and returns 3.
        /// </summary>
        internal static T LogCWithReturnValuePrefix<T>(T message, [CallerMemberName] string functionName = "")
        {
            if (ModuleLogger != null && ModuleLogger.IsInfoEnabled)
            {
                innerLogStartupInfo();

                innerLogInfo($"{functionName} return value: {message}");
            }

            return message;
        }

        /// <summary>
        /// The debug-level counterpart returns nothing, so it cannot wrap an expression the same
        /// way.
        /// </summary>
        internal static void LogDebugCWithReturnValuePrefix<T>(T message, [CallerMemberName] string functionName = "")
        {
            if (ModuleLogger != null && ModuleLogger.IsDebugEnabled)
            {
                innerLogStartupInfo();

                innerLogDebug($"{functionName} return value: {message}");
            }
        }

        /// <summary>
        /// The shared flag is set before writing, so the banner goes out at most once while the
        /// flag stays true, even if the Fatal call throws.
        /// </summary>
        private static void innerLogStartupInfo()
        {
            if (StartupTimeLogFlag.AssemblyInfoHasBeenLogged)
                return;

            StartupTimeLogFlag.AssemblyInfoHasBeenLogged = true;

            //log system specific info on first logging
            if (ModuleLogger != null)
                ModuleLogger.Fatal(m_sStartupInfo);
        }

        private static void innerLogInfo(string message)
        {
            if (ModuleLogger != null)
                ModuleLogger.Info(message);
        }

        private static void innerLogDebug(string message)
        {
            if (ModuleLogger != null) ModuleLogger.Debug(message);
        }

        /// <summary>
        /// Usage entries are gated by their own IsUsageLogEnabled switch, not by the info level.
        /// </summary>
        internal static void LogUsage(string message)
        {
            if (ModuleLogger != null && ModuleLogger.IsUsageLogEnabled)
            {
                innerLogStartupInfo();

                ModuleLogger.UsageLog(message);
            }
        }

        /// <summary>
        /// Reports only the info level; IsLogErrorEnabled answers for errors.
        /// </summary>
        internal static bool IsLogEnabled()
        {
            if (ModuleLogger != null && ModuleLogger.IsInfoEnabled)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike most helpers, a warning writes no startup banner and has no Logger fallback when
        /// disabled.
        /// </summary>
        internal static void LogWarning(string message)
        {
            if (ModuleLogger != null && ModuleLogger.IsWarnEnabled)
            {
                ModuleLogger.Warn(message);
            }
        }

        /// <summary>
        /// A null exception logs "&lt;no error message provided&gt;" with no exception details.
        /// </summary>
        internal static void LogErrorC(Exception exception, [CallerMemberName] string functionName = "")
        {
            LogErrorC(exception?.Message ?? "<no error message provided>", exception, functionName);
        }

        /// <summary>
        /// Writes "functionName - message" and then, if an exception is given, the ExceptionManager
        /// text as a second entry. When error logging is unavailable, only the message without the
        /// exception goes to Logger.LogError.
        /// </summary>
        internal static void LogErrorC(string message, Exception exception = null, [CallerMemberName] string functionName = "")
        {
            if (ModuleLogger != null && ModuleLogger.IsErrorEnabled)
            {
                innerLogStartupInfo();

                ModuleLogger.Error($"{functionName} - {message}");

                if (exception != null)
                    ModuleLogger.Error(ExceptionManager.ExceptionString(exception));
            }
            else
            {
                Logger.LogError(message);
            }
        }

        /// <summary>
        /// Same as LogErrorC but without the function-name prefix.
        /// </summary>
        internal static void LogError(string message, Exception exception = null)
        {
            if (ModuleLogger != null && ModuleLogger.IsErrorEnabled)
            {
                innerLogStartupInfo();

                ModuleLogger.Error(message);

                if (exception != null)
                    ModuleLogger.Error(ExceptionManager.ExceptionString(exception));
            }
            else
            {
                Logger.LogError(message);
            }
        }

        internal static bool IsLogErrorEnabled()
        {
            return ModuleLogger != null && ModuleLogger.IsErrorEnabled;
        }

        /// <summary>
        /// Logs only the ExceptionManager text of the exception, and falls back to Logger.LogError
        /// with the exception itself.
        /// </summary>
        internal static void LogError(Exception ex)
        {
            if (ModuleLogger != null && ModuleLogger.IsErrorEnabled)
            {
                innerLogStartupInfo();

                ModuleLogger.Error(ExceptionManager.ExceptionString(ex));
            }
            else
            {
                Logger.LogError(ex);
            }
        }

        /// <summary>
        /// A formatting error, such as a format asking for {1} with one argument, is written to the
        /// console and the entry is logged with empty arguments. A failure of the logger call
        /// itself is swallowed.
        /// </summary>
        internal static void LogEnter(string ClassName, string functionName, string argumentFormat, params object[] args)
        {
            if (ModuleLogger != null && ModuleLogger.IsDebugEnabled)
            {
                innerLogStartupInfo();

                string sArguments = "";
                try
                {
                    sArguments = string.Format(argumentFormat ?? "", args);
                }
                catch (Exception ex) {
                    Console.WriteLine(ex.ToString());
                }

                try
                {
                    ModuleLogger.Debug(ClassName + "." + functionName + "(" + sArguments + ")");
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Takes parameter text that is already formatted. ClassName defaults to empty, which gives
        /// entries like ".Load(id=5)".
        /// </summary>
        internal static void LogEnterC(string loggedParameterInfo = "", string ClassName = "", [CallerMemberName] string functionName = "")
        {
            if (ModuleLogger != null && ModuleLogger.IsDebugEnabled)
            {
                innerLogStartupInfo();

                try
                {
                    ModuleLogger.Debug(ClassName + "." + functionName + "(" + loggedParameterInfo + ")");
                }
                catch
                { }
            }
        }

        /// <summary>
        /// The argument-free variant has no try/catch, so an exception from the logger reaches the
        /// caller.
        /// </summary>
        internal static void LogEnter(string ClassName, string functionName)
        {
            if (ModuleLogger != null && ModuleLogger.IsDebugEnabled)
            {
                innerLogStartupInfo();

                ModuleLogger.Debug(ClassName + "." + functionName + "()");
            }
        }

        /// <summary>
        /// Produces the same "Class.function(arguments)" shape as LogEnter, with format and logger
        /// failures handled the same way.
        /// </summary>
        internal static void LogReturn(
            string ClassName,
            string functionName,
            string argumentFormat = null,
            params object[] args)
        {
            if (ModuleLogger != null && ModuleLogger.IsDebugEnabled)
            {
                innerLogStartupInfo();

                try
                {
                    string sArguments = "";
                    try
                    {
                        sArguments = string.Format(argumentFormat ?? "", args);
                    }
                    catch (Exception ex) {
                        Console.WriteLine(ex.ToString());
                    }

                    ModuleLogger.Debug(ClassName + "." + functionName + "(" + sArguments + ")");
                }
                catch
                { }
            }
        }

        /// <summary>
        /// With no args the format is logged verbatim, so a message containing braces, such as
        /// "{x}", never reaches string.Format and cannot throw there.
        /// </summary>
        internal static void LogDebug(string format, params object[] args)
        {
            if (ModuleLogger != null && ModuleLogger.IsDebugEnabled)
            {
                innerLogStartupInfo();

                if (args.Length == 0)
                    ModuleLogger.Debug(format);
                else
                    ModuleLogger.Debug(string.Format(format, args));
            }
        }

        internal static void LogDebug(Exception ex)
        {
            if (ModuleLogger != null && ModuleLogger.IsDebugEnabled)
            {
                innerLogStartupInfo();

                ModuleLogger.Debug(ExceptionManager.ExceptionString(ex));
            }
        }

        /// <summary>
        /// Hands the exception to ExceptionManager whatever the log levels are.
        /// </summary>
        internal static void PublishException(Exception exception)
        {
            ExceptionManager.Publish(exception);
        }
    }
}
