/*
 * Stores one check result for a URL; StatusCode can be null when no status is stored.
 */
using System;

namespace UptimeMonitor;

public class CheckLog
{
    public int Id { get; set; }
    public string Url { get; set; } = "";
    public DateTime CheckedAt { get; set; }
    public bool IsUp { get; set; }
    public int ResponseTimeMs { get; set; }
    public int? StatusCode { get; set; }
}
