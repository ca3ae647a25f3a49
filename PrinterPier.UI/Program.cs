/*
 * Starts the PrinterPier window process, allowing one instance per mode (normal or --edit) through
 * a named mutex. A second launch of the same mode opens that mode's named show event, signals it
 * and exits with 0. The first launch sets up a daily Serilog file log, global exception handlers,
 * the theme and licensing, then runs MainForm until it closes. On Windows the mutex and the event
 * get an ACL that grants the current user full control; CreateShowEvent is the helper that creates
 * such an event.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using PrinterPier.Core.Config;
using Serilog;

namespace PrinterPier.UI
{
    /// <summary>
    /// Entry point for the PrinterPier program window. A second launch raises the existing window
    /// instead of opening another one; the --edit window is counted as an instance of its own.
    /// </summary>
    internal static class Program
    {
        internal const string ShowEventName = @"Local\PrinterPier_UI_Show";

        // The ACL gives the current user full rights to the mutex and the show events.
        private static Mutex? CreateMutex(string name, out bool createdNew)
        {
            createdNew = false;
            // Off Windows no ACL is applied, so a plain named mutex is created.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return new Mutex(true, name, out createdNew); // no ACLs off Windows
            try
            {
                var security = new MutexSecurity();
                security.AddAccessRule(new MutexAccessRule(UserSid()!, MutexRights.FullControl, AccessControlType.Allow));
                return MutexAcl.Create(true, name, out createdNew, security);
            }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Creates an auto-reset event that starts unsignaled. It returns null off Windows or when
        /// the event cannot be created, so callers must handle null.
        /// </summary>
        internal static EventWaitHandle? CreateShowEvent(string name)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null; // no ACLs off Windows
            try
            {
                var security = new EventWaitHandleSecurity();
                security.AddAccessRule(new EventWaitHandleAccessRule(UserSid()!,
                    EventWaitHandleRights.FullControl, AccessControlType.Allow));
                // With auto-reset, each Set wakes one waiter and then the event clears itself
                // again.
                return EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, name, out _, security);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or WaitHandleCannotBeOpenedException or IOException)
            { return null; }
        }

        private static void SignalShow(string name)
        {
            try
            {
                // Only the rights needed to signal are requested.
                using var evt = EventWaitHandleAcl.OpenExisting(name,
                    EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
                evt.Set();
            }
            catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException or UnauthorizedAccessException or IOException)
            { }
        }

        private static SecurityIdentifier? UserSid()
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            var editMode = Array.Exists(args, a => string.Equals(a, "--edit", StringComparison.OrdinalIgnoreCase));
            var startHidden = Array.Exists(args, a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));
            // The edit mode uses its own event name and mutex name, so a normal window and an
            // --edit window can be open at the same time.
            var showName = editMode ? ShowEventName + "_Edit" : ShowEventName;
            using var instance = CreateMutex(editMode ? @"Local\PrinterPier_UI_Edit" : @"Local\PrinterPier_UI", out var createdNew);
            if (instance is null || !createdNew)
            {
                // Already open: bring it forward rather than opening a second window.
                SignalShow(showName);
                return 0;
            }

            try
            {
                // Administrators log to Paths.LogDir; everyone else logs to a per-user folder
                // under local application data.
                var logDir = Elevation.IsAdministrator() ? Paths.LogDir
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"SOLMEVIO\PrinterPier\Logs");
                Directory.CreateDirectory(logDir);
                // Daily rolling files; 14 are kept, and each is capped at 1 GiB (1024 × 1024 ×
                // 1024 bytes).
                Log.Logger = PrinterPier.Core.Logging.AutoTicketLogging.AddAutoTicket(
                    new LoggerConfiguration().MinimumLevel.Information()
                        .WriteTo.Async(w => w.File(Path.Combine(logDir, "PrinterPier-ui-.log"), rollingInterval: RollingInterval.Day,
                            retainedFileCountLimit: 14, fileSizeLimitBytes: 1024L * 1024 * 1024,
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")),
                    "PrinterPier", AppInfo.Version)
                    .CreateLogger();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

            ApplicationConfiguration.Initialize();
            // Exceptions on the UI thread go to ThreadException, which logs them and shows a
            // message, instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) =>
            {
                Log.Error(e.Exception, "UI.ThreadException");
                MessageBox.Show("Something went wrong and was reported to SOLMEVIO: " + e.Exception.Message,
                    "PrinterPier", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // Exceptions thrown off the UI thread still end the process, so the handler only logs
            // them and flushes the log first.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex) Log.Fatal(ex, "UI.UnhandledException");
                Log.CloseAndFlush();
            };

            // Shared SOLMEVIO theme, stored per person.
            SOLMEVIO.Tools.WinFormsKit.ThemeManager.Initialize(
                SOLMEVIO.Tools.WinFormsKit.UiSettingsStore.PathFor("PrinterPier"),
                SOLMEVIO.Tools.WinFormsKit.ThemeChoice.Main);

            PrinterPier.Core.Licensing.AppLicense.Initialize();
            Application.Run(new MainForm(editMode, startHidden));
            // Flushes the buffered asynchronous log writes after the window closes.
            Log.CloseAndFlush();
            return 0;
        }
    }
}
