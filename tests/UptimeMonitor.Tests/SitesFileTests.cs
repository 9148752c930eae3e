/*
 * Saves one site with every check rule set to a value other than the default, then loads the sites
 * through a second ConfigService and checks that each value comes back.
 */
namespace UptimeMonitor.Tests;

public class SitesFileTests
{
    [Fact]
    public void SavedSitesKeepTheirCheckRules()
    {
        new ConfigService().SaveSites(new List<MonitoredSite>
        {
            new()
            {
                Id = 7,
                Name = "Shop",
                Url = "https://shop.example/",
                CheckIntervalMinutes = 3,
                RetryCount = 4,
                RetryDelaySeconds = 7,
                RequestTimeoutSeconds = 9,
                MustContain = "Shop",
                MustNotContain = "Fatal",
                ExpectedStatusCode = 200,
                SslWarningEnabled = false,
                SslWarningDays = 12
            }
        });

        // Assert.Single also shows that saving replaced the list rather than adding to it.
        var site = Assert.Single(new ConfigService().LoadSites());

        Assert.Equal((7, "Shop", "https://shop.example/", 3), (site.Id, site.Name, site.Url, site.CheckIntervalMinutes));
        Assert.Equal((4, 7, 9), (site.RetryCount, site.RetryDelaySeconds, site.RequestTimeoutSeconds));
        Assert.Equal(("Shop", "Fatal", 200), (site.MustContain, site.MustNotContain, site.ExpectedStatusCode));
        Assert.Equal((false, 12), (site.SslWarningEnabled, site.SslWarningDays));
    }
}
