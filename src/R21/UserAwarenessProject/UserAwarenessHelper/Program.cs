/*
 * Entry point of the helper process. It does nothing when another copy of the same executable
 * already runs in the same session. Otherwise it sets the Info level, points the log file at the
 * logFile app setting, hooks unhandled exceptions, connects and starts sensing, and then runs a
 * message loop with no form until Application.Exit is called.
 */
using ContextService;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Security.Permissions;
using System.Windows.Forms;

namespace UserAwarenessHelper
{
    [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
    class Program
    {
        static private Logger logger = new Logger();

        static void Main(string[] args)
        {
            try
            {
                if (!ProcessExist())
                {
                    // With no argument the root level becomes Info.
                    logger.ConfigLoggingLevel();
                    var logname = ConfigurationManager.AppSettings["logFile"];
                    // The WMI service lookup inside may throw, and then the catch below logs it
                    // and sensing never starts.
                    logger.ConfigureLogFile(logname);
                    AppDomain.CurrentDomain.UnhandledException +=
                        new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

                    HelperSensing.ConnectToServerAndStartSensing();

                    logger.Info("Helper processing is Running");

                    // Blocks here while callbacks and sensing events are handled, and returns only
                    // after Application.Exit.
                    Application.Run();
                }

                return;
            }
            catch (Exception e)
            {
                logger.Error("Helper process Main exception");
                logger.Debug(e.Message);
            }
        }

        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // The handler only logs and does not stop termination.
            Exception e = (Exception)args.ExceptionObject;

            logger.Error("Unhandled Exception occurred");
            logger.Debug(e.Message);
        }

        /// <summary>
        /// A match needs the same process name, a different id, the same session and the same
        /// executable path, so a copy run from another folder is not counted.
        /// </summary>
        static private bool ProcessExist()
        {
            var currentProcess = Process.GetCurrentProcess();
            foreach (var process in Process.GetProcessesByName(currentProcess.ProcessName))
            {
                if (process.Id != currentProcess.Id &&
                    currentProcess.SessionId == process.SessionId &&
                    Assembly.GetExecutingAssembly().Location == process.MainModule.FileName)
                {
                    logger.Info("Helper Process Already Exist: " + process.Id.ToString());
                    return true;
                }
            }
            return false;
        }
    }
}
