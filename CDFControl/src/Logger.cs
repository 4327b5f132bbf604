/*
 * Builds the program's one log4net logger in code rather than from a configuration file. Create
 * runs once, when Logger.Instance is first read, adds a single rolling file appender to the root
 * of this assembly's hierarchy and returns a logger named after Logger.
 */
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace CDFControl
{
    /// <summary>
    /// The program's log. log4net is set up once, on first use, to write to a log file beside the
    /// configuration file.
    /// </summary>
    public class Logger
    {
        public static readonly ILog Instance = Create();

        private static ILog Create()
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository(typeof(Logger).Assembly);
            PatternLayout layout = new PatternLayout("%date [%thread] %-5level %message%newline%exception");
            layout.ActivateOptions();
            RollingFileAppender appender = new RollingFileAppender();
            appender.File = Path.Combine(Path.GetDirectoryName(RunningEnvironment.GetConfigurationFilePath()), "CDFControl.log");
            appender.AppendToFile = true;
            // At most two rolled backups of 10 MB each are kept beside the live file.
            appender.MaxSizeRollBackups = 2;
            appender.MaximumFileSize = "10MB";
            // MinimalLock holds the file only while a message is written, so other processes can
            // open the log between writes.
            appender.LockingModel = new FileAppender.MinimalLock();
            appender.Layout = layout;
            appender.ActivateOptions();
            hierarchy.Root.AddAppender(appender);
            hierarchy.Root.Level = log4net.Core.Level.Debug;
            hierarchy.Configured = true;
            return LogManager.GetLogger(typeof(Logger));
        }
    }
}
