/*
 * Static logging facade over an internal ILog, fetched once and named after this assembly. The
 * static constructor builds a startup banner with the entry assembly, version, OS, machine, user
 * and DPI scaling, and swallows any failure while doing so. Every logging method except LogWarning
 * first checks that the logger exists and that its level is enabled. It then writes the banner
 * once, guarded by the shared StartupTimeLogFlag, before its own entry. When error logging is off,
 * the error methods fall back to the internal static Logger. Info and debug messages are simply
 * dropped in that case.
 */
namespace Zentevik.GALNENIA.SpeechExec
{
    using Zentevik.GALNENIA.SpeechExec.Internal;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;

    [ExcludeFromCodeCoverage]
    internal class Trace
    {
        /// <summary>
        /// Set only in the static constructor; every method tests it for null before use.
        /// </summary>
        private static Zentevik.GALNENIA.SpeechExec.Internal.Logging.ILog ModuleLogger = null;

        /// <summary>
        /// Remains empty if building the banner fails, and then the first logged call writes an
        /// empty Fatal entry.
        /// </summary>
        private static string m_sStartupInfo = "";

        static Trace()
        {
            // Runs outside the try, so a failure here is not swallowed and surfaces as a
            // TypeInitializationException on first use of Trace.
            ModuleLogger = Zentevik.GALNENIA.SpeechExec.Internal.Logging.Logger.GetLogger(typeof(Trace).Assembly.GetName().Name);

            try
            {
                // GetEntryAssembly can return null, for example when the process was started from
                // unmanaged code, so the assembly containing Trace is used instead.
                var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

                if (assembly != null)
                {
                    var asmName = assembly.GetName();

                    // The "File version" line shows AssemblyName.Version. DPI is the scale factor
                    // times 100, truncated: 1.25 gives 125%.
                    m_sStartupInfo = Environment.NewLine + "*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-" + Environment.NewLine +
                                      "Entry assembly: " + asmName.Name + Environment.NewLine +
                                      "File version  : " + asmName.Version.ToString() +
                                      $"{(Environment.NewLine)}OS            : {Environment.OSVersion}, {OSFriendlyNameHelper.FriendlyName}" + //SS-7361
                                        GetSensitiveInformation() +
                                      $"{(Environment.NewLine)}DPI scaling   : {(int)(DpiHelper.GetScaleFactor(false) * 100)}%" + //SS-7361
                                      Environment.NewLine + "*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-\n";
                }
            }
            catch
            {
                // Never throw exception while initializing
            }
        }

        //SS-7381        
        private static string GetSensitiveInformation()
        {
            return
                   Environment.NewLine + "Workstation   : " + Environment.MachineName + //SS-17508
                   Environment.NewLine + "User name     : " + Environment.UserDomainName + "\\" + Environment.UserName;
        }



        //SS-39002: Change API, don't log functionname anymore
        internal static void Log(string message)
        {
            // Info-level gate; the banner goes out before the first message.
            if (ModuleLogger != null && ModuleLogger.IsInfoEnabled)
            {
                innerLogStartupInfo();
                innerLogInfo(message);
            }
        }

        /// <summary>
        /// CallerMemberName fills functionName, so a call from Save with "done" logs "Save - done".
        /// </summary>
        internal static void LogC(string message, [System.Runtime.CompilerServices.CallerMemberName] string functionName = "")
        {
            if (ModuleLogger != null && ModuleLogger.IsInfoEnabled)
            {
                innerLogStartupInfo();
                innerLogInfo(functionName + " - " + message);
            }
        }

        /// <summary>
        /// Writes "&lt;caller&gt; - BEGIN" at info level, paired with LogCEnd.
        /// </summary>
        internal static void LogCBegin([System.Runtime.CompilerServices.CallerMemberName] string functionName = "")
        {
            if (ModuleLogger != null && ModuleLogger.IsInfoEnabled)
            {
                innerLogStartupInfo();
                innerLogInfo(functionName + " - BEGIN");
            }
        }

        /// <summary>
        /// Writes "&lt;caller&gt; - END" at info level.
        /// </summary>
        internal static void LogCEnd([System.Runtime.CompilerServices.CallerMemberName] string functionName = "")
        {
            if (ModuleLogger != null && ModuleLogger.IsInfoEnabled)
            {
                innerLogStartupInfo();
                innerLogInfo(functionName + " - END");
            }
        }

