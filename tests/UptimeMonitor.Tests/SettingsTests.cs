/*
 * Saves AppSettings through SettingsService and loads them again from settings.json in the shared
 * data folder, and checks that a broken file gives the defaults.
 */
namespace UptimeMonitor.Tests;

public class SettingsTests
{
    private static readonly string SettingsPath = Path.Combine(TestEnvironment.DataFolder, "settings.json");

    [Fact]
    public void SavedSettingsAreLoadedAgain()
    {
        SettingsService.Save(new AppSettings
        {
            EnableDiscordAlerts = true,
            DiscordWebhookUrl = "http://127.0.0.1:9/hook",
            CheckIntervalSeconds = 150,
            RetryCount = 4,
            EnableWindowsNotifications = false,
            StartMinimized = true,
            CheckHistoryRetentionDays = 14
        });

        var loaded = SettingsService.Load();

        Assert.True(loaded.EnableDiscordAlerts);
        Assert.Equal("http://127.0.0.1:9/hook", loaded.DiscordWebhookUrl);
        // RetryDelaySeconds is not set, so its default of 30 comes back.
        Assert.Equal((150, 4, 30), (loaded.CheckIntervalSeconds, loaded.RetryCount, loaded.RetryDelaySeconds));
        Assert.False(loaded.EnableWindowsNotifications);
        Assert.True(loaded.StartMinimized);
        Assert.Equal(14, loaded.CheckHistoryRetentionDays);
    }

    [Fact]
    public void BrokenSettingsFileGivesDefaults()
    {
        SettingsService.Save(new AppSettings { RetryCount = 9 });
        // The file is replaced with cut-off JSON, so Load gives the defaults (3 retries, 60
        // seconds, Windows notifications on, Discord off) and not the 9 saved before.
        File.WriteAllText(SettingsPath, "{ \"RetryCount\": ");

        var loaded = SettingsService.Load();

        Assert.Equal(3, loaded.RetryCount);
        Assert.Equal(60, loaded.CheckIntervalSeconds);
        Assert.True(loaded.EnableWindowsNotifications);
        Assert.False(loaded.EnableDiscordAlerts);
    }
}
