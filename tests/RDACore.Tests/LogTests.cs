/*
 * Checks that log lines reach their files. A logger from LogHelper.CreateLogger writes to the path
 * it is given. Remote-user, application and local writes each land in their own file under
 * LogFileHelper.LOG_FOLDER, and trace lines go to the application file.
 */
using log4net.Layout;
using Xunit;

namespace Siemens.Welrator.Hmi.RDA.RDACore.Tests
{
    public class LogTests
    {
        private static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets the test read a file that the logger still holds open for
            // writing.
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }

        [Fact]
        public void CreateLoggerWritesToItsFile()
        {
            // A new file name and logger name per run keep this logger from writing into a file or
            // logger that another run already set up.
            var file = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.log");
            var log = new Helper.LogHelper().CreateLogger($"test-{Guid.NewGuid()}", "test", file, new PatternLayout("%level %message%newline"));
            log.Warn("line one");
            Assert.Contains("WARN line one", ReadShared(file));
        }

        [Fact]
        public void LogFileHelperWritesEachLogToItsFile()
        {
            // The GUID marks this run's lines, so the asserts match only what this test wrote into
            // files that other tests share.
            var marker = Guid.NewGuid().ToString();
            LogFileHelper.Instance.WriteRemoteUserLog(LogTypeEnum.Error, $"user {marker}");
            LogFileHelper.Instance.WriteApplicationLog(LogTypeEnum.Info, $"app {marker}");
            LogFileHelper.Instance.WriteLog(true, new InvalidOperationException("boom"), $"local {marker}");
            LogHelper.TraceLog("trace", marker);

            Assert.Contains($"user {marker}", ReadShared(Path.Combine(LogFileHelper.LOG_FOLDER, "RemoteUser.log")));
            var application = ReadShared(Path.Combine(LogFileHelper.LOG_FOLDER, "Application.log"));
            Assert.Contains($"app {marker}", application);
            Assert.Contains($"trace {marker}", application);
            var local = ReadShared(Path.Combine(LogFileHelper.LOG_FOLDER, "Local.log"));
            Assert.Contains($"local {marker}", local);
            // The local log must hold the exception's type and message as well as the text passed
            // with it.
            Assert.Contains("InvalidOperationException: boom", local);
        }
    }
}
