namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    /// <summary>
    /// Messages meant for the user, written to the local or remote user log
    /// </summary>
    public class LogMessageHelper
    {
        private static readonly LogMessageHelper instance = new LogMessageHelper();

        private LogMessageHelper()
        {
        }

        public static LogMessageHelper Instance => instance;

        public void WriteMessage(bool isLocal, LogTypeEnum type, string message, string detail, bool showUser)
        {
            LogFileHelper.Instance.WriteLog(isLocal, type, showUser ? $"[USER] {message} {detail}" : $"{message} {detail}");
        }
    }
}
