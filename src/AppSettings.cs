/*
 * Plain settings object whose initializers give the defaults for a new instance. AddSiteDialog
 * prefills a new site from its check values, turning CheckIntervalSeconds into minutes, and
 * startup reads StartMinimized.
 */
namespace UptimeMonitor;

public class AppSettings
{
    public bool EnableDiscordAlerts { get; set; }
    public int CheckIntervalSeconds { get; set; } = 60;
    public int RetryCount { get; set; } = 3;
    public int RetryDelaySeconds { get; set; } = 30;
    public int RequestTimeoutSeconds { get; set; } = 10;
    public bool EnableWindowsNotifications { get; set; } = true;
    public bool StartMinimized { get; set; } = false;
    public string DiscordWebhookUrl { get; set; } = string.Empty;
    public int CheckHistoryRetentionDays { get; set; } = 90;
    public int IncidentHistoryRetentionDays { get; set; } = 365;
    public bool AutostartEnabled { get; set; } = false;
}
