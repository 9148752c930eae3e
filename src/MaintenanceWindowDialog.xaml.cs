/*
 * A modal dialog for planning a new maintenance window or editing an existing one; which
 * constructor runs decides the mode. Both constructors fill the site labels, date pickers and time
 * boxes. The save handler then checks the title and turns each date plus HH:mm text into a
 * DateTime. It requires the end to be after the start and, for new windows only, the start to be
 * after now. StartsAt and EndsAt are set only when every check passes, so callers should read them
 * after ShowDialog returns true, while TitleText reads the trimmed box text live.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace UptimeMonitor;

public partial class MaintenanceWindowDialog : Window
{
    private readonly MonitoredSite _site;
    /// <summary>
    /// Null marks the dialog as creating a new window; the save check uses it to decide whether a
    /// start in the past is allowed.
    /// </summary>
    private readonly MaintenanceWindow? _existingWindow;

    /// <summary>
    /// Text für das Wartungsfenster.
    /// </summary>
    public string TitleText => TitleTextBox.Text.Trim();

    /// <summary>
    /// Startzeitpunkt des Wartungsfensters.
    /// </summary>
    public DateTime StartsAt { get; private set; }

    /// <summary>
    /// Endzeitpunkt des Wartungsfensters.
    /// </summary>
    public DateTime EndsAt { get; private set; }

    /// <summary>
    /// Dialog zum Anlegen eines neuen Wartungsfensters.
    /// </summary>
    public MaintenanceWindowDialog(MonitoredSite site)
    {
        InitializeComponent();

        _site = site;
        _existingWindow = null;

        Title = "Wartungsfenster planen";
        DialogTitleText.Text = "Wartungsfenster planen";
        SaveButton.Content = "Wartung planen";

        SiteNameText.Text = site.Name;
        SiteUrlText.Text = site.Url;

        // Takes five minutes from now and truncates to the full hour, or takes the next full hour
        // when that is not after now: at 14:57 that gives 15:00–15:30, and at 14:20 also 15:00.
        var start = DateTime.Now.AddMinutes(5);

        start = new DateTime(
            start.Year,
            start.Month,
            start.Day,
            start.Hour,
            0,
            0);

        if (start <= DateTime.Now)
            start = start.AddHours(1);

        // Because the start is always a full hour, the 30-minute end falls on the same day.
        var end = start.AddMinutes(30);

        StartDatePicker.SelectedDate = start.Date;
        StartTimeTextBox.Text = start.ToString("HH:mm");

        EndDatePicker.SelectedDate = end.Date;
        EndTimeTextBox.Text = end.ToString("HH:mm");

        TitleTextBox.Focus();
    }

    /// <summary>
    /// Dialog zum Bearbeiten eines vorhandenen Wartungsfensters.
    /// </summary>
    public MaintenanceWindowDialog(
        MonitoredSite site,
        MaintenanceWindow maintenanceWindow)
    {
        InitializeComponent();

        _site = site;
        _existingWindow = maintenanceWindow;

        Title = "Wartungsfenster bearbeiten";
        DialogTitleText.Text = "Wartungsfenster bearbeiten";
        SaveButton.Content = "Änderungen speichern";

        SiteNameText.Text = site.Name;
        SiteUrlText.Text = site.Url;

        // Dates and times are split from the stored values; any seconds are not shown, because the
        // time boxes hold only hours and minutes.
        TitleTextBox.Text = maintenanceWindow.Title;

        StartDatePicker.SelectedDate =
            maintenanceWindow.StartsAt.Date;

        StartTimeTextBox.Text =
            maintenanceWindow.StartsAt.ToString("HH:mm");

        EndDatePicker.SelectedDate =
            maintenanceWindow.EndsAt.Date;

        EndTimeTextBox.Text =
            maintenanceWindow.EndsAt.ToString("HH:mm");

        TitleTextBox.Focus();
        // Selecting the whole title lets typing replace it at once.
        TitleTextBox.SelectAll();
    }

    private void SaveButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // TitleText is already trimmed, so a title of only spaces counts as missing.
        if (string.IsNullOrWhiteSpace(TitleText))
        {
            MessageBox.Show(
                "Bitte gib einen Titel oder Grund für die Wartung ein.",
                "Titel fehlt",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            TitleTextBox.Focus();
            return;
        }

        // The helper shows its own message on failure, so this handler just stops.
        if (!TryGetDateTime(
            StartDatePicker,
            StartTimeTextBox.Text,
            "Start",
            out var startsAt))
        {
            return;
        }

        if (!TryGetDateTime(
            EndDatePicker,
            EndTimeTextBox.Text,
            "Ende",
            out var endsAt))
        {
            return;
        }

        // Example: start 22:00 and end 22:00 on the same date fails; equal times are rejected as
        // well as an earlier end.
        if (endsAt <= startsAt)
        {
            MessageBox.Show(
                "Das Ende der Wartung muss nach dem Start liegen.",
                "Ungültiger Zeitraum",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            EndTimeTextBox.Focus();
            return;
        }

        // Bei neuen Wartungsfenstern muss der Startzeitpunkt in der Zukunft liegen.
        // Beim Bearbeiten soll eine Anpassung weiterhin möglich sein.
        if (_existingWindow == null && startsAt <= DateTime.Now)
        {
            MessageBox.Show(
                "Ein neues Wartungsfenster muss in der Zukunft beginnen.",
                "Startzeit liegt in der Vergangenheit",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            StartDatePicker.Focus();
            return;
        }

        // The properties are written only here, after every check has passed.
        StartsAt = startsAt;
        EndsAt = endsAt;

        // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>
    /// Kombiniert Datum und Uhrzeit aus DatePicker und TextBox.
    /// </summary>
    private static bool TryGetDateTime(
        DatePicker datePicker,
        string timeText,
        string fieldName,
        out DateTime result)
    {
        // The out value must be assigned on every path; failures leave it at default.
        result = default;

        if (datePicker.SelectedDate == null)
        {
            MessageBox.Show(
                $"Bitte wähle ein Datum für {fieldName} aus.",
                "Datum fehlt",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            datePicker.Focus();
            return false;
        }

        // The time must be hours and minutes separated by a colon, parsed with the invariant
        // culture so the accepted format does not depend on the user's locale.
        if (!TimeSpan.TryParseExact(
            timeText.Trim(),
            @"hh\:mm",
            CultureInfo.InvariantCulture,
            out var timeOfDay))
        {
            MessageBox.Show(
                $"Bitte gib eine gültige Uhrzeit für {fieldName} ein.\n\n" +
                "Beispiel: 22:30",
                "Ungültige Uhrzeit",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }

        // Example: text "22:30" gives the picked day at midnight plus 22 hours 30 minutes; .Date
        // drops any time part the picker value carries.
        result =
            ((DateTime)datePicker.SelectedDate)
            .Date
            .Add(timeOfDay);

        return true;
    }

    private void CancelButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // False closes the dialog and tells the caller to discard the input.
        DialogResult = false;
    }
}
