/*
 * Starts the application and logs unhandled exceptions from the UI dispatcher and the app domain
 * to a crash log. OnStartup registers for Windows App SDK notifications and builds the main window
 * and its TrayService; clicking a notification brings the window forward. Because shutdown is
 * explicit, closing the window does not end the process. OnExit disposes the tray and unregisters
 * notifications.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Windows.AppNotifications;

namespace UptimeMonitor;

public partial class App : Application
{
    private TrayService? _trayService;
    private bool _notificationsRegistered;

    public App()
    {
        // Handled stays false, so this handler only logs, and WPF still treats the exception as
        // unhandled.
        DispatcherUnhandledException += (_, e) =>
        {
            WriteCrashLog("Unbehandelte UI-Ausnahme", e.Exception);
        };

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            WriteCrashLog($"Unbehandelte Ausnahme; IsTerminating={e.IsTerminating}", e.ExceptionObject);
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Supports close-to-tray behavior.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        base.OnStartup(e);

        // The handler is attached before Register so activations delivered during registration are
        // not missed. The flag lets OnExit unregister only after Register has succeeded.
        AppNotificationManager.Default.NotificationInvoked += AppNotificationManager_NotificationInvoked;
        AppNotificationManager.Default.Register();
        _notificationsRegistered = true;

        var mainWindow = new MainWindow();
        MainWindow = mainWindow;

        _trayService = new TrayService(mainWindow);
        mainWindow.TrayService = _trayService;

        // "Minimiert starten" keeps the window in the tray; its timers run all the same, and the
        // tray's "Dashboard öffnen" shows it.
        if (!SettingsService.Load().StartMinimized)
            mainWindow.Show();
    }

    private void AppNotificationManager_NotificationInvoked(
        AppNotificationManager sender,
        AppNotificationActivatedEventArgs args)
    {
        // The window may only be touched on its own thread, so the work is passed to the UI
        // dispatcher. Once shutdown has begun, the click is ignored.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;

        Dispatcher.InvokeAsync(() =>
        {
            if (MainWindow is not Window window)
                return;

            if (!window.IsVisible)
                window.Show();

            // Show alone can leave the window minimized or without a taskbar button, so both are
            // reset before activating.
            window.ShowInTaskbar = true;

            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;

            window.Activate();
            window.Focus();
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Tray disposal and notification cleanup sit in separate try blocks, so a failure in one
        // still lets the other run; base.OnExit runs in every case.
        try
        {
            _trayService?.Dispose();
        }
        catch (Exception ex)
        {
            WriteCrashLog("Fehler beim Freigeben des TrayService", ex);
        }

        try
        {
            AppNotificationManager.Default.NotificationInvoked -= AppNotificationManager_NotificationInvoked;

            if (_notificationsRegistered)
            {
                AppNotificationManager.Default.Unregister();
                _notificationsRegistered = false;
            }
        }
        catch (Exception ex)
        {
            WriteCrashLog("Fehler beim Abmelden der Windows-Benachrichtigungen", ex);
        }
        finally
        {
            base.OnExit(e);
        }
    }

    private static void WriteCrashLog(string category, object? error)
    {
        try
        {
            var logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "UptimeMonitor",
                "Logs");

            Directory.CreateDirectory(logDirectory);

            var logPath = Path.Combine(logDirectory, "crash.log");
            // Each entry holds a local timestamp, the category, the error's ToString text (empty
            // for null) and an 80-dash separator.
            var entry =
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {category}{Environment.NewLine}" +
                $"{error}{Environment.NewLine}" +
                $"{new string('-', 80)}{Environment.NewLine}";

            File.AppendAllText(logPath, entry);
        }
        catch
        {
            // Logging must never become a second crash source.
        }
    }
}
