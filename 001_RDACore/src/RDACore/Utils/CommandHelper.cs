/*
 * Runs command lines through the system's cmd.exe with /c, hidden and with both output streams
 * redirected. GenPsi builds the start settings and GenPsiForceEn switches the code page first.
 * ExecuteCommandNoException starts the process, discards what it prints and waits for it to end.
 */
using System.Diagnostics;

namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    /// <summary>
    /// Windows shell commands with redirected output
    /// </summary>
    internal static class CommandHelper
    {
        public static ProcessStartInfo GenPsi(string command)
        {
            return new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                Arguments = $"/c {command}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
        }

        /// <summary>
        /// English output, whatever the system language
        /// </summary>
        public static ProcessStartInfo GenPsiForceEn(string command)
        {
            // && runs the command only if chcp succeeds, and >nul keeps chcp's own message out of
            // the redirected output.
            return GenPsi($"chcp 437 >nul && {command}");
        }

        public static void ExecuteCommandNoException(string command)
        {
            try
            {
                using var p = Process.Start(GenPsi(command));
                // Both pipes are drained asynchronously with no handler attached, so a command
                // that prints a lot cannot fill a pipe and stall WaitForExit.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                p.WaitForExit();
            }
            catch (Exception e)
            {
                // A start failure is logged with its command and swallowed, and the command's exit
                // code is not read.
                LogFileHelper.Instance.WriteRemoteUserLog(e, command);
            }
        }
    }
}
