/*
 * Lists all maintenance windows from the database in a grid and lets the user edit or delete the
 * selected one. Every change is written to the database first, and then the whole list is fetched
 * again, so the grid shows stored state rather than edited objects. Load, save and delete failures
 * appear in an error box instead of escaping. Edit and delete both start from the same selection
 * check, which warns when no row is chosen.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace UptimeMonitor;

/// <summary>
/// Zeigt sämtliche geplanten, aktiven und abgeschlossenen Wartungsfenster an.
/// </summary>
public partial class MaintenanceHistoryWindow : Window
{
    /// <summary>
    /// Each history window creates its own database service along with itself.
    /// </summary>
    private readonly DatabaseService _db = new();

    public MaintenanceHistoryWindow()
    {
        InitializeComponent();
        // Loading happens once on construction; afterwards only the refresh button and successful
        // edits or deletes reload the grid.
        LoadMaintenanceWindows();
    }

    private void LoadMaintenanceWindows()
    {
        try
        {
            var maintenanceWindows =
                _db.GetMaintenanceWindows();

            // On a failed query the assignment is skipped, so the previous rows stay in the grid.
            MaintenanceDataGrid.ItemsSource =
                maintenanceWindows;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "Die Wartungshistorie konnte nicht geladen werden:\n\n" +
                ex.Message,
                "Fehler",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void Refresh_Click(
        object sender,
        RoutedEventArgs e)
    {
        LoadMaintenanceWindows();
    }

    private void MaintenanceDataGrid_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // Aktuell ist keine zusätzliche Aktion erforderlich.
    }

    /// <summary>
    /// Gives the selected window, or shows a hint and gives null when none is selected.
    /// </summary>
    private MaintenanceWindow? SelectedWindowOrHint()
    {
        var selectedWindow =
            MaintenanceDataGrid.SelectedItem
            as MaintenanceWindow;

        if (selectedWindow == null)
        {
            MessageBox.Show(
                this,
                "Bitte wähle zuerst eine Wartung aus.",
                "Keine Wartung ausgewählt",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        return selectedWindow;
    }

    /// <summary>
    /// Opens the dialog's edit mode for the selected window, stores the new title, start and end,
    /// then reloads so the grid matches the database.
    /// </summary>
    private void EditSelected_Click(
        object sender,
        RoutedEventArgs e)
    {
        var selectedWindow = SelectedWindowOrHint();

        if (selectedWindow == null)
            return;

        // The dialog shows only the site's name and URL, which the row holds.
        var site = new MonitoredSite
        {
            Name = selectedWindow.SiteName,
            Url = selectedWindow.SiteUrl
        };

        // Passing the existing window picks the dialog's edit constructor, which fills in the
        // current title and times and accepts a start in the past.
        var dialog = new MaintenanceWindowDialog(site, selectedWindow)
        {
            Owner = this
        };

        // Cancelling or closing the dialog leaves the database untouched.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // Site name and URL are not passed, so only title, start and end change for this Id.
            _db.UpdateMaintenanceWindow(
                selectedWindow.Id,
                dialog.TitleText,
                dialog.StartsAt,
                dialog.EndsAt);

            // The reload sits inside the same try, so a failing reload is reported with the save
            // error text.
            LoadMaintenanceWindows();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "Die Wartung konnte nicht gespeichert werden:\n\n" +
                ex.Message,
                "Fehler",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void DeleteSelected_Click(
        object sender,
        RoutedEventArgs e)
    {
        var selectedWindow = SelectedWindowOrHint();

        if (selectedWindow == null)
            return;

        // The question names both the window title and the site so the user can confirm the right
        // row.
        var result = MessageBox.Show(
            this,
            $"Möchtest du die Wartung „{selectedWindow.Title}“ für " +
            $"„{selectedWindow.SiteName}“ wirklich löschen?",
            "Wartung löschen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            // The row is removed by its Id alone.
            _db.DeleteMaintenanceWindow(
                selectedWindow.Id);

            LoadMaintenanceWindows();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "Die Wartung konnte nicht gelöscht werden:\n\n" +
                ex.Message,
                "Fehler",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
