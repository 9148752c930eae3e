/*
 * Calls DatabaseService directly and checks uptime statistics, check lists and exports, the life
 * of a maintenance window, and history cleanup with its backup. The tests share one database, so
 * each uses fresh URLs from NewUrl. Where a query spans all sites, the test depends on the tests
 * running one after another.
 */
namespace UptimeMonitor.Tests;

public class DatabaseTests
{
    private readonly DatabaseService _db = new();

    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so every host name is new and no earlier
    /// rows match it.
    /// </summary>
    private static string NewUrl() => $"https://{Guid.NewGuid():N}.example/";

    /// <summary>
    /// Saves the checks a few milliseconds apart, so that each has its own time stamp.
    /// </summary>
    private void SaveChecks(string url, params (bool IsUp, int StatusCode)[] checks)
    {
        foreach (var (isUp, statusCode) in checks)
        {
            Thread.Sleep(5);
            _db.SaveCheck(url, isUp, 100 + statusCode, statusCode);
        }
    }

    [Fact]
    public void StatisticsAreComputedFromSavedChecks()
    {
        var url = NewUrl();
        // startUtc falls before every check of this test, and laterUtc falls between the second
        // and third check, because of the sleeps.
        var startUtc = DateTime.UtcNow;
        SaveChecks(url, (true, 200), (false, 500));
        Thread.Sleep(5);
        var laterUtc = DateTime.UtcNow;
        SaveChecks(url, (true, 201), (true, 202));

        var stats = _db.GetUptimeStats(url, null);
        // Four checks with three up give (4, 3, 75.0), that is 3 / 4 = 75 percent; since laterUtc
        // only 201 and 202 count, giving (2, 2, 100.0).
        Assert.Equal((4, 3, 75.0), stats);
        Assert.Equal((2, 2, 100.0), _db.GetUptimeStats(url, laterUtc));

        var day = Assert.Single(_db.GetDailyUptime(url, null));
        Assert.Equal(DateTime.UtcNow.Date, day.Date);
        Assert.Equal(75.0, day.UptimePercent);

        // Checks come back newest first, and the optional count keeps only the newest ones.
        Assert.Equal(new int?[] { 202, 201, 500, 200 }, _db.GetLastChecks(url).Select(c => c.StatusCode));
        Assert.Equal(new int?[] { 202, 201 }, _db.GetLastChecks(url, 2).Select(c => c.StatusCode));

        var exported = _db.GetChecksForExport(url, laterUtc);
        Assert.Equal(new int?[] { 202, 201 }, exported.Select(c => c.StatusCode));
        Assert.Equal(4, _db.GetChecksForExport(url, null).Count);

        // Taken over all sites since startUtc, the counts match only this test's three up checks
        // and one down check, because no other test runs at the same time.
        Assert.Equal((3, 1), _db.GetOverallUptimeStats(startUtc));
    }

    [Fact]
    public void MaintenanceWindowsAreStoredFoundEditedAndDeleted()
    {
        var url = NewUrl();
        var futureUrl = NewUrl();
        var now = DateTime.Now;

        int id = _db.CreateMaintenanceWindow(url, "Shop", "Update", now.AddMinutes(-10), now.AddMinutes(20));
        _db.CreateMaintenanceWindow(futureUrl, "Blog", "Umzug", now.AddHours(1), now.AddHours(2));

        var window = Assert.Single(_db.GetMaintenanceWindows(url));
        Assert.Equal((id, "Shop", "Update"), (window.Id, window.SiteName, window.Title));
        Assert.Equal(now.AddMinutes(-10), window.StartsAt);
        Assert.Equal(now.AddMinutes(20), window.EndsAt);
        // The window runs from ten minutes ago to twenty minutes ahead, so it covers now.
        Assert.True(window.IsActiveNow);
        Assert.Contains(_db.GetMaintenanceWindows(), w => w.SiteUrl == futureUrl);

        Assert.Equal(id, _db.GetActiveMaintenanceWindow(url)?.Id);
        Assert.Null(_db.GetActiveMaintenanceWindow(futureUrl));

        // As the Wartungshistorie's edit button stores the dialog's values.
        _db.UpdateMaintenanceWindow(id, "Update 2", now.AddHours(3), now.AddHours(4));
        var edited = Assert.Single(_db.GetMaintenanceWindows(url));
        Assert.Equal(("Update 2", now.AddHours(3), now.AddHours(4)), (edited.Title, edited.StartsAt, edited.EndsAt));
        // After the edit the window starts three hours ahead, so it is no longer active.
        Assert.Null(_db.GetActiveMaintenanceWindow(url));

        _db.DeleteMaintenanceWindow(id);

        Assert.Empty(_db.GetMaintenanceWindows(url));
        Assert.Null(_db.GetActiveMaintenanceWindow(url));
    }

    [Fact]
    public void HistoryCleanupKeepsNewerChecksAndOpenIncidents()
    {
        var url = NewUrl();
        var resolvedUrl = NewUrl();
        var openUrl = NewUrl();
        SaveChecks(url, (true, 200));
        _db.StartIncident(resolvedUrl, "Alt", "Timeout", null);
        _db.CloseIncident(resolvedUrl, 200);
        _db.StartIncident(openUrl, "Offen", "HTTP 500", 500);
        Thread.Sleep(5);
        // The first 200 check lies before checkCutoff and the 204 check after it; both incidents
        // start before it.
        var checkCutoff = DateTime.UtcNow;
        SaveChecks(url, (true, 204));
        var before = _db.GetDatabaseStatistics();

        // As SettingsWindow.CleanupDatabaseButton_Click runs it.
        string backup = _db.CreateHistoryBackup();
        // The incident cutoff lies one minute ahead, so every resolved incident is old enough to
        // go, yet the open one must stay.
        var result = _db.CleanupHistory(checkCutoff, DateTime.UtcNow.AddMinutes(1));
        _db.VacuumDatabase();
        var after = _db.GetDatabaseStatistics();

        Assert.True(new FileInfo(backup).Length > 0);
        Assert.Equal(Path.Combine(TestEnvironment.DataFolder, "Backups"), Path.GetDirectoryName(backup));
        Assert.Equal(204, Assert.Single(_db.GetLastChecks(url)).StatusCode);
        // Every check in the database except the 204 one is older than the cutoff, so a database
        // of N checks loses N - 1 and keeps 1.
        Assert.Equal(before.TotalCheckLogs - 1, result.CheckLogsDeleted);
        Assert.Equal(1, after.TotalCheckLogs);
        // Resolved incidents left by earlier tests may go too, so only a lower bound holds.
        Assert.True(result.IncidentsDeleted >= 1);
        Assert.Equal(before.TotalIncidents - result.IncidentsDeleted, after.TotalIncidents);
        Assert.DoesNotContain(_db.GetRecentIncidents(1000), i => i.SiteUrl == resolvedUrl);
        Assert.Equal("HTTP 500", _db.GetOpenIncident(openUrl)?.ErrorMessage);
        Assert.True(after.FileSizeBytes > 0);
    }
}
