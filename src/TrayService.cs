/*
 * Runs the notification-area icon for a main window, with a menu to open the dashboard, toggle
 * starting with Windows and exit. Autostart is a value named after the app under the current
 * user's Run registry key, read by IsAutostartEnabled and written by SetAutostart. ExitApplication
 * sets a one-way flag that ShouldMinimizeToTray reports, marks a MainWindow for real closing,
 * removes the icon and shuts the application down.
 */
using System;
using System.Drawing;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Forms;

namespace UptimeMonitor;

public class TrayService : IDisposable
{
    private readonly NotifyIcon _trayIcon;
    private readonly Window _mainWindow;

    private bool _exitRequested;

    private const string AppName = "UptimeMonitor";
    private const string RunKeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Run";

    public TrayService(Window mainWindow)
    {
        _mainWindow = mainWindow;

        var menu = new ContextMenuStrip();

        menu.Items.Add("Dashboard öffnen", null, (_, _) => ShowMainWindow());

        menu.Items.Add(new ToolStripSeparator());

        // The initial check state comes from the registry; each toggle writes the new state
        // immediately.
        var autostartItem = new ToolStripMenuItem("Mit Windows starten")
        {
            CheckOnClick = true,
            Checked = IsAutostartEnabled()
        };

        autostartItem.CheckedChanged += (_, _) =>
        {
            SetAutostart(autostartItem.Checked);
        };

        menu.Items.Add(autostartItem);

        menu.Items.Add(new ToolStripSeparator());

        menu.Items.Add("Beenden", null, (_, _) => ExitApplication());

        _trayIcon = new NotifyIcon
        {
            Text = "Uptime Monitor läuft",
            Visible = true,
            ContextMenuStrip = menu
        };

        // Falls back to the stock application icon if the file is missing or cannot be loaded.
        try
        {
            string iconPath = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "Assets",
                "app.ico");

            _trayIcon.Icon = System.IO.File.Exists(iconPath)
                ? new Icon(iconPath)
                : SystemIcons.Application;
        }
        catch
        {
            _trayIcon.Icon = SystemIcons.Application;
        }

        _trayIcon.DoubleClick += (_, _) => ShowMainWindow();
    }

    public void ShowMainWindow()
    {
        // Brings a hidden or minimized window back in normal state, shown in the taskbar and in
        // front.
        _mainWindow.Show();
        _mainWindow.ShowInTaskbar = true;
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
        _mainWindow.Focus();
    }

    public bool ShouldMinimizeToTray()
        => !_exitRequested;

    public void ExitApplication()
    {
        // Repeated calls return early, so the icon is disposed and shutdown requested only once.
        if (_exitRequested)
            return;

        _exitRequested = true;

        if (_mainWindow is MainWindow mw)
        {
            mw._reallyClose = true;
        }

        _trayIcon.Visible = false;
        _trayIcon.Dispose();

        System.Windows.Application.Current.Shutdown();
    }

    public bool IsAutostartEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);

        // Any value under AppName counts as enabled, whatever path it holds.
        return key?.GetValue(AppName) != null;
    }

    public void SetAutostart(bool enabled)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
        // If the Run key cannot be opened, nothing is changed.
        if (key is null) return;

        if (enabled)
        {
            string? exePath = Environment.ProcessPath;

            if (!string.IsNullOrWhiteSpace(exePath))
            {
                // The path is quoted so spaces in the directory name do not break the command.
                key.SetValue(AppName, $"\"{exePath}\"");
            }
        }
        else
        {
            // Passing false suppresses the exception when no entry exists.
            key.DeleteValue(AppName, false);
        }
    }

    public void Dispose()
    {
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
    }
}
