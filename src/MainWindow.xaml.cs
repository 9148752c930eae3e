/*
 * Runs a desktop uptime monitor: sites loaded from the config service each get a
 * System.Threading.Timer that runs CheckSiteAsync on the thread pool, and each result is applied
 * on the dispatcher, saved through the database service and turned into up or down notifications
 * on status changes. Maintenance windows are polled every five seconds after Loaded and again
 * before each check, and they decide whether alerts are suppressed and how a site is counted.
 * Shared state is the Sites collection, its filtered default view, the per-URL last-status map and
 * the maintenance-refresh flag. Every result refreshes the grid, the dashboard counters, the
 * overall pie chart and, for the selected site, the statistics panel.
 */
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Win32;
using SkiaSharp;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace UptimeMonitor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Database access used for check logs, uptime statistics, incidents and maintenance
        /// windows; MonitorService is built on this same instance.
        /// </summary>
        private readonly DatabaseService _db;
        private readonly MonitorService _monitor;
        private readonly NotificationService _notification;
        private readonly ConfigService _config;

        /// <summary>
        /// Filtered default view of Sites that the grid shows; null until SetupSiteFiltering runs,
        /// so every refresh goes through a null-conditional call.
        /// </summary>
        private ICollectionView? _sitesView;
        public bool _reallyClose;
        /// <summary>
        /// Reentrancy flag for RefreshMaintenanceStatusAsync; it is only read and written on the
        /// dispatcher thread, since every call path reaches that method there.
        /// </summary>
        private bool _maintenanceRefreshInProgress;

        /// <summary>
        /// Getter-only properties are read by bindings only once, so the axis objects are created
        /// in the constructor and later changes only replace the Labels of the same Axis instance.
        /// </summary>
        public Axis[] ResponseTimeXAxes { get; }
        public Axis[] ResponseTimeYAxes { get; }

        public ObservableCollection<ISeries> ResponseTimeSeries { get; } = new();
        public ObservableCollection<MonitoredSite> Sites { get; } = new();
        public TrayService? TrayService { get; set; }

        /// <summary>
        /// Number of most recent checks shown as the status history strip of the selected site.
        /// </summary>
        private const int StatusHistoryCount = 60;
        public int OverallUpChecks { get; private set; }
        public int OverallDownChecks { get; private set; }

        /// <summary>
        /// Last applied up/down result per site URL, used only to detect up-to-down and down-to-up
        /// changes for alerts; a missing key means the next result is treated as the first one.
        /// </summary>
        private readonly Dictionary<string, bool> _previousStatus = new();
        /// <summary>
        /// Five-second poll of maintenance windows; it is started in MainWindow_Loaded and stopped
        /// in OnClosed.
        /// </summary>
        private readonly DispatcherTimer _maintenanceRefreshTimer = new();
        private readonly List<IncidentItem> _recentIncidents = new();

        public ObservableCollection<ISeries> OverallStatusSeries { get; } = new();
        public string OverallUptimeText { get; private set; } = "–";

        /// <summary>
        /// Range options for statistics, chart and export; GetStartDateUtc maps IsToday to local
        /// midnight, Days to a rolling window and a null Days to no lower bound.
        /// </summary>
        private readonly List<TimeRangeOption> _timeRanges = new()
        {
            new TimeRangeOption { Name = "Heute", IsToday = true },
            new TimeRangeOption { Name = "Letzte 24 Stunden", Days = 1 },
            new TimeRangeOption { Name = "Letzte 7 Tage", Days = 7 },
            new TimeRangeOption { Name = "Letzte 30 Tage", Days = 30 },
            new TimeRangeOption { Name = "Gesamte Historie", Days = null }
        };

        /// <summary>
        /// Sets the window size, builds the chart axes, creates the services, loads the sites and
        /// starts checking; the services are created before the time range is selected because that
        /// selection can raise the handler that queries the database.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            AdjustStartupWindowSize();
            Closing += MainWindow_Closing;
            StateChanged += MainWindow_StateChanged;

            // One X axis whose category labels are filled with HH:mm times by
            // LoadResponseTimeChart; it starts empty so nothing is drawn before a site is chosen.
            ResponseTimeXAxes = new Axis[]
            {
                new Axis
                {
                    Labels = Array.Empty<string>(),
                    LabelsPaint = new SolidColorPaint(SKColor.Parse("#71829C")),
                    SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#263957"))
                    {
                        StrokeThickness = 1
                    },
                    TextSize = 10,
                    ShowSeparatorLines = false
                }
            };

            // MinLimit 0 keeps the response-time scale from going below zero, and the labeler
            // prints whole milliseconds, so 123.6 shows as "124 ms".
            ResponseTimeYAxes = new Axis[]
            {
                new Axis
                {
                    Name = "ms",
                    NamePaint = new SolidColorPaint(SKColor.Parse("#71829C")),
                    LabelsPaint = new SolidColorPaint(SKColor.Parse("#9FB0C8")),
                    SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#263957"))
                    {
                        StrokeThickness = 1
                    },
                    TextSize = 10,
                    MinLimit = 0,
                    Labeler = value => $"{value:0} ms"
                }
            };

            // The axes are assigned above this line so that bindings against this window find them
            // when the data context is set.
            DataContext = this;
            _db = new DatabaseService();
            _monitor = new MonitorService(_db);
            // IncidentChanged may be raised from a non-UI thread, so the incident list is reloaded
            // through a synchronous Dispatcher.Invoke, which blocks the raising thread until the
            // reload is done.
            _monitor.IncidentChanged += () => Dispatcher.Invoke(LoadRecentIncidents);
            _notification = new NotificationService();
            _config = new ConfigService();

            TimeRangeComboBox.ItemsSource = _timeRanges;
            // Index 2 is the "Letzte 7 Tage" entry of _timeRanges, the default range for
            // statistics and the overall chart.
            TimeRangeComboBox.SelectedIndex = 2;

            var loadedSites = _config.LoadSites();
            foreach (var site in loadedSites)
            {
                // Runtime-only state is reset for every loaded site: a stale IsChecking would make
                // CheckSiteAsync return early forever, and StartTimerForSite creates a fresh timer
                // anyway.
                site.CheckTimer = null;
                site.IsChecking = false;
                site.IsConfirmingFailure = false;
                Sites.Add(site);
            }

            SetupSiteFiltering();

            // Every timer starts with a zero due time, so all loaded sites are checked at once on
            // the thread pool as soon as the window is built.
            if (Sites.Count > 0)
                StartAllTimers();

            RefreshDashboardSummary();
            LoadRecentIncidents();

            // Only configured here; ticks begin after the first refresh in MainWindow_Loaded.
            _maintenanceRefreshTimer.Interval = TimeSpan.FromSeconds(5);
            _maintenanceRefreshTimer.Tick += MaintenanceRefreshTimer_Tick;

            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Loads all maintenance windows once off the UI thread and sets each site's active flag,
        /// title, schedule text and tooltip, then refreshes the grid and the summary. A call made
        /// while another is in progress returns at once, so callers get no guarantee that a fresh
        /// refresh has run.
        /// </summary>
        private async Task RefreshMaintenanceStatusAsync()
        {
            if (_maintenanceRefreshInProgress)
            {
                return;
            }

            _maintenanceRefreshInProgress = true;

            try
            {
                try
                {
                    // The await frees the dispatcher, so timer ticks and CheckSiteAsync can call
                    // this method again meanwhile; the flag set above makes those calls return.
                    List<MaintenanceWindow> allWindows = await Task.Run(() => _db.GetMaintenanceWindows(null));

                    DateTime now = DateTime.Now;

                    foreach (MonitoredSite site in Sites)
                    {
                        // Windows that have ended are dropped and the rest sorted by start.
                        // Example at 10:00 with windows 09:00–11:00 "A" and 14:00–15:00 "B": A is
                        // active, B is next, the text reads "Aktiv: A" and the tooltip lists both.
                        List<MaintenanceWindow> siteWindows = allWindows
                            .Where(window =>
                                string.Equals(window.SiteUrl, site.Url, StringComparison.OrdinalIgnoreCase)
                                && window.EndsAt > now)
                            .OrderBy(window => window.StartsAt)
                            .ToList();

                        MaintenanceWindow? activeWindow = siteWindows.FirstOrDefault(window =>
                            window.StartsAt <= now && window.EndsAt > now);

                        MaintenanceWindow? nextWindow = siteWindows.FirstOrDefault(window =>
                            window.StartsAt > now);

                        // An active window takes precedence over the next planned one for the
                        // short text, but the tooltip below lists every window that has not ended
                        // yet.
                        MaintenanceWindow? displayedWindow = activeWindow ?? nextWindow;

                        site.IsInMaintenance = activeWindow != null;
                        site.MaintenanceTitle = activeWindow?.Title;

                        site.HasScheduledMaintenance = displayedWindow != null;

                        if (displayedWindow == null)
                        {
                            site.MaintenanceScheduleText = "–";
                            site.MaintenanceScheduleTooltip = "Keine aktive oder geplante Wartung.";
                        }
                        else
                        {
                            string prefix = activeWindow != null
                                ? "Aktiv"
                                : "Geplant";

                            // A window that starts and ends on the same day shows the end as a
                            // time only, for example "05.03.2025 09:00 – 11:00"; otherwise both
                            // dates are printed.
                            string displayedRange = displayedWindow.StartsAt.Date == displayedWindow.EndsAt.Date
                                ? $"{displayedWindow.StartsAt:dd.MM.yyyy HH:mm} – {displayedWindow.EndsAt:HH:mm}"
                                : $"{displayedWindow.StartsAt:dd.MM.yyyy HH:mm} – {displayedWindow.EndsAt:dd.MM.yyyy HH:mm}";

                            site.MaintenanceScheduleText =
                                prefix + ": " + displayedWindow.Title
                                + Environment.NewLine
                                + displayedRange;

                            site.MaintenanceScheduleTooltip = string.Join(
                                Environment.NewLine + Environment.NewLine,
                                siteWindows.Select(window =>
                                {
                                    string kind = window.StartsAt <= now && window.EndsAt > now
                                        ? "Aktiv"
                                        : "Geplant";

                                    return kind + ": " + window.Title
                                        + Environment.NewLine
                                        + $"{window.StartsAt:dd.MM.yyyy HH:mm}"
                                        + $" – {window.EndsAt:dd.MM.yyyy HH:mm}";
                                }));
                        }
                    }

                    RefreshSitesGrid();
                    RefreshDashboardSummary();
                }
                catch (Exception)
                {
                    // Any failure leaves every site's maintenance fields as they were; the finally
                    // block still clears the flag, so the next tick tries again.
                    return;
                }
            }
            finally
            {
                _maintenanceRefreshInProgress = false;
            }
        }

        /// <summary>
        /// Counts all up and down checks from the selected range's start and shows them as a
        /// percentage and a ring chart; with no selected range the start is null and the database
        /// call gets no lower bound.
        /// </summary>
        private void RefreshOverallStatusChart()
        {
            TimeRangeOption? range = TimeRangeComboBox.SelectedItem as TimeRangeOption;
            DateTime? utc = range == null ? null : GetStartDateUtc(range);

            var stats = _db.GetOverallUptimeStats(utc);
            OverallUpChecks = stats.UpChecks;
            OverallDownChecks = stats.DownChecks;
            int totalChecks = stats.UpChecks + stats.DownChecks;

            // Example: 95 up and 5 down checks give 95 * 100 / 100 = 95.00, formatted with the
            // current culture's decimal separator.
            OverallUptimeText = totalChecks == 0
                ? "Noch keine Checks"
                : $"{stats.UpChecks * 100d / totalChecks:F2}% UP";
            OverallUptimeTextBlock.Text = OverallUptimeText;

            OverallStatusSeries.Clear();

            if (totalChecks == 0)
                return;

            // A slice is only added for a nonzero count, so a site set that was never down shows a
            // single full UP ring instead of an empty DOWN slice.
            if (stats.UpChecks > 0)
            {
                OverallStatusSeries.Add(new PieSeries<int>
                {
                    Name = "UP",
                    Values = new[] { stats.UpChecks },
                    MaxRadialColumnWidth = 28,
                    InnerRadius = 55,
                    DataLabelsSize = 14,
                    DataLabelsPosition = PolarLabelsPosition.ChartCenter,
                    DataLabelsFormatter = point => $"{point.Context.Series.Name}: {point.Coordinate.PrimaryValue}",
                    Fill = new SolidColorPaint(new SKColor(46, 204, 113))
                });
            }

            if (stats.DownChecks > 0)
            {
                OverallStatusSeries.Add(new PieSeries<int>
                {
                    Name = "DOWN",
                    Values = new[] { stats.DownChecks },
                    MaxRadialColumnWidth = 28,
                    InnerRadius = 55,
                    DataLabelsSize = 14,
                    DataLabelsPosition = PolarLabelsPosition.ChartCenter,
                    DataLabelsFormatter = point => $"{point.Context.Series.Name}: {point.Coordinate.PrimaryValue}",
                    Fill = new SolidColorPaint(new SKColor(231, 76, 60))
                });
            }
        }

        /// <summary>
        /// Attaches FilterSite to the default view of Sites, so every binding to that default view
        /// is filtered, not just the grid.
        /// </summary>
        private void SetupSiteFiltering()
        {
            _sitesView = CollectionViewSource.GetDefaultView(Sites);
            _sitesView.Filter = FilterSite;
            SitesDataGrid.ItemsSource = _sitesView;

            // The status combo is checked for null before use; index 0 is expected to be the entry
            // that shows all sites, and its SelectionChanged handler refreshes the view that was
            // just assigned.
            if (StatusFilterComboBox != null)
            {
                StatusFilterComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Keeps a site only if it matches the search text in Name or Url (case-insensitive,
        /// ignored when empty) and the status chosen in the combo box, whose item texts are
        /// compared verbatim.
        /// </summary>
        private bool FilterSite(object item)
        {
            if (item is not MonitoredSite site)
            {
                return false;
            }

            string query = SearchTextBox?.Text?.Trim() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(query)
                && !site.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                && !site.Url.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string selectedStatus = (StatusFilterComboBox?.SelectedItem as ComboBoxItem)?.Content?.ToString()
                ?? "Alle Status";

            // Online and Offline exclude sites being checked, confirming a failure or in
            // maintenance; unlike RefreshDashboardSummary there is no LastChecked test, so a site
            // never checked yet (IsUp false) is listed under Offline.
            return selectedStatus switch
            {
                "Online" =>
                    site.IsUp
                    && !site.IsChecking
                    && !site.IsConfirmingFailure
                    && !site.IsInMaintenance,

                "Offline" =>
                    !site.IsUp
                    && !site.IsChecking
                    && !site.IsConfirmingFailure
                    && !site.IsInMaintenance,

                "Prüft gerade" =>
                    site.IsChecking || site.IsConfirmingFailure,

                "Wartung" =>
                    site.IsInMaintenance || site.HasScheduledMaintenance,

                "SSL-Warnung" =>
                    site.SslWarning,

                _ =>
                    true
            };
        }

        /// <summary>
        /// The view does not refilter by itself when the search text or a site's state changes, so
        /// each such change calls Refresh.
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _sitesView?.Refresh();
        }

        private void StatusFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _sitesView?.Refresh();
        }

        /// <summary>
        /// Shows the 20 most recent incidents, copied into IncidentItem objects for display; on
        /// failure the list is emptied and the error is shown instead of leaving stale entries.
        /// </summary>
        private void LoadRecentIncidents()
        {
            try
            {
                var incidents = _db.GetRecentIncidents(20)
                    .Select(incident => new IncidentItem
                    {
                        Id = incident.Id,
                        SiteName = incident.SiteName,
                        SiteUrl = incident.SiteUrl,
                        StartedAt = incident.StartedAt,
                        EndedAt = incident.EndedAt,
                        DurationSeconds = incident.DurationSeconds,
                        ErrorMessage = incident.ErrorMessage,
                        StatusCode = incident.StatusCode,
                        IsResolved = incident.IsResolved
                    })
                    .ToList();

                RecentIncidentsItemsControl.ItemsSource = incidents;
            }
            catch (Exception ex)
            {
                RecentIncidentsItemsControl.ItemsSource = new List<IncidentItem>();
                MessageBox.Show(
                    "Die Ausfallhistorie konnte nicht geladen werden.\n\n" + ex.Message,
                    "Fehler",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OpenMaintenanceHistory_Click(object sender, RoutedEventArgs e)
        {
            MaintenanceHistoryWindow dialog = new()
            {
                Owner = this
            };

            dialog.ShowDialog();

            // The dialog may have changed maintenance windows, so they are reloaded once it
            // closes; the task is not awaited, and this call returns at once if a refresh is
            // already running.
            _ = RefreshMaintenanceStatusAsync();
        }

        private void RefreshIncidents_Click(object sender, RoutedEventArgs e)
        {
            LoadRecentIncidents();
        }

        /// <summary>
        /// Without a tray service the window closes normally. With one, ShouldMinimizeToTray
        /// decides between cancelling the close and hiding the window, or disposing the tray
        /// service and letting the close go ahead to OnClosed.
        /// </summary>
        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (TrayService == null)
                return;

            // X = GUI nur in den Tray schicken, Überwachung läuft weiter.
            if (TrayService.ShouldMinimizeToTray())
            {
                e.Cancel = true;
                Hide();
            }
            else
            {
                TrayService.Dispose();
            }
        }

        /// <summary>
        /// Restoring the window from any state other than Minimized puts it back into the taskbar.
        /// </summary>
        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            // Minimieren = Fenster verstecken und aus der Taskleiste nehmen.
            if (WindowState == WindowState.Minimized)
            {
                Hide();
                ShowInTaskbar = false;
            }
            else
            {
                ShowInTaskbar = true;
            }
        }

        /// <summary>
        /// The dialog result is ignored: incidents, statistics, grid and summary are reloaded after
        /// any close of the settings dialog.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SettingsWindow();
            dialog.Owner = this;
            dialog.ShowDialog();
            LoadRecentIncidents();
            RefreshStatisticsPanel();
            RefreshSitesGrid();
            RefreshDashboardSummary();
        }

        private void StartAllTimers()
        {
            foreach (var site in Sites)
                StartTimerForSite(site);
        }

        /// <summary>
        /// Replaces the site's timer: disposing the old one first prevents two timers checking the
        /// same site. The interval is at least one minute, so a stored 0 or negative value becomes
        /// 1.
        /// </summary>
        private void StartTimerForSite(MonitoredSite site)
        {
            site.CheckTimer?.Dispose();

            int intervalMinutes = Math.Max(1, site.CheckIntervalMinutes);

            // The callback is an async lambda, so its check runs on a thread-pool thread; storing
            // the timer on the site keeps a reference to it, and overlapping ticks are dropped by
            // the guard in CheckSiteAsync.
            site.CheckTimer = new System.Threading.Timer(
                async _ => await CheckSiteAsync(site),
                null,
                TimeSpan.Zero,
                TimeSpan.FromMinutes(intervalMinutes));
        }

        private void AddSite_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddSiteDialog { Owner = this };

            if (dialog.ShowDialog() != true)
                return;

            bool alreadyExists = Sites.Any(site =>
                string.Equals(site.Url, dialog.SiteUrl, StringComparison.OrdinalIgnoreCase));

            if (alreadyExists)
            {
                MessageBox.Show(
                    "Diese URL wird bereits überwacht.",
                    "Website bereits vorhanden",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // A new site starts down and unchecked; its timer fires at once and the first result
            // decides its status, raising a down alert only if that first result is down.
            var site = new MonitoredSite
            {
                Name = dialog.SiteName,
                Url = dialog.SiteUrl,
                CheckIntervalMinutes = dialog.CheckIntervalMinutes,
                RetryCount = dialog.RetryCount,
                RetryDelaySeconds = dialog.RetryDelaySeconds,
                RequestTimeoutSeconds = dialog.RequestTimeoutSeconds,
                MustContain = dialog.MustContain,
                MustNotContain = dialog.MustNotContain,
                ExpectedStatusCode = dialog.ExpectedStatusCode,
                SslWarningEnabled = dialog.SslWarningEnabled,
                SslWarningDays = dialog.SslWarningDays,
                IsActive = true,
                IsUp = false,
                IsConfirmingFailure = false,
                IsChecking = false
            };

            Sites.Add(site);
            StartTimerForSite(site);
            // Sites are persisted right after the change, so an added site survives a crash before
            // the window is closed.
            _config.SaveSites(Sites.ToList());

            RefreshSitesGrid();
            RefreshDashboardSummary();
        }

        /// <summary>
        /// Applies the dialog's values to the selected site in place, restarting its timer and
        /// clearing its runtime state when the URL changes.
        /// </summary>
        private void EditSite_Click(object sender, RoutedEventArgs e)
        {
            if (SitesDataGrid.SelectedItem is not MonitoredSite site)
            {
                MessageBox.Show(
                    "Bitte wähle zuerst eine Website aus.",
                    "Keine Website ausgewählt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var dialog = new AddSiteDialog(site) { Owner = this };

            if (dialog.ShowDialog() != true)
                return;

            // As in AddSite_Click, no second site may take a URL that is already monitored.
            if (Sites.Any(other => !ReferenceEquals(other, site)
                && string.Equals(other.Url, dialog.SiteUrl, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(
                    "Diese URL wird bereits überwacht.",
                    "Website bereits vorhanden",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            string oldUrl = site.Url;

            // Further ticks are stopped while the fields change; a check already in flight can
            // still finish with the old settings.
            site.CheckTimer?.Dispose();
            site.CheckTimer = null;

            site.Name = dialog.SiteName;
            site.Url = dialog.SiteUrl;
            site.CheckIntervalMinutes = dialog.CheckIntervalMinutes;
            site.RetryCount = dialog.RetryCount;
            site.RetryDelaySeconds = dialog.RetryDelaySeconds;
            site.RequestTimeoutSeconds = dialog.RequestTimeoutSeconds;
            site.MustContain = dialog.MustContain;
            site.MustNotContain = dialog.MustNotContain;
            site.ExpectedStatusCode = dialog.ExpectedStatusCode;
            site.SslWarningEnabled = dialog.SslWarningEnabled;
            site.SslWarningDays = dialog.SslWarningDays;

            bool urlChanged = !string.Equals(
                oldUrl,
                site.Url,
                StringComparison.OrdinalIgnoreCase);

            // Check logs are stored under the URL, so after a URL change the statistics show the
            // new URL's history and the old status entry is dropped, which makes the next result
            // count as a first result.
            if (urlChanged)
            {
                site.LastChecked = null;
                site.IsUp = false;
                site.ResponseTimeMs = 0;
                site.StatusCode = null;
                site.IsConfirmingFailure = false;
                site.IsChecking = false;
                site.SslDaysRemaining = null;
                site.SslExpiresAt = null;
                site.SslWarning = false;

                _previousStatus.Remove(oldUrl);
            }

            // The timer restarts with a zero due time, so the edited site is checked immediately
            // with the new settings.
            StartTimerForSite(site);
            _config.SaveSites(Sites.ToList());

            RefreshSitesGrid();
            RefreshDashboardSummary();
            RefreshStatisticsPanel();
        }

        /// <summary>
        /// Asks for confirmation, then stops the site's timer, forgets its last status and saves
        /// the reduced list; its stored check history is left in the database.
        /// </summary>
        private void RemoveSite_Click(object sender, RoutedEventArgs e)
        {
            if (SitesDataGrid.SelectedItem is not MonitoredSite site)
            {
                MessageBox.Show(
                    "Bitte wähle zuerst eine Website aus.",
                    "Keine Website ausgewählt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var result = MessageBox.Show(
                $"Möchtest du „{site.Name}“ wirklich aus der Überwachung entfernen?",
                "Website entfernen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            site.CheckTimer?.Dispose();
            site.CheckTimer = null;

            _previousStatus.Remove(site.Url);
            Sites.Remove(site);
            _config.SaveSites(Sites.ToList());

            RefreshSitesGrid();
            RefreshDashboardSummary();
            RefreshStatisticsPanel();
        }

        /// <summary>
        /// Manual check of the selected site; it does nothing if that site is already being checked
        /// or inactive, because CheckSiteAsync's guard returns early.
        /// </summary>
        private async void CheckSelected_Click(object sender, RoutedEventArgs e)
        {
            if (SitesDataGrid.SelectedItem is not MonitoredSite site)
            {
                MessageBox.Show(
                    "Bitte wähle zuerst einen Monitor aus.",
                    "Kein Monitor ausgewählt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            await CheckSiteAsync(site);
        }

        private async void PlanMaintenance_Click(object sender, RoutedEventArgs e)
        {
            if (SitesDataGrid.SelectedItem is not MonitoredSite site)
            {
                MessageBox.Show(this, "Bitte wähle zuerst einen Monitor aus.", "Kein Monitor ausgewählt",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                MaintenanceWindowDialog dlg = new(site) { Owner = this };
                if (dlg.ShowDialog() != true)
                {
                    return;
                }

                // The values are copied into locals so the background task reads no dialog or site
                // properties off the UI thread.
                string siteUrl = site.Url;
                string siteName = site.Name;
                string title = dlg.TitleText;
                DateTime startsAt = dlg.StartsAt;
                DateTime endsAt = dlg.EndsAt;

                await Task.Run(() => _db.CreateMaintenanceWindow(siteUrl, siteName, title, startsAt, endsAt));

                // Awaited so the grid already shows the new window when the confirmation message
                // appears, unless a refresh already running makes this call return early.
                await RefreshMaintenanceStatusAsync();

                MessageBox.Show(this, "Das Wartungsfenster wurde gespeichert.", "Wartung geplant",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The whole exception, including its stack trace, is shown rather than only its
                // message.
                MessageBox.Show(this, "Fehler beim Planen der Wartung:\n\n" + ex,
                    "Wartung konnte nicht gespeichert werden", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The first maintenance refresh completes before polling begins, so the first tick comes
        /// about five seconds after that refresh.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await RefreshMaintenanceStatusAsync();
            _maintenanceRefreshTimer.Start();
        }

        private async void MaintenanceRefreshTimer_Tick(object? sender, EventArgs e)
        {
            await RefreshMaintenanceStatusAsync();
        }

        /// <summary>
        /// Inactive sites are skipped; the checks of the active sites run concurrently and each
        /// still passes its own overlap guard.
        /// </summary>
        private async void CheckAll_Click(object sender, RoutedEventArgs e)
        {
            await Task.WhenAll(Sites
                .Where(site => site.IsActive)
                .Select(CheckSiteAsync)
                .ToList());
        }

        /// <summary>
        /// Runs on the dispatcher when triggered by a button, but on a thread-pool thread when
        /// triggered by the site's System.Threading.Timer. The maintenance refresh and every UI and
        /// site-state change after the network call therefore go through Dispatcher.InvokeAsync.
        /// </summary>
        private async Task CheckSiteAsync(MonitoredSite site)
        {
            // IsChecking is the only overlap guard: a timer tick that arrives while a check is
            // still running is dropped, not queued. The test and the set run together under the
            // site's lock, before the refresh, so only one caller gets past it.
            lock (site)
            {
                if (site.IsChecking || !site.IsActive)
                    return;

                site.IsChecking = true;
            }

            // Maintenance status is refreshed on the UI thread before the check so that the
            // site.IsInMaintenance passed to ApplyConfirmedResultAsync reflects the current
            // windows. If a refresh is already running, this returns at once and the previous
            // value is used.
            await Dispatcher.InvokeAsync(RefreshMaintenanceStatusAsync).Task.Unwrap();

            // Set once ApplyConfirmedResultAsync has finished, so a failure in the later SSL and
            // maintenance update does not record a second, DOWN result for the same check.
            bool resultApplied = false;

            try
            {
                MonitorResult result = await _monitor.CheckSiteWithAlertsAsync(site);
                // The maintenance flag passed here is the value set by the refresh above; it
                // decides only whether alerts are suppressed, since the result is saved in any
                // case.
                await ApplyConfirmedResultAsync(site, result.IsUp, result.ResponseTimeMs, result.StatusCode, site.IsInMaintenance);
                resultApplied = true;

                await Dispatcher.InvokeAsync(() =>
                {
                    site.SslDaysRemaining = result.SslDaysRemaining;
                    site.SslExpiresAt = result.SslExpiresAt;
                    site.SslWarning = result.SslWarning;

                    // The active window is read again from the database after the check, so a
                    // window that began while the request was running shows up without waiting for
                    // the next poll.
                    MaintenanceWindow? activeMaintenance = _db.GetActiveMaintenanceWindow(site.Url);
                    site.IsInMaintenance = activeMaintenance != null;
                    site.MaintenanceTitle = activeMaintenance?.Title;

                    RefreshSitesGrid();
                });
            }
            catch (Exception)
            {
                // An exception before the result was applied is recorded as a DOWN result with 0 ms
                // and no status code; during maintenance its down alert is suppressed as well.
                if (!resultApplied)
                    await ApplyConfirmedResultAsync(site, false, 0, null, site.IsInMaintenance);
            }
            finally
            {
                // Runs on every path, including an early failure, so IsChecking is always cleared
                // and the next tick or button press can check the site again.
                await Dispatcher.InvokeAsync(() =>
                {
                    site.IsConfirmingFailure = false;
                    site.IsChecking = false;
                    RefreshSitesGrid();
                    RefreshDashboardSummary();
                });
            }
        }

        /// <summary>
        /// On the dispatcher, records a final result on the site, saves it as a check, raises at
        /// most one alert and refreshes the dependent views. Alert rules: first result down gives a
        /// down alert, first result up none, up to down a down alert, down to up an up alert, and
        /// an unchanged status none.
        /// </summary>
        private async Task ApplyConfirmedResultAsync(
            MonitoredSite site,
            bool isUp,
            int responseTimeMs,
            int? statusCode,
            bool isInMaintenance = false)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                // The previous status is read before the new one is stored at the end, which is
                // what makes the transition test below possible.
                bool wasKnown = _previousStatus.TryGetValue(site.Url, out bool previousUp);

                site.LastChecked = DateTime.Now;
                site.IsUp = isUp;
                site.ResponseTimeMs = responseTimeMs;
                site.StatusCode = statusCode;
                site.IsConfirmingFailure = false;

                // The check is saved even during maintenance, so uptime statistics include checks
                // made inside maintenance windows.
                _db.SaveCheck(
                    site.Url,
                    isUp,
                    responseTimeMs,
                    statusCode);

                // Während einer Wartung oder bei abgeschalteten Windows-Benachrichtigungen:
                // Ausfall/Statuswechsel-Alerts komplett unterdrücken.
                bool alertsSuppressed = isInMaintenance || !SettingsService.Load().EnableWindowsNotifications;

                if (!alertsSuppressed)
                {
                    if (!wasKnown)
                    {
                        if (!isUp)
                        {
                            _notification.ShowDownAlert(
                                site.Name,
                                site.Url,
                                statusCode);
                        }
                    }
                    else if (previousUp && !isUp)
                    {
                        _notification.ShowDownAlert(
                            site.Name,
                            site.Url,
                            statusCode);
                    }
                    else if (!previousUp && isUp)
                    {
                        _notification.ShowUpAlert(
                            site.Name,
                            site.Url);
                    }
                }

                // The status is updated even when alerts are suppressed. Example: a site goes down
                // during maintenance and is still down when the window ends; the next result is
                // down after down, so no down alert is raised.
                _previousStatus[site.Url] = isUp;

                RefreshSitesGrid();
                RefreshDashboardSummary();
                RefreshOverallStatusChart();

                // The statistics panel queries the database, so it is only reloaded when the
                // checked site is the selected one.
                if (SitesDataGrid.SelectedItem is MonitoredSite selectedSite &&
                    ReferenceEquals(selectedSite, site))
                {
                    RefreshStatisticsPanel();
                }
            });
        }

        /// <summary>
        /// Updates the five dashboard counters from the in-memory site state; no database call is
        /// made.
        /// </summary>
        private void RefreshDashboardSummary()
        {
            int totalMonitors = Sites.Count;

            // Never-checked, checking, confirming and maintenance sites are counted neither online
            // nor offline, so online plus offline can be less than the total.
            int onlineMonitors = Sites.Count(site =>
                site.LastChecked.HasValue
                && site.IsUp
                && !site.IsChecking
                && !site.IsConfirmingFailure
                && !site.IsInMaintenance);

            int offlineMonitors = Sites.Count(site =>
                site.LastChecked.HasValue
                && !site.IsUp
                && !site.IsChecking
                && !site.IsConfirmingFailure
                && !site.IsInMaintenance);

            int sslWarnings = Sites.Count(site => site.SslWarning);

            // Only up sites outside maintenance with a positive time feed the average. Example:
            // 120, 80 and 101 ms average 100.33, shown as "100 ms"; Math.Round uses banker's
            // rounding, so 100.5 also becomes 100.
            var validResponseTimes = Sites
                .Where(site => site.LastChecked.HasValue && site.IsUp && !site.IsInMaintenance && site.ResponseTimeMs > 0)
                .Select(site => site.ResponseTimeMs)
                .ToList();

            int averageResponseTimeMs = validResponseTimes.Count > 0
                ? (int)Math.Round(validResponseTimes.Average())
                : 0;

            TotalMonitorsText.Text = totalMonitors.ToString();
            OnlineMonitorsText.Text = onlineMonitors.ToString();
            OfflineMonitorsText.Text = offlineMonitors.ToString();
            SslWarningsText.Text = sslWarnings.ToString();
            // An average of 0, which includes the case of no qualifying sites, is shown as a dash.
            AverageResponseText.Text = averageResponseTimeMs > 0
                ? $"{averageResponseTimeMs} ms"
                : "– ms";
        }

        private void SitesDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshStatisticsPanel();
        }

        /// <summary>
        /// The time range affects both the selected site's statistics and the overall chart, so
        /// both are reloaded.
        /// </summary>
        private void TimeRangeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshStatisticsPanel();
            RefreshOverallStatusChart();
        }

        /// <summary>
        /// Fills the statistics panel for the selected site and range: uptime totals, a per-day
        /// list, the status history and the response time chart. Without a selection everything is
        /// reset; without a range the previous contents stay.
        /// </summary>
        private void RefreshStatisticsPanel()
        {
            if (SitesDataGrid.SelectedItem is not MonitoredSite site)
            {
                StatsNameText.Text = "Wähle einen Monitor aus";
                StatsUptimeText.Text = "Uptime: –";
                StatsChecksText.Text = "Checks: –";
                DailyUptimeList.Items.Clear();
                StatusHistoryItemsControl.ItemsSource = null;
                ResponseTimeSeries.Clear();
                ResponseTimeXAxes[0].Labels = Array.Empty<string>();
                return;
            }

            // No range selected leaves whatever the panel showed before, since nothing can be
            // queried without a start date.
            if (TimeRangeComboBox.SelectedItem is not TimeRangeOption range)
                return;

            try
            {
                DateTime? startDateUtc = GetStartDateUtc(range);
                var stats = _db.GetUptimeStats(site.Url, startDateUtc);
                var dailyUptime = _db.GetDailyUptime(site.Url, startDateUtc);

                StatsNameText.Text = site.Name;
                StatsUptimeText.Text = $"{stats.UptimePercent:F2}% Uptime";
                StatsChecksText.Text = $"{stats.TotalChecks} Checks · {stats.UpChecks} UP";

                DailyUptimeList.Items.Clear();

                if (dailyUptime.Count == 0)
                {
                    DailyUptimeList.Items.Add("Für diesen Zeitraum gibt es noch keine Checks.");
                }
                else
                {
                    foreach (var day in dailyUptime)
                    {
                        DailyUptimeList.Items.Add($"{day.Date:dd.MM.yyyy}   {day.UptimePercent:F2}%");
                    }
                }

                LoadStatusHistory(site);
                LoadResponseTimeChart(site);
            }
            catch (Exception ex)
            {
                // On failure the message goes into the checks line; the response time chart is not
                // cleared here, so it may still show the previous data.
                StatsUptimeText.Text = "Uptime: Fehler";
                StatsChecksText.Text = ex.Message;
                DailyUptimeList.Items.Clear();
                StatusHistoryItemsControl.ItemsSource = null;
            }
        }

        /// <summary>
        /// Loads up to StatusHistoryCount recent checks and sorts them by time, so the strip reads
        /// oldest to newest whatever order the database returns.
        /// </summary>
        private void LoadStatusHistory(MonitoredSite site)
        {
            var history = _db.GetLastChecks(site.Url, StatusHistoryCount)
                .OrderBy(log => log.CheckedAt)
                .Select(log => new StatusHistoryItem
                {
                    CheckedAt = log.CheckedAt,
                    IsUp = log.IsUp,
                    ResponseTimeMs = log.ResponseTimeMs,
                    StatusCode = log.StatusCode
                })
                .ToList();

            StatusHistoryItemsControl.ItemsSource = history;
        }

        /// <summary>
        /// Plots up to the last 40 checks against their position rather than their time, labeling
        /// each position with its HH:mm check time.
        /// </summary>
        private void LoadResponseTimeChart(MonitoredSite site)
        {
            var logs = _db.GetLastChecks(site.Url, 40)
                .OrderBy(log => log.CheckedAt)
                .ToList();

            ResponseTimeSeries.Clear();

            if (logs.Count == 0)
            {
                ResponseTimeXAxes[0].Labels = Array.Empty<string>();
                return;
            }

            var responsePoints = new List<ObservablePoint>();
            var labels = new List<string>();

            foreach (var log in logs)
            {
                if (log.IsUp && log.ResponseTimeMs > 0)
                {
                    // The X value is the point's index, so points sit evenly spaced even when
                    // checks were irregular; the label at the same index carries the real time.
                    responsePoints.Add(new ObservablePoint(responsePoints.Count, log.ResponseTimeMs));
                }
                else
                {
                    // Down-Checks erzeugen eine Lücke statt 0 ms.
                    responsePoints.Add(new ObservablePoint(responsePoints.Count, null));
                }

                labels.Add(log.CheckedAt.ToString("HH:mm"));
            }

            // Labels are set on the existing axis object, as the binding only knows this instance;
            // they line up with the points because both lists grow once per log.
            ResponseTimeXAxes[0].Labels = labels;

            ResponseTimeSeries.Add(new LineSeries<ObservablePoint>
            {
                Name = "Antwortzeit",
                Values = responsePoints,
                Stroke = new SolidColorPaint(SKColor.Parse("#1DA1F2"))
                {
                    StrokeThickness = 3
                },
                Fill = new SolidColorPaint(new SKColor(29, 161, 242, 35)),
                GeometryFill = new SolidColorPaint(SKColor.Parse("#3AAEF5")),
                GeometryStroke = new SolidColorPaint(SKColor.Parse("#0B1220"))
                {
                    StrokeThickness = 2
                },
                GeometrySize = 7,
                LineSmoothness = 0.35,
                EnableNullSplitting = true
            });
        }

        /// <summary>
        /// Turns a range into a UTC lower bound or null for no bound. "Heute" is local midnight
        /// converted to UTC: at UTC+2 that is 22:00 UTC of the previous day. Days gives a rolling
        /// window, so 1 means the last 24 hours from now, not since midnight.
        /// </summary>
        private static DateTime? GetStartDateUtc(TimeRangeOption range)
        {
            if (range.IsToday)
                return DateTime.Today.ToUniversalTime();

            if (range.Days.HasValue)
                return DateTime.UtcNow.AddDays(-range.Days.Value);

            return null;
        }

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            if (SitesDataGrid.SelectedItem is not MonitoredSite site)
            {
                MessageBox.Show(
                    "Bitte wähle zuerst einen Monitor aus.",
                    "Kein Monitor ausgewählt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            if (TimeRangeComboBox.SelectedItem is not TimeRangeOption range)
            {
                MessageBox.Show(
                    "Bitte wähle zuerst einen Zeitraum aus.",
                    "Zeitraum fehlt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // Builds the suggested file name from the site and range names. Example: site
            // "My/Site" and range "Letzte 7 Tage" give "My_Site_Uptime_Letzte_7_Tage.csv".
            string safeSiteName = MakeSafeFileName(site.Name);

            var dialog = new SaveFileDialog
            {
                Title = "Uptime-Historie exportieren",
                Filter = "CSV-Datei (*.csv)|*.csv|Alle Dateien (*.*)|*.*",
                DefaultExt = ".csv",
                AddExtension = true,
                FileName = safeSiteName + "_Uptime_" + range.Name.Replace(" ", "_") + ".csv"
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                // The start date is computed after the dialog closes, so a rolling range ends at
                // the moment of export.
                DateTime? startDateUtc = GetStartDateUtc(range);
                ExportCsv(site.Url, dialog.FileName, startDateUtc);

                MessageBox.Show(
                    "CSV-Export erfolgreich erstellt.\n\n" + dialog.FileName,
                    "Export abgeschlossen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Der CSV-Export ist fehlgeschlagen.\n\n" + ex.Message,
                    "Export-Fehler",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes one semicolon-separated line per check with date, time, UP/DOWN, response time,
        /// HTTP status (empty when null) and URL. Only the URL is escaped, since the other fields
        /// are dates, numbers or fixed words without separators.
        /// </summary>
        private void ExportCsv(string url, string filePath, DateTime? fromUtc)
        {
            var rows = _db.GetChecksForExport(url, fromUtc);

            var builder = new StringBuilder();
            builder.AppendLine("Datum;Uhrzeit;Status;Antwortzeit (ms);HTTP-Status;URL");

            foreach (var row in rows)
            {
                string status = row.IsUp ? "UP" : "DOWN";
                string statusCode = row.StatusCode?.ToString() ?? string.Empty;
                string siteUrl = EscapeCsvValue(row.Url);

                builder.AppendLine(
                    $"{row.CheckedAt:dd.MM.yyyy};{row.CheckedAt:HH:mm:ss};" +
                    $"{status};{row.ResponseTimeMs};{statusCode};{siteUrl}");
            }

            // UTF8Encoding(true) writes a byte order mark at the start of the file; any existing
            // file at the path is overwritten.
            File.WriteAllText(filePath, builder.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Quotes a value only when it holds a semicolon, quote or line break, doubling inner
        /// quotes. Example: a;b"c becomes "a;b""c". Null or empty gives an empty field.
        /// </summary>
        private static string EscapeCsvValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            bool mustBeQuoted = value.Contains(';') ||
                                value.Contains('"') ||
                                value.Contains('\r') ||
                                value.Contains('\n');

            if (!mustBeQuoted)
                return value;

            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Replaces every character Windows forbids in file names with an underscore. Only a name
        /// that is empty or whitespace falls back to "Website"; a name made only of forbidden
        /// characters becomes underscores, for example "///" gives "___".
        /// </summary>
        private static string MakeSafeFileName(string fileName)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();

            foreach (char character in invalidChars)
                fileName = fileName.Replace(character, '_');

            return string.IsNullOrWhiteSpace(fileName)
                ? "Website"
                : fileName;
        }

        /// <summary>
        /// Persists only the site list; the message confirms that write and nothing else.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            _config.SaveSites(Sites.ToList());

            MessageBox.Show(
                "Die Einstellungen wurden gespeichert.",
                "Gespeichert",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void TestNotification_Click(object sender, RoutedEventArgs e)
        {
            _notification.ShowTestNotification();
        }

        /// <summary>
        /// Called both from the UI thread and from the thread pool, so off-thread calls are re-run
        /// synchronously on the dispatcher before the view is refreshed.
        /// </summary>
        private void RefreshSitesGrid()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(RefreshSitesGrid);
                return;
            }

            _sitesView?.Refresh();
        }

        /// <summary>
        /// Scrolls by 0.35 of the wheel delta, so one notch of 120 moves 42 units, clamped to the
        /// range from 0 to ScrollableHeight; the event is marked handled so the default scroll does
        /// not also apply.
        /// </summary>
        private void MainContentScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer scrollViewer)
                return;

            double newOffset = scrollViewer.VerticalOffset - e.Delta * 0.35;

            newOffset = Math.Max(
                0,
                Math.Min(
                    scrollViewer.ScrollableHeight,
                    newOffset));

            scrollViewer.ScrollToVerticalOffset(newOffset);
            e.Handled = true;
        }

        /// <summary>
        /// Stops a nested control from consuming the wheel: the original event is marked handled
        /// and a new PreviewMouseWheel with the same delta is raised on the main scroll viewer,
        /// which scrolls the page instead.
        /// </summary>
        private void ChildControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (MainContentScrollViewer == null)
                return;

            e.Handled = true;

            var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = PreviewMouseWheelEvent,
                Source = MainContentScrollViewer
            };

            MainContentScrollViewer.RaiseEvent(eventArg);
        }

        /// <summary>
        /// Lets the history list scroll itself until it reaches its edge in the wheel's direction,
        /// then hands the wheel to the page. A delta of 0 counts as neither direction and is always
        /// handed on.
        /// </summary>
        private void StatusHistoryScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer scrollViewer)
                return;

            bool scrollingUp = e.Delta > 0;
            bool scrollingDown = e.Delta < 0;

            bool atTop = scrollViewer.VerticalOffset <= 0;
            bool atBottom = scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight;

            if ((scrollingUp && !atTop) || (scrollingDown && !atBottom))
                return;

            ChildControl_PreviewMouseWheel(sender, e);
        }

        /// <summary>
        /// Stops the maintenance poll and every site timer before saving, so no new tick starts
        /// while the sites are written, then shuts down the application after the window has
        /// closed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _maintenanceRefreshTimer.Stop();

            foreach (var site in Sites)
            {
                site.CheckTimer?.Dispose();
                site.CheckTimer = null;
            }

            _config.SaveSites(Sites.ToList());
            base.OnClosed(e);
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Sizes the window to at most 1280x800 inside the work area with a 48-unit margin and
        /// centers it. Example on a 1366x728 work area: available 1318x680, so Width 1280, Height
        /// 680, Left 43 and Top 24.
        /// </summary>
        private void AdjustStartupWindowSize()
        {
            var workArea = SystemParameters.WorkArea;

            double availableWidth = Math.Max(1, workArea.Width - 48);
            double availableHeight = Math.Max(1, workArea.Height - 48);

            // The minimum size is capped by the available area too, so on small screens MinWidth
            // and MinHeight never exceed the size set below.
            MinWidth = Math.Min(900, availableWidth);
            MinHeight = Math.Min(550, availableHeight);

            Width = Math.Min(1280, availableWidth);
            Height = Math.Min(800, availableHeight);

            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = workArea.Left + (workArea.Width - Width) / 2;
            Top = workArea.Top + (workArea.Height - Height) / 2;
        }
    }
}
