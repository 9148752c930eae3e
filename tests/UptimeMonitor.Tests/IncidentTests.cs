/*
 * Drives MonitorService against local pages with Discord alerts sent to a LocalServer webhook, and
 * checks both the incidents it stores and the messages posted to the webhook. The cases are a
 * repeated outage, a second site going down, recovery, alerts turned off, maintenance, and a
 * restart between the down and up checks.
 */
using static UptimeMonitor.Tests.TestEnvironment;

namespace UptimeMonitor.Tests;

public class IncidentTests : IDisposable
{
    private readonly DatabaseService _db = new();
    private readonly MonitorService _monitor;
    /// <summary>
    /// Answers with 204 and keeps each posted alert body in Posts.
    /// </summary>
    private readonly LocalServer _webhook = new(204);

    public IncidentTests()
    {
        _monitor = new MonitorService(_db);
        // xUnit builds the class anew for each test, so every test starts with Discord alerts
        // turned on and aimed at its own webhook.
        SettingsService.Save(new AppSettings { EnableDiscordAlerts = true, DiscordWebhookUrl = _webhook.Url });
    }

    public void Dispose() => _webhook.Dispose();

    private List<Incident> IncidentsOf(string url) => _db.GetRecentIncidents(1000).Where(i => i.SiteUrl == url).ToList();

    [Fact]
    public async Task OutageIsOpenedOnceAndClosedWithItsDowntime()
    {
        int statusA = 500;
        // The page reads statusA on every request, so setting it to 200 later brings the site back
        // up.
        using var pageA = new LocalServer(_ => (statusA, "", 0));
        using var pageB = new LocalServer(503);
        var siteA = Site(pageA.Url, "Shop A");

        await _monitor.CheckSiteWithAlertsAsync(siteA);
        // A second down check neither opens another incident nor posts another message.
        await _monitor.CheckSiteWithAlertsAsync(siteA);

        Assert.False(Assert.Single(IncidentsOf(pageA.Url)).IsResolved);
        Assert.Contains("Website DOWN", Assert.Single(_webhook.Posts));

        // The wait keeps the outage longer than one second, so its duration is at least 1.
        Thread.Sleep(1100);
        // Shop B going down has its own open incident and does not close Shop A's, which gives 3
        // posts: A down, B down, A online again.
        await _monitor.CheckSiteWithAlertsAsync(Site(pageB.Url, "Shop B"));
        statusA = 200;
        await _monitor.CheckSiteWithAlertsAsync(siteA);

        var closed = Assert.Single(IncidentsOf(pageA.Url));
        Assert.True(closed.IsResolved);
        Assert.True(closed.DurationSeconds >= 1);
        Assert.NotNull(_db.GetOpenIncident(pageB.Url));
        Assert.Equal(3, _webhook.Posts.Count);
        Assert.Contains($"Ausfallzeit: 0 Min. {closed.DurationSeconds} Sek.", _webhook.Posts.Last());
    }

    [Fact]
    public async Task OutageIsRecordedWithDiscordOffButNotUnderMaintenance()
    {
        // With alerts turned off the outage is still stored, only nothing is posted.
        SettingsService.Save(new AppSettings { EnableDiscordAlerts = false, DiscordWebhookUrl = _webhook.Url });
        using var down = new LocalServer(500);
        using var downInMaintenance = new LocalServer(500);
        _db.CreateMaintenanceWindow(downInMaintenance.Url, "Wartung", "Update", DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(30));
        var maintained = Site(downInMaintenance.Url);
        // The caller sets the maintenance flag from the active window, and a site with that flag
        // opens no incident.
        maintained.IsInMaintenance = _db.GetActiveMaintenanceWindow(maintained.Url) != null;

        await _monitor.CheckSiteWithAlertsAsync(Site(down.Url));
        await _monitor.CheckSiteWithAlertsAsync(maintained);

        Assert.NotNull(_db.GetOpenIncident(down.Url));
        Assert.Empty(IncidentsOf(downInMaintenance.Url));
        Assert.Empty(_webhook.Posts);
    }

    [Fact]
    public async Task IncidentLeftOpenBeforeRestartIsClosedByTheNextService()
    {
        int status = 500;
        using var page = new LocalServer(_ => (status, "", 0));
        await _monitor.CheckSiteWithAlertsAsync(Site(page.Url));

        // A new service on a new DatabaseService finds the open incident in the database, so it
        // opens no second one and posts no second DOWN message.
        var restarted = new MonitorService(new DatabaseService());
        await restarted.CheckSiteWithAlertsAsync(Site(page.Url));

        Assert.Single(IncidentsOf(page.Url));
        Assert.Single(_webhook.Posts);

        status = 200;
        await restarted.CheckSiteWithAlertsAsync(Site(page.Url));

        Assert.True(Assert.Single(IncidentsOf(page.Url)).IsResolved);
        Assert.Contains("Website wieder ONLINE", _webhook.Posts.Last());
    }
}
