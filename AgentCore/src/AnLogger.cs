/*
 * Wraps NLog for the agent. ConfigureNLog replaces the global NLog configuration with two targets:
 * a UTF-8 file target for every logger at Debug and above, and a console target only for the
 * "System" logger. It then fetches the "Agent" logger again. Each write helper sends its message
 * to "System" when system is true and to "Agent" otherwise, so only system messages can reach the
 * console.
 */
using System;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace AgentCore
{
    /// <summary>
    /// Журнал приложения (NLog): файл в папке logs рабочей папки
    /// </summary>
    public static class AnLogger
    {
        /// <summary>
        /// Fetched once at type initialisation and again after configuration. Calls made before
        /// ConfigureNLog go through whatever NLog setup is active at that moment.
        /// </summary>
        private static Logger log = LogManager.GetLogger("Agent");

        /// <summary>
        /// Журнал сервиса: файл logs/service.log в рабочей папке
        /// </summary>
        public static void ConfigureServiceLogger(string workFolder)
        {
            ConfigureNLog("service", workFolder);
        }

        /// <summary>
        /// Журнал приложения appName: файл logs/appName.log в рабочей папке.
        /// Системные сообщения дублируются в консоль.
        /// </summary>
        public static void ConfigureNLog(string appName, string workFolder)
        {
            var config = new LoggingConfiguration();
            // Example: ConfigureNLog("config", @"C:\Agent") writes to C:\Agent\logs\config.log.
            // The exception text is appended on a new line only when an exception is passed.
            var file = new FileTarget("file")
            {
                FileName = Path.Combine(workFolder, "logs", appName + ".log"),
                Layout = "${longdate} ${level:uppercase=true} ${message}${onexception:${newline}${exception:format=tostring}}",
                Encoding = System.Text.Encoding.UTF8
            };
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, file);
            var console = new ConsoleTarget("console") { Layout = "${longdate} ${level:uppercase=true} ${message}" };
            // The console rule is limited to the "System" logger name and starts at Info. "Agent"
            // messages reach only the file, and Debug messages from "System" go to the file but
            // not to the console.
            config.AddRule(LogLevel.Info, LogLevel.Fatal, console, "System");
            // Assigning Configuration replaces any earlier rules, so the last Configure call
            // decides where all messages go.
            LogManager.Configuration = config;
            log = LogManager.GetLogger("Agent");
        }

        private static void Write(bool system, LogLevel level, string msg, Exception e = null)
        {
            (system ? LogManager.GetLogger("System") : log).Log(level, e, msg);
        }

        public static void Info(string msg) => Write(false, LogLevel.Info, msg);
        public static void Info(bool system, string msg) => Write(system, LogLevel.Info, msg);
        public static void Warn(string msg) => Write(false, LogLevel.Warn, msg);
        public static void Debug(string msg) => Write(false, LogLevel.Debug, msg);
        public static void Error(bool system, string msg) => Write(system, LogLevel.Error, msg);
        public static void Error(bool system, string msg, Exception e) => Write(system, LogLevel.Error, msg, e);
        public static void Error(string msg, Exception e) => Write(false, LogLevel.Error, msg, e);
    }
}
