using static UptimeMonitor.Tests.TestEnvironment;

namespace UptimeMonitor.Tests;

public class CheckTests
{
    private readonly MonitorService _monitor = new(new DatabaseService());

    [Fact]
    public async Task SiteWithExpectedTextIsUp()
    {
        using var page = new LocalServer(200, "<h1>Willkommen im Shop</h1>");
        var site = Site(page.Url);
        // "shop" matches "Shop" on the page, so the expected-text rule ignores case.
        site.MustContain = "shop";
        site.MustNotContain = "Fatal";
        site.ExpectedStatusCode = 200;

        var result = await _monitor.CheckSiteWithAlertsAsync(site);

        Assert.True(result.IsUp, result.ErrorMessage);
        Assert.Equal(200, result.StatusCode);
        // A site that is up gets an empty ErrorMessage, not null.
        Assert.Equal(string.Empty, result.ErrorMessage);
    }

    [Fact]
    public async Task RulesAndErrorPathsDecideTheResult()
    {
        using var page = new LocalServer(200, "Willkommen im Shop. Fatal error in line 3");

        var missing = Site(page.Url);
        missing.MustContain = "Warenkorb";
        await AssertDown(missing, 200, "Erwarteter Text wurde nicht gefunden: „Warenkorb“.");

        var forbidden = Site(page.Url);
        // "fatal error" is found in "Fatal error", so the forbidden-text rule also ignores case.
        forbidden.MustNotContain = "fatal error";
        await AssertDown(forbidden, 200, "Verbotener Text wurde gefunden: „fatal error“.");

        var wrongStatus = Site(page.Url);
        wrongStatus.ExpectedStatusCode = 201;
        await AssertDown(wrongStatus, 200, "Erwarteter HTTP-Status 201, erhalten: 200.");

        using var broken = new LocalServer(503, "Service Unavailable");
        await AssertDown(Site(broken.Url), 503, "HTTP-Statuscode 503 erhalten.");

        // The page waits 3000 ms and the timeout is 1 second, so no response arrives and
        // StatusCode stays null.
        using var slow = new LocalServer(_ => (200, "spät", 3000));
        var timeout = Site(slow.Url);
        timeout.RequestTimeoutSeconds = 1;
        await AssertDown(timeout, null, "Timeout nach 1 Sekunden.");

        using var missingPage = new LocalServer(404, "Nicht gefunden");
        var expectedMissing = Site(missingPage.Url);
        // With ExpectedStatusCode 404, a 404 counts as up, while the 503 above, with no expected
        // status, counts as down.
        expectedMissing.ExpectedStatusCode = 404;
        expectedMissing.MustContain = "gefunden";
        var missingResult = await _monitor.CheckSiteWithAlertsAsync(expectedMissing);
        Assert.True(missingResult.IsUp, missingResult.ErrorMessage);
        Assert.Equal(404, missingResult.StatusCode);

        // Request 1 gets 500 and request 2 gets 200, so with RetryCount 2 the second attempt
        // succeeds, and the result is that of the last attempt.
        using var flaky = new LocalServer(n => (n == 1 ? 500 : 200, "ok", 0));
        var retried = Site(flaky.Url);
        retried.RetryCount = 2;
        var result = await _monitor.CheckSiteWithAlertsAsync(retried);
        Assert.True(result.IsUp, result.ErrorMessage);
        Assert.Equal(200, result.StatusCode);
    }

    private async Task AssertDown(MonitoredSite site, int? statusCode, string error)
    {
        var result = await _monitor.CheckSiteWithAlertsAsync(site);

        Assert.False(result.IsUp);
        Assert.Equal(statusCode, result.StatusCode);
        Assert.Equal(error, result.ErrorMessage);
    }
}
