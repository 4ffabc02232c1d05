/*
 * Log returns one log4net logger per log file path and caches it, so repeated calls with the same
 * path reuse the same logger. A lock guards the cache and the setup that runs the first time a
 * path is seen.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using System.Collections.Generic;

namespace DBUpgrader
{
    public class Log
    {
        private static SortedDictionary<string, ILog> loggers = new SortedDictionary<string, ILog>();
        private static readonly object _lock = new object();

		public static ILog GetLogger(string logFilePath)
		{
			lock (_lock)
			{
				if (loggers.ContainsKey(logFilePath))
				{
					return loggers[logFilePath];
				}

                PatternLayout patternLayout = new PatternLayout("%d %-5p - %m%n");

                // The true argument makes the appender append to an existing file. MinimalLock
                // holds the file only while each message is written, and Info threshold drops
                // Debug output.
                FileAppender fileAppender = new FileAppender(patternLayout, logFilePath, true);
                fileAppender.Threshold = Level.Info;
                fileAppender.LockingModel = new FileAppender.MinimalLock();
                fileAppender.ActivateOptions();

                // Adds the appender to the root logger of the default repository, which named
                // loggers inherit.
                BasicConfigurator.Configure(fileAppender);

                ILog logger = LogManager.GetLogger(logFilePath);

				loggers[logFilePath] = logger;
				return logger;
			}
		}
	}
}
