/*
 * Sends uptime notifications to a Discord webhook as JSON embed messages. Down and recovery alerts
 * go through SendAsync. It reads the settings on each call and returns silently when alerts are
 * switched off or no webhook URL is set. Otherwise it builds an embed with site name, URL and a
 * UTC timestamp and posts it through the shared HttpClient. The SSL warning repeats those checks
 * itself and posts with a client made for that one request, while the test message posts straight
 * to a given URL without consulting the settings. Both post helpers swallow serialization and
 * network errors, so callers get no exception from posting.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace UptimeMonitor;

public class DiscordAlertService
{
    /// <summary>
    /// One client serves every post made through PostAsync for the lifetime of this service
    /// instance.
    /// </summary>
    private readonly HttpClient _httpClient = new HttpClient();

    public async Task SendDownAlertAsync(string websiteName, string url, string error, int retryCount)
    {
        // Down alerts pass the retry count through so SendAsync can append it to the error text.
        await SendAsync(
            title: "🔴 **Website DOWN**",
            websiteName: websiteName,
            url: url,
            details: error,
            retryCount: retryCount,
            color: 15548997  // Rot
        );
    }

    public async Task SendSslWarningAsync(
    string websiteName,
    string url,
    int daysRemaining,
    DateTime? expiresAt)
    {
        // Settings are loaded anew for each warning, so the switch and URL in effect at send time
        // decide whether anything goes out.
        var settings = SettingsService.Load();

        if (!settings.EnableDiscordAlerts)
            return;

        if (string.IsNullOrWhiteSpace(settings.DiscordWebhookUrl))
            return;

        // Without a known expiry the field shows a placeholder text instead of a date in
        // day.month.year form.
        var expiresText = expiresAt.HasValue
            ? expiresAt.Value.ToString("dd.MM.yyyy")
            : "unbekannt";

        // System.Text.Json keeps property names as written, so these lower-case names become the
        // JSON keys of the webhook body; timestamp is the current UTC time in round-trip ISO 8601
        // form.
        var payload = new
        {
            embeds = new[]
            {
            new
            {
                title = "🟡 SSL-Zertifikat läuft bald ab",
                description =
                    $"Das SSL-Zertifikat läuft in **{daysRemaining} Tagen** ab.",
                color = 16705372,
                fields = new[]
                {
                    new
                    {
                        name = "Website",
                        value = websiteName,
                        inline = true
                    },
                    new
                    {
                        name = "URL",
                        value = url,
                        inline = false
                    },
                    new
                    {
                        name = "Läuft ab am",
                        value = expiresText,
                        inline = true
                    }
                },
                timestamp = DateTime.UtcNow.ToString("o")
            }
        }
        };

        await PostWithOwnClientAsync(
            settings.DiscordWebhookUrl,
            payload);
    }

    private async Task PostWithOwnClientAsync(
    string webhookUrl,
    object payload)
    {
        try
        {
            var json = JsonSerializer.Serialize(payload);

            // This client is disposed when the method leaves, after the post has finished.
            using var client = new HttpClient();

            var content = new StringContent(
                json,
                Encoding.UTF8,
                "application/json");

            await client.PostAsync(webhookUrl, content);
        }
        catch
        {
            // SSL-Warnung niemals wegen Discord blockieren
        }
    }

    public async Task SendRecoveryAlertAsync(string websiteName, string url, string downtimeText)
    {
        // A retry count of 0 keeps the failed-attempts line out of the recovery message.
        await SendAsync(
            title: "🟢 **Website wieder ONLINE**",
            websiteName: websiteName,
            url: url,
            details: $"Ausfallzeit: {downtimeText}",
            retryCount: 0,
            color: 5763719  // Grün
        );
    }

    /// <summary>
    /// Posts to the URL passed in rather than the saved one and ignores the enable switch, so any
    /// URL can be checked independently of the stored settings.
    /// </summary>
    public async Task SendTestAsync(string webhookUrl)
    {
        var payload = new
        {
            embeds = new[]
            {
                new
                {
                    title = "✅ Uptime Monitor Test",
                    description = "Die Discord-Benachrichtigung funktioniert.",
                    color = 5793266  // Blau
                }
            }
        };

        await PostAsync(webhookUrl, payload);
    }

    private async Task SendAsync(
    string title,
    string websiteName,
    string url,
    string details,
    int retryCount,
    int color)
    {
        // Loading here on every alert means a change to the switch or URL takes effect with the
        // next alert.
        var settings = SettingsService.Load();

        // Globale Deaktivierung beachten
        if (!settings.EnableDiscordAlerts)
            return;

        if (string.IsNullOrWhiteSpace(settings.DiscordWebhookUrl))
            return;

        var finalDetails = details;

        // Example: error "Timeout" with retryCount 3 becomes "Timeout", a line break, then
        // "Fehlversuche: **3**"; at 0 or below nothing is added.
        if (retryCount > 0)
        {
            finalDetails += $"\nFehlversuche: **{retryCount}**";
        }

        var payload = new
        {
            embeds = new[]
            {
            new
            {
                title = title,
                description = finalDetails,
                color = color,
                fields = new[]
                {
                    new
                    {
                        name = "Website",
                        value = websiteName,
                        inline = true
                    },
                    new
                    {
                        name = "URL",
                        value = url,
                        inline = false
                    }
                },
                timestamp = DateTime.UtcNow.ToString("o")
            }
        }
        };

        await PostAsync(settings.DiscordWebhookUrl, payload);
    }

    private async Task PostAsync(string webhookUrl, object payload)
    {
        try
        {
            var json = JsonSerializer.Serialize(payload);

            var content = new StringContent(
                json,
                Encoding.UTF8,
                "application/json");

            // Only the send is awaited; the response body and status are not read.
            await _httpClient.PostAsync(webhookUrl, content);
        }
        catch
        {
            // Absichtlich kein Crash bei Discord-Problemen
        }
    }
}
