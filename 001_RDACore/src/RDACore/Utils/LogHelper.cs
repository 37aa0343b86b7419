/*
 * Creates or reuses a named log4net repository that writes to a size-rolling file, and returns a
 * logger from it. The file keeps up to 5 backups of 5MB each, about 30MB in total with the live
 * file. MinimalLock opens the file only for each write, so other processes can read it in between.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository;
using System.Linq;

namespace Siemens.Welrator.Hmi.RDA.RDACore.Helper
{
    public class LogHelper
    {
        public ILog CreateLogger(string repositoryName, string appenderName, string fileName, PatternLayout layout)
        {
            // Names are matched exactly and case-sensitively. If the repository already exists,
            // the appender name, file and layout passed in are ignored. For example, a second call
            // for repository "A" with "y.log" still writes wherever the first call configured,
            // such as "x.log".
            ILoggerRepository? repo = LogManager.GetAllRepositories().FirstOrDefault(x => x.Name.Equals(repositoryName));
            if (repo == null)
            {
                repo = LogManager.CreateRepository(repositoryName);
                RollingFileAppender comAppender = new RollingFileAppender
                {
                    Name = appenderName,
                    Layout = layout,
                    File = fileName,
                    AppendToFile = true,
                    RollingStyle = RollingFileAppender.RollingMode.Size,
                    MaxSizeRollBackups = 5,
                    MaximumFileSize = "5MB",
                    LockingModel = new FileAppender.MinimalLock(),
                };
                comAppender.ActivateOptions();
                BasicConfigurator.Configure(repo, comAppender);
            }

            return LogManager.GetLogger(repo.Name, appenderName);
        }
    }
}
