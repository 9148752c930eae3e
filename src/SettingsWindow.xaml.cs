/*
 * Lets the user edit and save the monitor's settings, and run database statistics, history cleanup
 * and a Discord webhook test from one dialog. The constructor loads the stored settings into the
 * controls. Save checks every numeric box through ReadNumber before writing anything, applies
 * autostart through the main window's TrayService and then persists. Slow work runs behind
 * SetBusy, whose _busy flag disables the controls, makes refresh and cleanup ignore a second start
 * and blocks closing the window until the work ends.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace UptimeMonitor;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Loaded once at construction; Save changes this instance in place before handing it to
    /// SettingsService.Save.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly DatabaseService _db;
    /// <summary>
    /// True while an async operation runs; read by RefreshStatisticsAsync,
    /// CleanupDatabaseButton_Click and Window_Closing.
    /// </summary>
    private bool _busy;

    public SettingsWindow()
    {
        InitializeComponent();
        _settings = SettingsService.Load();
        _db = new DatabaseService();
        LoadSettings();
    }

    private void LoadSettings()
    {
        CheckIntervalBox.Text = _settings.CheckIntervalSeconds.ToString();
        RetryCountBox.Text = _settings.RetryCount.ToString();
        RetryDelayBox.Text = _settings.RetryDelaySeconds.ToString();
        TimeoutBox.Text = _settings.RequestTimeoutSeconds.ToString();
        WindowsNotificationsCheck.IsChecked = _settings.EnableWindowsNotifications;
        DiscordAlertsCheck.IsChecked = _settings.EnableDiscordAlerts;
        DiscordWebhookBox.Text = _settings.DiscordWebhookUrl;
        StartMinimizedCheck.IsChecked = _settings.StartMinimized;
        AutostartCheck.IsChecked = _settings.AutostartEnabled;
        CheckRetentionBox.Text = _settings.CheckHistoryRetentionDays.ToString();
        IncidentRetentionBox.Text = _settings.IncidentHistoryRetentionDays.ToString();

        // When a tray service exists, the registry state it reports overrides the stored
        // AutostartEnabled, so the box shows whether the Run entry actually exists.
        if (Application.Current.MainWindow is MainWindow mw && mw.TrayService != null)
        {
            AutostartCheck.IsChecked = mw.TrayService.IsAutostartEnabled();
        }
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var workArea = SystemParameters.WorkArea;

        // Caps the window at the work area height minus 32, and at least 1. MinHeight is lowered
        // first so it cannot hold the window above that cap. Example: a work area 1000 high at top
        // 0 with Height 1100 gives a height of 968, and Top 300 becomes min(300, 1000 - 968) = 32.
        MinHeight = Math.Min(MinHeight, Math.Max(1, workArea.Height - 32));
        Height = Math.Min(Height, Math.Max(1, workArea.Height - 32));
        Top = Math.Max(workArea.Top, Math.Min(Top, workArea.Bottom - Height));

        await RefreshStatisticsAsync();
    }

    /// <summary>
    /// Accepts a trimmed integer within min..max inclusive. On failure it shows a warning with the
    /// label and range, focuses and selects the box for retyping, and returns false; value then
    /// holds the parsed number or 0.
    /// </summary>
    private static bool ReadNumber(System.Windows.Controls.TextBox box, string label, int min, int max, out int value)
    {
        if (int.TryParse(box.Text.Trim(), out value) && value >= min && value <= max)
            return true;

        MessageBox.Show($"{label}: Bitte eine ganze Zahl zwischen {min} und {max} eingeben.", "Ungültige Eingabe", MessageBoxButton.OK, MessageBoxImage.Warning);
        box.Focus();
        box.SelectAll();
        return false;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The || chain stops at the first invalid box, so only one warning shows and nothing
        // changes unless all six values pass.
        if (!ReadNumber(CheckIntervalBox, "Prüfintervall", 1, 86400, out var checkInterval) ||
            !ReadNumber(RetryCountBox, "Prüfversuche", 1, 20, out var retryCount) ||
            !ReadNumber(RetryDelayBox, "Wartezeit", 0, 3600, out var retryDelay) ||
            !ReadNumber(TimeoutBox, "Timeout", 1, 300, out var timeout) ||
            !ReadNumber(CheckRetentionBox, "Check-Aufbewahrung", 1, 36500, out var checkRetention) ||
            !ReadNumber(IncidentRetentionBox, "Incident-Aufbewahrung", 1, 36500, out var incidentRetention))
        {
            return;
        }

        try
        {
            // Autostart is written to the registry before any setting is assigned; if that throws,
            // the catch reports it, nothing is saved and the dialog stays open.
            bool autostart = AutostartCheck.IsChecked == true;
            if (Application.Current.MainWindow is MainWindow mw && mw.TrayService != null)
            {
                mw.TrayService.SetAutostart(autostart);
            }

            _settings.CheckIntervalSeconds = checkInterval;
            _settings.RetryCount = retryCount;
            _settings.RetryDelaySeconds = retryDelay;
            _settings.RequestTimeoutSeconds = timeout;
            _settings.EnableWindowsNotifications = WindowsNotificationsCheck.IsChecked == true;
            _settings.EnableDiscordAlerts = DiscordAlertsCheck.IsChecked == true;
            _settings.DiscordWebhookUrl = DiscordWebhookBox.Text.Trim();
            _settings.StartMinimized = StartMinimizedCheck.IsChecked == true;
            _settings.AutostartEnabled = autostart;
            _settings.CheckHistoryRetentionDays = checkRetention;
            _settings.IncidentHistoryRetentionDays = incidentRetention;

            // DialogResult is set only after a successful save; if the save throws, the window
            // stays open with _settings already changed in memory.
            SettingsService.Save(_settings);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Einstellungen konnten nicht vollständig gespeichert werden.\n" + ex.Message,
                "Speicherfehler",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Disables the settings content and both buttons together with setting _busy, so nothing can
    /// be edited or saved while work runs.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        SettingsContent.IsEnabled = !busy;
        SaveButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
    }

    private async Task RefreshStatisticsAsync()
    {
        // A call during another operation is ignored, not queued.
        if (_busy)
            return;

        SetBusy(true);
        try
        {
            // The query runs on the thread pool and the text blocks are set after the await.
            // Example: 5,242,880 bytes shows as 5.00 MB, formatted for the current culture.
            var (bytes, checks, incidents) = await Task.Run(() => _db.GetDatabaseStatistics());
            DatabaseSizeText.Text = $"Datenbankgröße: {bytes / 1024.0 / 1024.0:N2} MB (Hauptdatei)";
            DatabaseChecksText.Text = $"Checks: {checks:N0}";
            DatabaseIncidentsText.Text = $"Incidents: {incidents:N0}";
        }
        catch (Exception ex)
        {
            MaintenanceStatusText.Text = "Statistik nicht verfügbar: " + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void RefreshDatabaseButton_Click(object sender, RoutedEventArgs e)
        => await RefreshStatisticsAsync();

    private async void CleanupDatabaseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        // Uses the current text of the retention boxes, not the saved values, so cleanup can run
        // before Save is pressed.
        if (!ReadNumber(CheckRetentionBox, "Check-Aufbewahrung", 1, 36500, out var checkRetention) ||
            !ReadNumber(IncidentRetentionBox, "Incident-Aufbewahrung", 1, 36500, out var incidentRetention))
            return;

        // Cutoffs are computed in UTC and converted to local time only for the confirmation text;
        // a retention of 30 gives a cutoff exactly 30 days before now.
        var now = DateTime.UtcNow;
        var checkCutoff = now.AddDays(-checkRetention);
        var incidentCutoff = now.AddDays(-incidentRetention);
        bool compact = CompactDatabaseCheck.IsChecked == true;

        // No is the default button, so pressing Enter does not start the irreversible cleanup.
        var confirm = MessageBox.Show(this,
            $"Checks vor {checkCutoff.ToLocalTime():dd.MM.yyyy HH:mm} löschen?\n" +
            $"Behobene Incidents mit Ende vor {incidentCutoff.ToLocalTime():dd.MM.yyyy HH:mm} löschen?\n\n" +
            "Offene Incidents und Wartungsfenster bleiben erhalten.\nVorher wird eine SQLite-Sicherung erstellt.\n" +
            "Die bisherigen Statistiken ändern sich entsprechend.\n\nZusätzliche Komprimierung: " +
            (compact ? "Ja" : "Nein") +
            "\n\nDie Bereinigung erfolgt sofort; Abbrechen im Einstellungsfenster macht sie nicht rückgängig.",
            "Historie unwiderruflich bereinigen?",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
            return;

        SetBusy(true);
        MaintenanceStatusText.Text = "Sicherung und Bereinigung laufen …";
        bool success = false;
        try
        {
            // Backup, cleanup and optional compaction run in that order on one worker thread; an
            // exception from the backup stops the cleanup and reaches the outer catch.
            var (backupPath, result, compactionWarning) = await Task.Run(() =>
            {
                string backup = _db.CreateHistoryBackup();
                var cleanup = _db.CleanupHistory(checkCutoff, incidentCutoff);
                var warning = string.Empty;
                if (compact)
                {
                    // A compaction failure is caught here so the deletion counts and backup path
                    // are still reported, with the error appended as a warning.
                    try
                    {
                        _db.VacuumDatabase();
                    }
                    catch (Exception ex)
                    {
                        warning = "Komprimierung nicht durchgeführt: " + ex.Message;
                    }
                }

                return (backup, cleanup, warning);
            });

            MaintenanceStatusText.Text =
                $"Gelöscht: {result.CheckLogsDeleted:N0} Checks, {result.IncidentsDeleted:N0} Incidents.\n" +
                $"Sicherung: {backupPath}" +
                (string.IsNullOrEmpty(compactionWarning) ? "" : "\n" + compactionWarning);
            success = true;
        }
        catch (Exception ex)
        {
            MaintenanceStatusText.Text = "Bereinigung fehlgeschlagen: " + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }

        // The refresh runs after the finally block because RefreshStatisticsAsync returns at once
        // while _busy is still true.
        if (success)
            await RefreshStatisticsAsync();
    }

    private async void TestDiscordButton_Click(object sender, RoutedEventArgs e)
    {
        // Accepts only an absolute https URL on discord.com or discordapp.com, host compared
        // case-insensitively, whose path starts with /api/webhooks/; anything else gets a message
        // and no request is sent.
        if (!Uri.TryCreate(DiscordWebhookBox.Text.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            (!uri.Host.Equals("discord.com", StringComparison.OrdinalIgnoreCase) &&
             !uri.Host.Equals("discordapp.com", StringComparison.OrdinalIgnoreCase)) ||
            !uri.AbsolutePath.StartsWith("/api/webhooks/", StringComparison.Ordinal))
        {
            MessageBox.Show("Bitte eine gültige Discord-Webhook-URL eingeben.");
            return;
        }

        SetBusy(true);

        // The test uses its own client with a fixed 15 second timeout, independent of
        // RequestTimeoutSeconds; a timeout arrives as an exception in the catch below.
        try
        {
            using HttpClient client = new()
            {
                Timeout = TimeSpan.FromSeconds(15)
            };

            // An empty parse list in allowed_mentions tells Discord not to resolve any mentions in
            // the content.
            var payload = new
            {
                content = "✅ Uptime Monitor Test: Die Discord-Benachrichtigung funktioniert.",
                allowed_mentions = new { parse = Array.Empty<string>() }
            };

            string json = JsonSerializer.Serialize(payload);

            using StringContent content = new(json, Encoding.UTF8, "application/json");

            using var response = await client.PostAsync(uri, content);

            MessageBox.Show(
                response.IsSuccessStatusCode
                    ? "Test-Nachricht wurde gesendet."
                    : $"Discord hat den Test abgelehnt. HTTP {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Fehler beim Senden: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancels every close attempt, including the title bar button, while an operation runs.
        if (_busy) e.Cancel = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
