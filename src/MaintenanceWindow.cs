using System;

namespace UptimeMonitor;

/// <summary>
/// Beschreibt ein geplantes Wartungsfenster
/// für eine überwachte Website.
/// </summary>
public class MaintenanceWindow
{
    public int Id { get; set; }

    public string SiteUrl { get; set; } = string.Empty;

    public string SiteName { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public DateTime StartsAt { get; set; }

    public DateTime EndsAt { get; set; }

    /// <summary>
    /// Gibt an, ob sich das Wartungsfenster
    /// aktuell im laufenden Zeitraum befindet.
    /// </summary>
    public bool IsActiveNow
    {
        get
        {
            var now = DateTime.Now;

            // Both bounds are inclusive and compared against local time, so StartsAt and EndsAt
            // must be local values too.
            return now >= StartsAt && now <= EndsAt;
        }
    }

    /// <summary>
    /// Formatierter Zeitraum zur Anzeige im UI.
    /// </summary>
    public string TimeRangeText =>
        $"{StartsAt:dd.MM.yyyy HH:mm} – {EndsAt:dd.MM.yyyy HH:mm}";
}
