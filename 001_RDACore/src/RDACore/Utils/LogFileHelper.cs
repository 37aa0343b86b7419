/*
 * Process-wide logging front over four log4net loggers, each writing its own file under Logs
 * beside the application. Callers choose the logger through the method they call and the level
 * through LogTypeEnum.
 */
using log4net;
using log4net.Layout;

namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    public class LogFileHelper
    {
        /// <summary>
        /// Static initializers run in textual order, so this must stay above instance, whose
        /// constructor reads it through CreateLogger.
        /// </summary>
        public static readonly string LOG_FOLDER = Path.Combine(AppContext.BaseDirectory, "Logs");

        private static readonly LogFileHelper instance = new LogFileHelper();

        private readonly ILog remoteUserLog;
        private readonly ILog remoteDebugLog;
        private readonly ILog applicationLog;
        private readonly ILog localLog;

        /// <summary>
        /// All four loggers are created once, together with the singleton.
        /// </summary>
        private LogFileHelper()
        {
            remoteUserLog = CreateLogger("RemoteUser");
            remoteDebugLog = CreateLogger("RemoteDebug");
            applicationLog = CreateLogger("Application");
            localLog = CreateLogger("Local");
        }

        public static LogFileHelper Instance => instance;

        /// <summary>
        /// An exception that was never thrown has a null StackTrace, which interpolation renders as
        /// empty.
        /// </summary>
        public static string GetErrorInfo(Exception e)
        {
            return $"{e.GetType().Name}: {e.Message} {e.StackTrace}";
        }

        public void WriteRemoteUserLog(LogTypeEnum type, string text)
        {
            Write(remoteUserLog, type, text);
        }

        /// <summary>
        /// Always logged as Error, with the text placed before the exception details.
        /// </summary>
        public void WriteRemoteUserLog(Exception e, string text = "")
        {
            Write(remoteUserLog, LogTypeEnum.Error, $"{text} {GetErrorInfo(e)}");
        }

        public void WriteRemoteDebugLog(LogTypeEnum type, string text)
        {
            Write(remoteDebugLog, type, text);
        }

        public void WriteApplicationLog(LogTypeEnum type, string text)
        {
            Write(applicationLog, type, text);
        }

        /// <summary>
        /// isLocal picks the local file; otherwise the remote user file is used.
        /// </summary>
        public void WriteLog(bool isLocal, LogTypeEnum type, string text)
        {
            Write(isLocal ? localLog : remoteUserLog, type, text);
        }

        public void WriteLog(bool isLocal, Exception e, string text)
        {
            WriteLog(isLocal, LogTypeEnum.Error, $"{text} {GetErrorInfo(e)}");
        }

        private static ILog CreateLogger(string name)
        {
            // Logger names take the form RDACore.<name> and files Logs/<name>.log. For example,
            // RDACore.RemoteDebug writes Logs/RemoteDebug.log.
            return new Helper.LogHelper().CreateLogger($"RDACore.{name}", name, Path.Combine(LOG_FOLDER, $"{name}.log"),
                new PatternLayout("%date [%thread] %-5level %message%newline"));
        }

        private static void Write(ILog log, LogTypeEnum type, string text)
        {
            switch (type)
            {
                case LogTypeEnum.Error:
                    log.Error(text);
                    break;
                case LogTypeEnum.Warning:
                    log.Warn(text);
                    break;
                // Every type other than Error and Warning is logged at Info level.
                default:
                    log.Info(text);
                    break;
            }
        }
    }
}
