/*
 * Routes info messages to the log4net logger named loginfo, which is configured from
 * log4net.config in the application's base directory.
 */
using System;
using log4net;
using System.IO;

namespace LanmeDex.SuperbotMini.BiSaiBan {
    public class Logger {
        private static readonly string LOG_CONFIG_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config");
        private static readonly ILog loginfo = LogManager.GetLogger("loginfo");

        public static void Add(string info) {
            if (loginfo.IsInfoEnabled) {
                loginfo.Info(info);
            }
        }

        /// <summary>
        /// Program.Main calls this once at startup, before any form is created.
        /// </summary>
        public static void SetLog4NetConfiguration() {
            log4net.Config.XmlConfigurator.Configure(new FileInfo(LOG_CONFIG_PATH));
        }
    }
}
