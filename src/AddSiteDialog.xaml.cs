/*
 * Dialog for adding or editing a monitored site. The parameterless constructor prefills the check
 * values from SettingsService, and the MonitoredSite constructor copies an existing site into the
 * fields. Ok_Click validates the fields top to bottom. It stops at the first bad one with a
 * warning and puts focus on that box, and it sets DialogResult to true only when every check
 * passes; Cancel sets it to false. Callers then read the public properties, which parse the box
 * text again and fall back to fixed defaults where parsing fails.
 */
using System;
using System.Windows;

namespace UptimeMonitor;

public partial class AddSiteDialog : Window
{
    public string SiteName => NameTextBox.Text.Trim();
    public string SiteUrl => UrlTextBox.Text.Trim();

    public string MustContain => MustContainBox.Text.Trim();
    public string MustNotContain => MustNotContainBox.Text.Trim();

    /// <summary>
    /// Returns null when the box is empty or not a number. The range is not checked here, because
    /// Ok_Click accepts only a blank box or a value from 100 to 599.
    /// </summary>
    public int? ExpectedStatusCode
    {
        get
        {
            if (int.TryParse(ExpectedStatusCodeBox.Text.Trim(), out var value))
                return value;

            return null;
        }
    }

    public bool SslWarningEnabled => SslWarningCheck.IsChecked == true;

    /// <summary>
    /// Falls back to 30 for text that is not a positive number. After a successful Ok_Click the box
    /// holds at least 1, so the fallback does not apply then.
    /// </summary>
    public int SslWarningDays
    {
        get
        {
            if (int.TryParse(SslWarningDaysBox.Text.Trim(), out var value) && value > 0)
                return value;

            return 30;
        }
    }


    /// <summary>
    /// This text is parsed without Trim, but int.TryParse with default styles still accepts leading
    /// and trailing spaces, so " 5 " gives 5. Zero, negative or non-numeric text yields 5.
    /// </summary>
    public int CheckIntervalMinutes
    {
        get
        {
            if (int.TryParse(IntervalTextBox.Text, out var value) && value > 0)
                return value;

            return 5;
        }
    }

    /// <summary>
    /// Falls back to 2, but Ok_Click rejects any count below 1, so a value of 0 cannot come back
    /// through OK.
    /// </summary>
    public int RetryCount
    {
        get
        {
            if (int.TryParse(RetryCountBox.Text, out var value) && value > 0)
                return value;

            return 2;
        }
    }

    /// <summary>
    /// Zero is a valid value here and in Ok_Click; only negative or non-numeric text falls back to
    /// 30.
    /// </summary>
    public int RetryDelaySeconds
    {
        get
        {
            if (int.TryParse(RetryDelayBox.Text, out var value) && value >= 0)
                return value;

            return 30;
        }
    }

    public int RequestTimeoutSeconds
    {
        get
        {
            if (int.TryParse(TimeoutBox.Text, out var value) && value > 0)
                return value;

            return 10;
        }
    }

    /// <summary>
    /// Interval, retries, delay and timeout of a new site come from the settings' "Prüfung"
    /// values; the interval in whole minutes, at least 1.
    /// </summary>
    public AddSiteDialog()
    {
        InitializeComponent();
        Title = "Website hinzufügen";
        var settings = SettingsService.Load();
        // Integer division drops the remainder: 90 seconds gives 1 minute, 150 gives 2, and 30
        // gives 0, which Math.Max raises to 1.
        IntervalTextBox.Text = Math.Max(1, settings.CheckIntervalSeconds / 60).ToString();
        RetryCountBox.Text = settings.RetryCount.ToString();
        RetryDelayBox.Text = settings.RetryDelaySeconds.ToString();
        TimeoutBox.Text = settings.RequestTimeoutSeconds.ToString();
        ExpectedStatusCodeBox.Text = "";
        MustContainBox.Text = "";
        MustNotContainBox.Text = "";
        // New sites start with the SSL expiry warning switched on and a 30-day lead.
        SslWarningCheck.IsChecked = true;
        SslWarningDaysBox.Text = "30";
    }

