/*
 * Holds a named time range choice; ToString returns Name for list display.
 */
namespace UptimeMonitor;

public class TimeRangeOption
{
    public string Name { get; set; } = "";

    public int? Days { get; set; }

    public bool IsToday { get; set; }

    public override string ToString() => Name;
}