        //SS-32782 log return
        internal static T LogCWithReturnValuePrefix<T>(T message,
            [System.Runtime.CompilerServices.CallerMemberName] string functionName = "")
        {
            // Returns message unchanged whether or not it was logged, so it can wrap an expression
            // such as return Trace.LogCWithReturnValuePrefix(result);.
            if (ModuleLogger != null && ModuleLogger.IsInfoEnabled)
            {
                innerLogStartupInfo();
                innerLogInfo($"{functionName} return value: {message}");
            }
            return message;
        }

        /// <summary>
        /// Debug-level counterpart that logs the value but returns nothing.
        /// </summary>
        internal static void LogDebugCWithReturnValuePrefix<T>(T message,
            [System.Runtime.CompilerServices.CallerMemberName] string functionName = "")
        {
            if (ModuleLogger != null && ModuleLogger.IsDebugEnabled)
            {
                innerLogStartupInfo();
                innerLogDebug($"{functionName} return value: {message}");
            }
        }

        /// <summary>
        /// Log the startup information
        /// </summary>
        private static void innerLogStartupInfo()
        {
            // Once the shared flag is set, every later call returns here.
            if (Zentevik.GALNENIA.SpeechExec.Internal.SELogging.StartupTimeLogFlag.AssemblyInfoHasBeenLogged)
                return;

            // The flag is set before writing, so if writing the banner fails it is not retried.
            Zentevik.GALNENIA.SpeechExec.Internal.SELogging.StartupTimeLogFlag.AssemblyInfoHasBeenLogged = true;

            if (ModuleLogger != null)
            {
                // Written at Fatal level whichever level triggered the call.
                ModuleLogger.Fatal(m_sStartupInfo);
            }
        }

        private static void innerLogInfo(string message)
        {
            if (ModuleLogger != null)
            {
                ModuleLogger.Info(message);
            }
        }

        private static void innerLogDebug(string message)
        {
            if (ModuleLogger != null)
            {
                ModuleLogger.Debug(message);
            }
        }

        /// <summary>
        /// Gated by the separate usage-log switch, not by the info level.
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
        /// Reports only the info-level gate, the same one Log and LogC use.
        /// </summary>
        internal static bool IsLogEnabled()
        {
            if (ModuleLogger == null || !ModuleLogger.IsInfoEnabled) return false;
            return true;
        }

        /// <summary>
        /// Writes no banner and has no fallback, so a disabled warn level drops the message.
        /// </summary>
        internal static void LogWarning(string message)
        {
            if (ModuleLogger != null && ModuleLogger.IsWarnEnabled)
            {
                ModuleLogger.Warn(message);
            }
        }

        internal static void LogErrorC(Exception exception,
            [System.Runtime.CompilerServices.CallerMemberName] string functionName = "")
        {
            // A null exception gives a placeholder message, and no exception detail is written.
            var message = exception?.Message ?? "<no error message provided>";
            LogErrorC(message, exception, functionName);
        }

        /// <summary>
        /// On the fallback path only message is passed on; functionName and the exception text are
        /// dropped.
        /// </summary>
        internal static void LogErrorC(string message, Exception exception = null,
            [System.Runtime.CompilerServices.CallerMemberName] string functionName = "")
        {
            if (ModuleLogger != null && ModuleLogger.IsErrorEnabled)
            {
                innerLogStartupInfo();
                ModuleLogger.Error(functionName + " - " + message);
                if (exception != null)
                {
                    ModuleLogger.Error(Zentevik.GALNENIA.SpeechExec.Internal.ExceptionManagement.ExceptionManager.ExceptionString(exception));
                }
            }
            else
            {
                Zentevik.GALNENIA.SpeechExec.Internal.Logging.Logger.LogError(message);
            }
        }

        /// <summary>
        /// Same as LogErrorC but without the caller-name prefix.
        /// </summary>
        internal static void LogError(string message, Exception exception = null)
        {
            if (ModuleLogger != null && ModuleLogger.IsErrorEnabled)
            {
                innerLogStartupInfo();
                ModuleLogger.Error(message);
                if (exception != null)
                {
                    ModuleLogger.Error(Zentevik.GALNENIA.SpeechExec.Internal.ExceptionManagement.ExceptionManager.ExceptionString(exception));
                }
            }
            else
            {
                Zentevik.GALNENIA.SpeechExec.Internal.Logging.Logger.LogError(message);
            }
        }

        /// <summary>
        /// Error-level counterpart of IsLogEnabled.
        /// </summary>
        internal static bool IsLogErrorEnabled()
        {
            if (ModuleLogger == null || !ModuleLogger.IsErrorEnabled) return false;
            return true;
        }
        /// <summary>
        /// The fallback receives the exception object itself, not a formatted string.
        /// </summary>
        internal static void LogError(Exception ex)
        {
            if (ModuleLogger != null && ModuleLogger.IsErrorEnabled)
            {
                innerLogStartupInfo();
                ModuleLogger.Error(Zentevik.GALNENIA.SpeechExec.Internal.ExceptionManagement.ExceptionManager.ExceptionString(ex));
            }
            else
            {
                Zentevik.GALNENIA.SpeechExec.Internal.Logging.Logger.LogError(ex);
            }
        }

