using System.Security.Principal;
using Microsoft.Win32;

namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    public static class LogHelper
    {
        public static void TraceLog(string source)
        {
        }
        public static void TraceLog(params string[] logs)
        {
        }
    }
}
