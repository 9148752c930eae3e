/*
 * Shows Windows app notifications for a site going down, coming back up, and a test message. The
 * down and up toasts carry "action" and "url" arguments for whatever handles activation. Each call
 * builds and shows one notification at once.
 */
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace UptimeMonitor;

public class NotificationService
{
    public void ShowDownAlert(string siteName, string url, int? statusCode)
    {
        // A missing status code is reported as timeout or connection failure, matching the checks
        // that return a null code in those cases.
        string errorText = statusCode.HasValue
            ? $"HTTP Status: {statusCode}"
            : "Status: Timeout oder Verbindungsfehler";

        var notification = new AppNotificationBuilder()
            .AddArgument("action", "open")
            .AddArgument("url", url)
            .AddText("🔴 Website ist nicht erreichbar")
            .AddText(siteName)
            .AddText(errorText)
            .BuildNotification();

        AppNotificationManager.Default.Show(notification);
    }

    public void ShowUpAlert(string siteName, string url)
    {
        var notification = new AppNotificationBuilder()
            .AddArgument("action", "open")
            .AddArgument("url", url)
            .AddText("🟢 Website ist wieder online")
            .AddText(siteName)
            .AddText(url)
            .BuildNotification();

        AppNotificationManager.Default.Show(notification);
    }

    public void ShowTestNotification()
    {
        var notification = new AppNotificationBuilder()
            .AddText("✅ Uptime Monitor funktioniert")
            .AddText("Windows-Notifications wurden erfolgreich eingerichtet.")
            .BuildNotification();

        AppNotificationManager.Default.Show(notification);
    }
}
