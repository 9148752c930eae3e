/*
 * Holds one check result for display and derives its status label, color string and multi-line
 * tooltip from IsUp and the measured values.
 */
using System;

namespace UptimeMonitor;

public class StatusHistoryItem
{
    public DateTime CheckedAt { get; set; }
    public bool IsUp { get; set; }
    public int ResponseTimeMs { get; set; }
    public int? StatusCode { get; set; }

    public string StatusText => IsUp ? "UP" : "DOWN";
    public string StatusColor => IsUp ? "#35C46A" : "#F05252";
    public string TooltipText
    {
        get
        {
            // A null StatusCode is shown as timeout or connection error text instead of a number.
            var code = StatusCode.HasValue ? StatusCode.Value.ToString() : "Timeout / Verbindungsfehler";

            return
                $"{CheckedAt:dd.MM.yyyy HH:mm:ss}\n" +
                $"Status: {StatusText}\n" +
                $"HTTP: {code}\n" +
                $"Antwortzeit: {ResponseTimeMs} ms";
        }
    }
}
