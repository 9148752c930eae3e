using System.Diagnostics;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace UptimeMonitor;

public class MonitorService
{
    private readonly HttpClient _httpClient;
    private readonly DatabaseService _db;

    public event Action? IncidentChanged;
    private readonly DiscordAlertService _discordAlertService = new();
    /// <summary>
    /// URLs with an open incident; one still open in the database from before a restart counts
    /// too.
    /// </summary>
    private readonly HashSet<string> _activeIncidentUrls = new();

    public MonitorService(DatabaseService db)
    {
        _db = db;
        // One shared client for all checks; per-request timeouts come from cancellation tokens,
        // not from HttpClient.Timeout.
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("UptimeMonitor/1.0");
    }
	// Prüft die Website, speichert SSL-Informationen
	// und löst Discord-Alerts aus.
	public async Task<MonitorResult> CheckSiteWithAlertsAsync(
		MonitoredSite site)
	{
		return await CheckSiteWithAlertsAsync(
			site.Name,
			site.Url,
			site.RetryCount,
			site.RetryDelaySeconds,
			site.RequestTimeoutSeconds,
			site.MustContain,
			site.MustNotContain,
			site.ExpectedStatusCode,
			site.SslWarningEnabled,
			site.SslWarningDays,
			site.IsInMaintenance);
	}
    /// <summary>
    /// Time of the last SSL warning per URL, used to send at most one warning every 24 hours.
    /// </summary>
    private readonly Dictionary<string,DateTime>
	_lastSslWarningAt = new();
	// Führt eine konkrete Prüfung durch:
	// - HTTP-Status
	// - Antwortzeit
	// - Wartungsmodus
	// - Discord-Alerts
	public async Task<MonitorResult> CheckSiteWithAlertsAsync(
	string websiteName,
	string url,
	int retryCount,
	int retryDelaySeconds,
	int requestTimeoutSeconds,
	string mustContain,
	string mustNotContain,
	int? expectedStatusCode,
	bool sslWarningEnabled,
	int sslWarningDays,
	bool isInMaintenance = false)
	{
		var settings = SettingsService.Load();
		var stopwatch = Stopwatch.StartNew();

		int? lastStatusCode = null;
		string lastError = string.Empty;
		bool isUp = false;
		int? sslDaysRemaining = null;
		string? sslIssuer = null;
		DateTime? sslExpiresAt = null;
		bool sslWarning = false;

		for (int attempt = 1; attempt <= retryCount; attempt++)
		{
			// Each attempt is timed on its own, so the reported response time is that of the last
			// attempt only.
			stopwatch.Restart();

			try
			{
				using var timeoutCts =
					new CancellationTokenSource(
						TimeSpan.FromSeconds(requestTimeoutSeconds));

				using var response =
					await _httpClient.GetAsync(url, timeoutCts.Token);

				stopwatch.Stop();

				lastStatusCode = (int)response.StatusCode;

				// The certificate is read over a separate TLS connection after every successful
				// HTTP response, even on retries.
				if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				{
					var sslInfo = await GetSslInfoAsync(url);

					sslDaysRemaining = sslInfo.DaysRemaining;
					sslIssuer = sslInfo.Issuer;
					sslExpiresAt = sslInfo.ExpiresAt;

					sslWarning =
						sslWarningEnabled &&
						sslInfo.DaysRemaining.HasValue &&
						sslInfo.DaysRemaining.Value <= sslWarningDays;
				}

				// Redirects are followed by HttpClient, so a 3xx expected status can only match if
				// redirection stops there. A response with the expected status goes through the
				// content rules too, even outside 2xx.
				if (response.IsSuccessStatusCode ||
					lastStatusCode == expectedStatusCode)
				{
					var content = await response.Content.ReadAsStringAsync();

					var contentValid = ValidateContent(
						content,
						mustContain,
						mustNotContain,
						out var contentError);

					var statusValid =
						!expectedStatusCode.HasValue ||
						lastStatusCode == expectedStatusCode.Value;

					if (!statusValid)
					{
						isUp = false;
						lastError =
							$"Erwarteter HTTP-Status {expectedStatusCode}, erhalten: {lastStatusCode}.";
					}
					else if (!contentValid)
					{
						isUp = false;
						lastError = contentError;
					}
					else
					{
						isUp = true;
						lastError = string.Empty;
						// Success ends the loop at once; every failure path waits
						// RetryDelaySeconds before the next attempt except after the last.
						break;
					}
				}
				else
				{
					isUp = false;
					lastError =
						$"HTTP-Statuscode {(int)response.StatusCode} erhalten.";
				}

				if (attempt < retryCount)
				{
					await Task.Delay(
						TimeSpan.FromSeconds(retryDelaySeconds));
				}
			}
			catch (HttpRequestException ex)
			{
				stopwatch.Stop();
				lastStatusCode = (int?)ex.StatusCode;
				lastError = ex.Message;

				if (attempt < retryCount)
				{
					await Task.Delay(
						TimeSpan.FromSeconds(retryDelaySeconds));
				}
			}
			catch (TaskCanceledException)
			{
				stopwatch.Stop();
				lastError =
					$"Timeout nach {requestTimeoutSeconds} Sekunden.";

				if (attempt < retryCount)
				{
					await Task.Delay(
						TimeSpan.FromSeconds(retryDelaySeconds));
				}
			}
			catch (Exception ex)
			{
				stopwatch.Stop();
				lastError = ex.Message;

				if (attempt < retryCount)
				{
					await Task.Delay(
						TimeSpan.FromSeconds(retryDelaySeconds));
				}
			}
		}

		stopwatch.Stop();

		var result = new MonitorResult
		{
			IsUp = isUp,
			ResponseTimeMs = (int)stopwatch.ElapsedMilliseconds,
			StatusCode = lastStatusCode,
			ErrorMessage = lastError,
			SslDaysRemaining = sslDaysRemaining,
			SslIssuer = sslIssuer,
			SslExpiresAt = sslExpiresAt,
			SslWarning = sslWarning,
			AttemptsUsed = retryCount
		};

		// Alerts run after all retries, so one transient failure inside the retries never raises
		// DOWN.
		await HandleAlertsAsync(
			websiteName,
			url,
			result,
			settings,
			isInMaintenance);

		return result;
	}
    // Prüft den Inhalt der Antwortseite.
	//
	// MustContain:
	// Erwarteter Text muss enthalten sein.
	//
	// MustNotContain:
	// Fehlerhafter Text darf nicht enthalten sein.
	//
	// Bei Problemen wird error mit einer
	// verständlichen Fehlermeldung gefüllt.
	private static bool ValidateContent(
	string content,
	string mustContain,
	string mustNotContain,
	out string error)
	{
		error = string.Empty;

		// Whitespace-only patterns count as unset; matching ignores case.
		if (!string.IsNullOrWhiteSpace(mustContain))
		{
			if (content is null ||
				!content.Contains(
					mustContain,
					StringComparison.OrdinalIgnoreCase))
			{
				error =
					$"Erwarteter Text wurde nicht gefunden: „{mustContain}“.";
				return false;
			}
		}

		if (!string.IsNullOrWhiteSpace(mustNotContain) &&
			content is not null &&
			content.Contains(
				mustNotContain,
				StringComparison.OrdinalIgnoreCase))
		{
			error =
				$"Verbotener Text wurde gefunden: „{mustNotContain}“.";
			return false;
		}

		return true;
	}
	// Liest das SSL-Zertifikat einer HTTPS-Seite
	// und berechnet die verbleibenden Tage bis zum Ablauf.
	//
	// Rückgabe:
	//
	// DaysRemaining:
	// Anzahl verbleibender Tage.
	//
	// Issuer:
	// Aussteller des Zertifikats.
	//
	// ExpiresAt:
	// Ablaufdatum.
	//
	// Bei Fehlern wird null zurückgegeben.
	private async Task<(
		int? DaysRemaining,
		string? Issuer,
		DateTime? ExpiresAt)>
	GetSslInfoAsync(string url)
	{
		try
		{
			var uri = new Uri(url);
			var host = uri.Host;

			using var tcpClient = new TcpClient();

			// The URL's port; Uri gives 443 for https when it names none.
			await tcpClient.ConnectAsync(host, uri.Port);

			await using var sslStream =
				new SslStream(
					tcpClient.GetStream(),
					leaveInnerStreamOpen: false,
					userCertificateValidationCallback:
					(_, _, _, _) => true);

			await sslStream.AuthenticateAsClientAsync(host);

			var certificate = new X509Certificate2(
				sslStream.RemoteCertificate
				?? throw new InvalidOperationException(
					"Kein SSL-Zertifikat erhalten."));

			var expiresAt = certificate.NotAfter.ToLocalTime();

			// Example: 29.3 days left gives 30; an expired certificate gives 0 or less.
			var daysRemaining =
				(int)Math.Ceiling(
					(expiresAt - DateTime.Now).TotalDays);

			return (
				daysRemaining,
				certificate.Issuer,
				expiresAt);
		}
		catch
		{
			return (null, null, null);
		}
	}
	// Verarbeitet Discord-Alerts für Sofortprüfungen
	// sowie für manuelle Prüfungen.
	//
	// Unterstützt:
	// - DOWN-Meldungen
	// - RECOVERY-Meldungen
	// - SSL-Warnungen
	// - Wartungsmodus ohne Alarme
	private async Task HandleAlertsAsync(
	string websiteName,
	string url,
	MonitorResult result,
	AppSettings settings,
	bool isInMaintenance)
	{
		// Während einer Wartung:
		// Keine Discord-Alarme senden.
		//
		// Wichtig:
		// Ein DOWN-Incident darf NICHT gestartet werden.
		// Sonst wird später ein RECOVERY gesendet.
		if (isInMaintenance)
		{
			return;
		}

		// Incidents are tracked whatever the Discord setting; DiscordAlertService sends nothing
		// while alerts are off. An incident left open before a restart is still active.
		if (_db.GetOpenIncident(url) != null)
		{
			_activeIncidentUrls.Add(url);
		}

		if (!result.IsUp)
		{
			// DOWN beginnt

			if (!_activeIncidentUrls.Contains(url))
			{
				_activeIncidentUrls.Add(url);

				_db.StartIncident(
					url,
					websiteName,
					result.ErrorMessage,
					result.StatusCode);

				await _discordAlertService.SendDownAlertAsync(
					websiteName,
					url,
					result.ErrorMessage,
					result.AttemptsUsed);

				IncidentChanged?.Invoke();
			}
		}
		else
		{
			// Website ist wieder UP

			if (_activeIncidentUrls.Contains(url))
			{
				_activeIncidentUrls.Remove(url);

				_db.CloseIncident(
					url,
					result.StatusCode);

				IncidentChanged?.Invoke();

				// Letzten geschlossenen Incident suchen
				var closedIncident =
					_db.GetRecentIncidents()
					   .FirstOrDefault(i =>
							string.Equals(
								i.SiteUrl,
								url,
								StringComparison.OrdinalIgnoreCase) &&
							i.IsResolved);

				var durationText = "unbekannt";

				if (closedIncident?.DurationSeconds is int durationSeconds)
				{
					var duration = TimeSpan.FromSeconds(durationSeconds);
					// Example: 3725 seconds gives "62 Min. 5 Sek.", minutes are not wrapped into
					// hours.
					durationText =
						$"{(int)duration.TotalMinutes} Min. {duration.Seconds} Sek.";
				}

				await _discordAlertService.SendRecoveryAlertAsync(
					websiteName,
					url,
					durationText);
			}

			// SSL-Warnung senden?

			if (result.SslWarning)
			{
				if (_lastSslWarningAt.TryGetValue(
						url,
						out var lastWarningAt))
				{
					var elapsed =
						DateTime.Now - lastWarningAt;

					// Noch keine 24 Stunden vergangen?
					if (elapsed.TotalHours < 24)
					{
						// Returns from the whole method, which is fine only because nothing
						// follows the SSL branch.
						return;
					}
				}

				_lastSslWarningAt[url] = DateTime.Now;

				await _discordAlertService.SendSslWarningAsync(
					websiteName,
					url,
					result.SslDaysRemaining ?? 0,
					result.SslExpiresAt);
			}
		}
	}

    /// <summary>
    /// Simple check without retries, content rules or alerts; timeout comes from global settings.
    /// </summary>
    public async Task<(bool IsUp, int ResponseTimeMs, int? StatusCode)> CheckSiteAsync(string url)
    {
        AppSettings settings = SettingsService.Load();

        var stopwatch = Stopwatch.StartNew();

        try
        {
            using var timeoutCts = new CancellationTokenSource(
                TimeSpan.FromSeconds(settings.RequestTimeoutSeconds));
            using var response = await _httpClient.GetAsync(
                url, timeoutCts.Token);
            stopwatch.Stop();
            bool isUp = response.IsSuccessStatusCode;
            return (isUp, (int)stopwatch.ElapsedMilliseconds, (int)response.StatusCode);
        }
        catch (HttpRequestException ex)
        {
            stopwatch.Stop();
            return (false, (int)stopwatch.ElapsedMilliseconds, (int?)ex.StatusCode);
        }
        catch (TaskCanceledException)
        {
            stopwatch.Stop();
            return (false, (int)stopwatch.ElapsedMilliseconds, null);
        }
        catch (Exception)
        {
            stopwatch.Stop();
            return (false, (int)stopwatch.ElapsedMilliseconds, null);
        }
    }
}
