/*
 * Display row for one outage. It carries the same fields as an incident plus read-only texts that
 * format them in German for the UI. A missing end becomes a still-running text, seconds become
 * hours, minutes and seconds, and a missing error or status becomes a placeholder.
 */
namespace UptimeMonitor;

public class IncidentItem
{
    public int Id { get; set; }

    public string SiteName { get; set; } = string.Empty;

    public string SiteUrl { get; set; } = string.Empty;

    public DateTime StartedAt { get; set; }

    public DateTime? EndedAt { get; set; }

    public int? DurationSeconds { get; set; }

    public int? StatusCode { get; set; }

    public string ErrorMessage { get; set; } = string.Empty;

    public bool IsResolved { get; set; }

    public string TimeRange
    {
        get
        {
            var start = StartedAt.ToString("dd.MM.yyyy HH:mm");

            if (!EndedAt.HasValue)
                return $"{start} – läuft noch";

            var end = EndedAt.Value.ToString("dd.MM.yyyy HH:mm");

            return $"{start} – {end}";
        }
    }

    public string DurationText
    {
        get
        {
            // Without a duration the text depends only on IsResolved, not on EndedAt.
            if (!DurationSeconds.HasValue)
                return IsResolved ? "Dauer unbekannt" : "Läuft noch";

            var duration = TimeSpan.FromSeconds(DurationSeconds.Value);

            // Example: 5025 seconds gives TotalHours 1.39, so "1 Std. 23 Min."; the remaining 45
            // seconds are dropped at this scale.
            if (duration.TotalHours >= 1)
                return $"{(int)duration.TotalHours} Std. {duration.Minutes} Min.";

            if (duration.TotalMinutes >= 1)
                return $"{duration.Minutes} Min. {duration.Seconds} Sek.";

            return $"{duration.Seconds} Sek.";
        }
    }

    public string StatusText => IsResolved
        ? "Behoben"
        : "Offline";

    public string StatusCodeText => StatusCode.HasValue
        ? $"HTTP {StatusCode.Value}"
        : "HTTP: –";

    public string ErrorText => string.IsNullOrWhiteSpace(ErrorMessage)
        ? "Keine Fehlerdetails verfügbar"
        : ErrorMessage;
}
