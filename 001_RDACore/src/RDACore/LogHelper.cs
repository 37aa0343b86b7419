/*
 * Sends trace text to the shared LogFileHelper instance as Info application log entries.
 */
using System.Security.Principal;
using Microsoft.Win32;

namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    public static class LogHelper
    {
        public static void TraceLog(string source)
        {
            LogFileHelper.Instance.WriteApplicationLog(LogTypeEnum.Info, source);
        }
        public static void TraceLog(params string[] logs)
        {
            // Joins the parts with single spaces, so ("a", "b") is logged as "a b".
            LogFileHelper.Instance.WriteApplicationLog(LogTypeEnum.Info, string.Join(" ", logs));
        }
    }
}