        /// <summary>
        /// Example: ("Doc", "Save", "{0},{1}", 3, "a") logs "Doc.Save(3,a)". A null format gives
        /// "Doc.Save()".
        /// </summary>
        internal static void LogEnter(string ClassName, string functionName, string argumentFormat, params object[] args)
        {
            if (ModuleLogger != null && ModuleLogger.IsDebugEnabled)
            {
                innerLogStartupInfo();
                string loggedParameterInfo = "";
                try
                {
                    // A mismatched format goes to the console, and the entry is still logged with
                    // empty parentheses.
                    loggedParameterInfo = string.Format(argumentFormat ?? "", args);
                }
                catch (Exception exp)
                {
                    Console.WriteLine(exp.ToString());
                }

                try
                {
                    // Any exception from the logger is swallowed here.
                    ModuleLogger.Debug(ClassName + "." +functionName + "(" + loggedParameterInfo + ")");
                }
                catch
                {
                    //// never log security relevant info in this case!
                }
            }
        }

        /// <summary>
        /// ClassName defaults to empty, so the entry then starts with a dot, as in ".Save(x)".
        /// </summary>
        internal static void LogEnterC(string loggedParameterInfo = "", string ClassName = "", [System.Runtime.CompilerServices.CallerMemberName] string functionName = "")
        {
            if (ModuleLogger != null && ModuleLogger.IsDebugEnabled)
            {
                innerLogStartupInfo();
                try
                {
                    ModuleLogger.Debug(ClassName + "." + functionName + "(" + loggedParameterInfo + ")");
                }
                catch
                {
                    //// never log security relevant info in this case!
                }
            }
        }
        /// <summary>
        /// Has no try block, so an exception from the logger reaches the caller.
        /// </summary>
        internal static void LogEnter(string ClassName, string functionName)
        {
            if (ModuleLogger != null && ModuleLogger.IsDebugEnabled)
            {
                innerLogStartupInfo();
                ModuleLogger.Debug(ClassName + "." +  functionName + "()");
            }
        }

        /// <summary>
        /// Formats like LogEnter, but the whole write sits inside a catch that swallows everything.
        /// </summary>
        internal static void LogReturn(string ClassName, string functionName, string argumentFormat = null, params object[] args)
        {
            if (ModuleLogger != null && ModuleLogger.IsDebugEnabled)
            {
                innerLogStartupInfo();
                try
                {
                    string loggedParameterInfo = "";
                    try
                    {
                        loggedParameterInfo = string.Format(argumentFormat ?? "", args);
                    }
                    catch (Exception exp)
                    {
                        // never log security relevant info in this case!
                        Console.WriteLine(exp.ToString());
                    }

                    ModuleLogger.Debug(ClassName + "." + functionName + "(" + loggedParameterInfo + ")");
                }
                catch
                {
                }
            }
        }

        // SS-34289: Add log for current user
        internal static void LogDebug(string format, params object[] args)
        {
            // With no args the format is logged verbatim, so braces in it are harmless. With args,
            // string.Format runs and a FormatException reaches the caller.
            if (ModuleLogger != null && ModuleLogger.IsDebugEnabled)
            {
                innerLogStartupInfo();
                if (args.Length == 0)
                {
                    ModuleLogger.Debug(format);
                }
                else
                {
                    ModuleLogger.Debug(string.Format(format, args));
                }
            }
        }

        // SS-42450 - Added to Log Exception Logging to debug in Console Mode debug mode.
        internal static void LogDebug(Exception ex)
        {
            // Writes the full exception text at debug level.
            if (ModuleLogger != null && ModuleLogger.IsDebugEnabled)
            {
                innerLogStartupInfo();
                ModuleLogger.Debug(Zentevik.GALNENIA.SpeechExec.Internal.ExceptionManagement.ExceptionManager.ExceptionString(ex));
            }
        }
        /// <summary>
        /// Bypasses every level gate and the banner, and hands the exception straight to
        /// ExceptionManager.Publish.
        /// </summary>
        internal static void PublishException(Exception exception)
        {
            Zentevik.GALNENIA.SpeechExec.Internal.ExceptionManagement.ExceptionManager.Publish(exception);
        }
    }
}
