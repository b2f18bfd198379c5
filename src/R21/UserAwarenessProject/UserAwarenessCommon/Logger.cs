/*
 * Writes log entries through log4net as JSON objects holding a message and optional data.
 * Configuration from the application config is loaded once per process, guarded by a static flag
 * that all instances share. Each instance then takes its own named logger. The file and level
 * methods change the root RollingFileAppender and the root level, so they act on every logger that
 * inherits from the root, not just this instance.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;

namespace ContextService
{
    class Logger
    {
        /// <summary>
        /// Shared by all instances, and set only after Configure returns, so a failed configure is
        /// tried again by the next instance.
        /// </summary>
        static private bool isInitialized = false;
        public string CurrentLoggingLevel { get; private set; }
        private ILog logger;

        public Logger()
        {
            Initialize();

            // Frame 1 is the caller of this constructor, so the logger is named after the class
            // that created it; a static field in Program gives a logger named "Program".
            logger = LogManager.GetLogger(new StackFrame(1).GetMethod().DeclaringType.Name);
            // Captured once at construction; later ConfigLoggingLevel calls do not update this
            // property.
            CurrentLoggingLevel = ((log4net.Repository.Hierarchy.Logger)logger.Logger).Hierarchy.Root.Level.ToString();
        }

        public Logger(string name)
        {
            Initialize();

            logger = LogManager.GetLogger(name);
            CurrentLoggingLevel = ((log4net.Repository.Hierarchy.Logger)logger.Logger).Hierarchy.Root.Level.ToString();
        }

        private void Initialize()
        {
            // Any configuration exception is swallowed and leaves the flag false.
            try
            {
                if (!isInitialized)
                {
                    log4net.Config.XmlConfigurator.Configure();
                    isInitialized = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only the first RollingFileAppender on the root counts; with none attached the result is
        /// an empty string.
        /// </summary>
        public string GetLogFileLocation()
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository();

            foreach (var appender in hierarchy.Root.Appenders)
            {
                if (appender is RollingFileAppender)
                {
                    return ((RollingFileAppender)appender).File;
                }
            }

            return string.Empty;
        }

        public void ConfigureLogFile(string logFile)
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository();

            foreach (var appender in hierarchy.Root.Appenders)
            {
                if (appender is RollingFileAppender)
                {
                    RollingFileAppender rollingFileAppender = (RollingFileAppender)appender;
                    var serviceName = "IntelContextService";
                    string path = null;

                    // WMI lookup of the service entry; if the service is missing, Get throws and
                    // the exception reaches the caller with the appender unchanged.
                    using (ManagementObject wmiService = new ManagementObject("Win32_Service.Name='" + serviceName + "'"))
                    {
                        wmiService.Get();
                        path = wmiService["PathName"].ToString().Replace("\"", "");
                    }

                    if (path == null)
                    {
                        break;
                    }

                    // For example, a logFile of "helper.log" becomes baseDir\logs\helper.log.
                    string logDirectory = Path.Combine(ContextService.baseDir, "logs");
                    rollingFileAppender.File = Path.Combine(logDirectory, logFile);
                    // Setting File alone does not reopen the appender; ActivateOptions makes it
                    // write to the new path.
                    rollingFileAppender.ActivateOptions();

                    // Only the first rolling appender is redirected; any others keep their paths.
                    return;
                }
            }
        }

        /// <summary>
        /// The level starts at Info, so null or an unrecognised value such as "warn" leaves Info.
        /// The match ignores case, so "DEBUG" selects Debug and "Production" selects Info.
        /// </summary>
        public void ConfigLoggingLevel(string level = null)
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            hierarchy.Root.Level = Level.Info;

            if (level != null)
            {
                if (string.Compare(level, "debug", true) == 0)
                {
                    hierarchy.Root.Level = Level.Debug;
                }
                else if ((string.Compare(level, "production", true) == 0) || (string.Compare(level, "info", true) == 0))
                {
                    hierarchy.Root.Level = Level.Info;
                }
                else if (string.Compare(level, "error", true) == 0)
                {
                    hierarchy.Root.Level = Level.Error;
                }
            }

            // Notifies listeners on the repository that its configuration changed.
            hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
        }

        private string Serialize(string message, object value = null)
        {
            // Null fields are dropped, so Info("x") logs {"message":"x"} with no data key.
            var js = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            return JsonConvert.SerializeObject(new { message = message, data = value }, js);
        }

        public void Info(string message, object value = null)
        {
            logger.Info(Serialize(message, value));
        }

        public void Debug(string message, object value = null)
        {
            logger.Debug(Serialize(message, value));
        }

        public void Error(string message, object value = null)
        {
            logger.Error(Serialize(message, value));
        }
    }
}
