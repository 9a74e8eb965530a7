// Stand-in for the maker's logging helper (Melnotro.NetConfiguration): hands on to NLog, writing to
// Logs/{name}.log under the data folder.
using System;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Melnotro.NetConfiguration.Classes
{
    public static class NLogHelper
    {
        private static Logger logger = LogManager.GetLogger("TasksService");

        public static void ConfigurateLogger(string name)
        {
            var file = new FileTarget("file")
            {
                FileName = System.IO.Path.Combine(AppsServerConfigWrapper.Instance.GetDataPath("Logs"), name + ".log"),
                Layout = "${longdate} ${level:uppercase=true} ${message}"
            };
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(file);
            LogManager.Configuration = config;
            logger = LogManager.GetLogger(name);
        }

        public static void Info(string text) => logger.Info(text);

        public static void Info(string format, params object[] args) => logger.Info(format, args);

        public static void Error(Exception exception) => logger.Error(GetExceptionDetails(exception));

        public static void Error(string format, params object[] args) => logger.Error(format, args);

        public static string GetExceptionDetails(Exception exception) => exception?.ToString();
    }
}
