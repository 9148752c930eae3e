/*
 * Plain data record of one outage of a monitored site, with nullable end time, duration and HTTP
 * status for values that may be absent.
 */
namespace UptimeMonitor;

public class Incident
{
    public int Id { get; set; }

    public string SiteUrl { get; set; } = string.Empty;

    public string SiteName { get; set; } = string.Empty;

    public DateTime StartedAt { get; set; }

    public DateTime? EndedAt { get; set; }

    public int? DurationSeconds { get; set; }

    public int? StatusCode { get; set; }

    public string ErrorMessage { get; set; } = string.Empty;

    public bool IsResolved { get; set; }
}
