/*
 * Registers three global exception handlers that write crash logs, clears old log files, and then
 * checks whether the process holds the Administrators role. If it does not, it starts a new copy
 * with the "runas" verb and shuts the current instance down. Only an elevated instance logs its
 * startup and runs the base startup. The handlers log the exception and, for dispatcher
 * exceptions, keep the application running and tell the user where the log was written.
 */
using System.Windows;

namespace FSFreeSize {

    public partial class App : System.Windows.Application {

        [System.Runtime.Versioning.SupportedOSPlatformAttribute("windows")]
        protected override void OnStartup(System.Windows.StartupEventArgs e) {
            // The handlers are attached before anything else, so exceptions thrown during the
            // elevation check or the restart are logged.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            // This runs before the elevation check, so the non-elevated instance also deletes
            // existing .log files, and the elevated copy clears them again when it starts.
            CrashLogger.ClearLogs();

            if (!IsRunningAsAdministrator())
            {
                RestartElevated();
                // Shutdown is called whether or not the elevated start succeeded, and the return
                // skips base startup for this instance.
                Shutdown();
                return;
            }

            CrashLogger.WriteInfo("Application startup");
            base.OnStartup(e);
        }

        /// <summary>
        /// IsTerminating is recorded because the runtime may end the process after this handler
        /// returns.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
            => CrashLogger.WriteException((e.ExceptionObject as Exception)!, $"Unhandled AppDomain exception. IsTerminating={e.IsTerminating}");

        private static void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            CrashLogger.WriteException(e.Exception, "Unhandled WPF dispatcher exception");
            // Marking the exception handled keeps the dispatcher running, so the application
            // continues after the message box.
            e.Handled = true;
            MessageBox.Show($"An error occurred. Details were written to {CrashLogger.LogDirectory}.", "FSFreeSize", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private static void TaskScheduler_UnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            CrashLogger.WriteException(e.Exception, "Unobserved task exception");
            // Marks the exception as observed once it has been logged.
            e.SetObserved();
        }

        [System.Runtime.Versioning.SupportedOSPlatformAttribute("windows")]
        private static bool IsRunningAsAdministrator()
        {
            // Under UAC, an administrator's non-elevated token has the Administrators group
            // filtered out, so IsInRole returns false until the process runs elevated.
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        private static void RestartElevated()
        {
            string? executable = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executable))
            {
                MessageBox.Show("FSFreeSize needs administrator rights, but the executable path could not be determined.", "FSFreeSize", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // UseShellExecute is required for the "runas" verb, which asks Windows to start the
            // executable through a UAC prompt. Command-line arguments are not passed on.
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = true,
                Verb = "runas"
            };

            try
            {
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                MessageBox.Show("FSFreeSize needs administrator rights to read protected folders. The elevated start was cancelled.", "FSFreeSize", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception exception)
            {
                CrashLogger.WriteException(exception, "Restarting elevated failed");
                MessageBox.Show($"FSFreeSize could not restart with administrator rights: {exception.Message}", "FSFreeSize", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
