/*
 * Describes one watched site: its check configuration (interval, attempts, delay, timeout, content
 * rules, expected status, SSL warning threshold), the latest check state, maintenance details, and
 * read-only texts derived from these for display.
 */
using System.Threading;

namespace UptimeMonitor;

public class MonitoredSite
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public int CheckIntervalMinutes { get; set; } = 5;

    public bool IsActive { get; set; } = true;

    /// <summary>
    /// The checking loop treats this as the total number of requests, not extra retries: the
    /// default 2 sends at most two, and zero sends none and reports the site down.
    /// </summary>
    public int RetryCount { get; set; } = 2;

    public int RetryDelaySeconds { get; set; } = 30;

    public int RequestTimeoutSeconds { get; set; } = 10;

    public string MustContain { get; set; } = string.Empty;

    public string MustNotContain { get; set; } = string.Empty;

    public int? ExpectedStatusCode { get; set; }

    public bool SslWarningEnabled { get; set; } = true;

    /// <summary>
    /// A check warns when the remaining days are at or below this, so 30 days left with the default
    /// 30 triggers the warning.
    /// </summary>
    public int SslWarningDays { get; set; } = 30;

    public int? SslDaysRemaining { get; set; }

    public DateTime? SslExpiresAt { get; set; }

    public bool SslWarning { get; set; }

    public DateTime? LastChecked { get; set; }

    public bool IsUp { get; set; }

    public int ResponseTimeMs { get; set; }

    public int? StatusCode { get; set; }

    public bool IsConfirmingFailure { get; set; }

    public bool IsChecking { get; set; }

    public Timer? CheckTimer { get; set; }

    /// <summary>
    /// A dash for non-HTTPS URLs or an unknown day count; zero or fewer days read as expired, and
    /// 12 reads as 12 Tage.
    /// </summary>
    public string SslText
    {
        get
        {
            if (!Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return "–";

            if (!SslDaysRemaining.HasValue)
                return "–";

            return SslDaysRemaining <= 0
                ? "Abgelaufen"
                : $"{SslDaysRemaining} Tage";
        }
    }

    public string SslExpiryText =>
        SslExpiresAt.HasValue
            ? SslExpiresAt.Value.ToString("dd.MM.yyyy")
            : "–";

    public bool IsInMaintenance { get; set; }

    public string? MaintenanceTitle { get; set; }

    public bool HasScheduledMaintenance { get; set; }

    public string MaintenanceScheduleText { get; set; } = "–";

    public string MaintenanceScheduleTooltip { get; set; } = "Keine aktive oder geplante Wartung.";

    /// <summary>
    /// Maintenance outranks a running or confirming check, which in turn outranks IsUp, so a site
    /// under maintenance shows the wrench even mid-check.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (IsInMaintenance)
                return "🔧 WARTUNG";

            if (IsChecking || IsConfirmingFailure)
                return "🟡 PRÜFE...";

            return IsUp ? "🟢 UP" : "🔴 DOWN";
        }
    }

    public string MaintenanceText
    {
        get
        {
            if (!IsInMaintenance)
                return string.Empty;

            return string.IsNullOrWhiteSpace(MaintenanceTitle)
                ? "Geplante Wartung"
                : MaintenanceTitle;
        }
    }
}
