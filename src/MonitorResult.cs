/*
 * Carries the outcome of one site check: up state, response time, status code, SSL certificate
 * details and warning flag, attempts and error text.
 */
namespace UptimeMonitor;

public class MonitorResult
{
    public bool IsUp { get; init; }

    public int ResponseTimeMs { get; init; }

    public int? StatusCode { get; init; }

    public int? SslDaysRemaining { get; init; }

    public string? SslIssuer { get; init; }

    public DateTime? SslExpiresAt { get; init; }

    public bool SslWarning { get; init; }

    public int AttemptsUsed { get; init; }

    public string ErrorMessage { get; init; } = string.Empty;
}