    public AddSiteDialog(MonitoredSite site)
    {
        InitializeComponent();
        Title = "Website bearbeiten";
        NameTextBox.Text = site.Name;
        UrlTextBox.Text = site.Url;
        IntervalTextBox.Text = site.CheckIntervalMinutes.ToString();
        RetryCountBox.Text = site.RetryCount.ToString();
        RetryDelayBox.Text = site.RetryDelaySeconds.ToString();
        TimeoutBox.Text = site.RequestTimeoutSeconds.ToString();
        // A site without an expected code shows an empty box, so reading ExpectedStatusCode back
        // yields null again.
        ExpectedStatusCodeBox.Text = site.ExpectedStatusCode?.ToString() ?? "";
        MustContainBox.Text = site.MustContain;
        MustNotContainBox.Text = site.MustNotContain;
        SslWarningCheck.IsChecked = site.SslWarningEnabled;
        SslWarningDaysBox.Text = site.SslWarningDays.ToString();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var name = SiteName;
        var url = SiteUrl;

        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show(
                "Bitte gib einen Namen für die Website ein.",
                "Name fehlt",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            NameTextBox.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(url))
        {
            MessageBox.Show(
                "Bitte gib eine URL ein.",
                "URL fehlt",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            UrlTextBox.Focus();
            return;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            MessageBox.Show(
                "Bitte gib eine gültige HTTP- oder HTTPS-URL ein.\n\nBeispiel:\nhttps://example.com",
                "Ungültige URL",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            UrlTextBox.Focus();
            return;
        }

        // These checks repeat the property parsing with stricter bounds, so bad text blocks OK
        // instead of quietly becoming a default.
        if (!int.TryParse(IntervalTextBox.Text, out var interval) || interval < 1)
        {
            MessageBox.Show(
                "Das Prüfintervall muss mindestens 1 Minute sein.",
                "Ungültiges Intervall",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            IntervalTextBox.Focus();
            return;
        }

        if (!int.TryParse(RetryCountBox.Text, out var retryCount) || retryCount < 1)
        {
            MessageBox.Show(
                "Die Anzahl der Wiederholungen muss mindestens 1 sein.",
                "Ungültige Wiederholungen",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            RetryCountBox.Focus();
            return;
        }

        if (!int.TryParse(RetryDelayBox.Text, out var retryDelay) || retryDelay < 0)
        {
            MessageBox.Show(
                "Die Wartezeit zwischen Wiederholungen darf nicht negativ sein.",
                "Ungültige Wartezeit",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            RetryDelayBox.Focus();
            return;
        }

        if (!int.TryParse(TimeoutBox.Text, out var timeout) || timeout < 1)
        {
            MessageBox.Show(
                "Der Timeout muss mindestens 1 Sekunde sein.",
                "Ungültiger Timeout",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            TimeoutBox.Focus();
            return;
        }


        // Blank text skips this check; otherwise "200" passes, while "42", "600" or "abc" are
        // rejected.
        if (!string.IsNullOrWhiteSpace(ExpectedStatusCodeBox.Text))
        {
            if (!int.TryParse(ExpectedStatusCodeBox.Text.Trim(), out var expectedStatus) ||
                expectedStatus < 100 ||
                expectedStatus > 599)
            {
                MessageBox.Show(
                    "Der erwartete HTTP-Statuscode muss zwischen 100 und 599 liegen.",
                    "Ungültiger Statuscode",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                ExpectedStatusCodeBox.Focus();
                return;
            }
        }

        // The day count is checked even when SslWarningCheck is unchecked.
        if (!int.TryParse(SslWarningDaysBox.Text.Trim(), out var sslWarningDays) ||
            sslWarningDays < 1)
        {
            MessageBox.Show(
                "Die SSL-Warnung muss mindestens 1 Tag vor Ablauf erfolgen.",
                "Ungültige SSL-Warnung",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            SslWarningDaysBox.Focus();
            return;
        }

        // Setting DialogResult on a window shown with ShowDialog closes it, and ShowDialog returns
        // this value.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
