/*
 * Sets up log4net in code. Each name gets a logger with its own file appender, which rolls daily
 * and is created only once per name. Every message passes through Format before reaching log4net.
 * The static LDebug and LWarn delegates are hooks that other classes, such as NetFirewall, call;
 * they print to the console until they are assigned.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace pbxcommon
{
    /// <summary>
    /// Named log written to "log/NAME.log" under the program folder. Its methods fit the LogDebug
    /// delegate; text with no arguments is written as it is and a bad format never throws.
    /// </summary>
    public class Log4netLog
    {
        /// <summary>
        /// Can be pointed at an instance's Debug or Warn, whose signatures fit LogDebug.
        /// </summary>
        public static LogDebug LDebug = ConsoleLog;
        public static LogDebug LWarn = ConsoleLog;

        private readonly ILog log;

        public Log4netLog(string name)
        {
            log = LogManager.GetLogger(typeof(Log4netLog).Assembly, name);
            Logger logger = (Logger)log.Logger;
            // The lock makes the check and the add one step, so two instances built at once with
            // the same name add only one appender.
            lock (typeof(Log4netLog))
            {
                if (logger.GetAppender(name) == null)
                {
                    PatternLayout layout = new PatternLayout("%date [%thread] %-5level %message%newline");
                    layout.ActivateOptions();
                    RollingFileAppender appender = new RollingFileAppender();
                    appender.Name = name;
                    appender.File = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"), name + ".log");
                    appender.AppendToFile = true;
                    // The file rolls over per day, and earlier days keep a yyyyMMdd suffix.
                    appender.RollingStyle = RollingFileAppender.RollingMode.Date;
                    appender.DatePattern = "yyyyMMdd";
                    // MinimalLock opens the file only for each write, so other processes can
                    // append to the same file.
                    appender.LockingModel = new FileAppender.MinimalLock();
                    appender.Layout = layout;
                    appender.ActivateOptions();
                    logger.AddAppender(appender);
                    logger.Level = Level.All;
                    // Marks the repository as configured, so log4net writes without a
                    // configuration file.
                    logger.Hierarchy.Configured = true;
                }
            }
        }

        static string Format(string format, object[] args)
        {
            // With no arguments the text is not formatted, so braces in it are logged literally.
            if (args == null || args.Length == 0)
            {
                return format;
            }
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                // Format("got {1}", ["x"]) throws because index 1 is missing, and gives "got {1}
                // x".
                return format + " " + string.Join(" ", args);
            }
        }

        static void ConsoleLog(string format, params object[] args)
        {
            Console.WriteLine(Format(format, args));
        }

        public void Debug(string format, params object[] args) { log.Debug(Format(format, args)); }
        public void DebugFormat(string format, params object[] args) { log.Debug(Format(format, args)); }
        public void Info(string format, params object[] args) { log.Info(Format(format, args)); }
        public void Warn(string format, params object[] args) { log.Warn(Format(format, args)); }
        public void Error(string format, params object[] args) { log.Error(Format(format, args)); }
        public void Fatal(string format, params object[] args) { log.Fatal(Format(format, args)); }
    }
}
