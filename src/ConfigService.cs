/*
 * Keeps the monitored sites in config.json under LocalApplicationData\UptimeMonitor and creates
 * that folder on construction and again before each save. LoadSites returns an empty list when the
 * file is missing, contains JSON null, or cannot be read or parsed, and shows a warning only in
 * the last case. SaveSites copies the persisted fields of each site into fresh objects and
 * replaces the file with indented JSON. Neither method throws on I/O or JSON errors; both report
 * them through a message box instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;


namespace UptimeMonitor;

public class ConfigService
{
    private readonly string _configDirectory;
    private readonly string _configPath;

    public ConfigService()
    {
        _configDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "UptimeMonitor");

        _configPath = Path.Combine(_configDirectory, "config.json");
        Directory.CreateDirectory(_configDirectory);
    }

    public List<MonitoredSite> LoadSites()
    {
        // A missing file returns an empty list without showing the warning box.
        if (!File.Exists(_configPath))
            return new List<MonitoredSite>();

        try
        {
            var json = File.ReadAllText(_configPath);
            // Case-insensitive matching lets the names written by SaveSites, or the same names in
            // any other casing, map onto the properties.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // A file containing only null deserializes to null, hence the fallback.
            return JsonSerializer.Deserialize<List<MonitoredSite>>(json, options)
                   ?? new List<MonitoredSite>();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Die gespeicherten Websites konnten nicht geladen werden.\n\n" + ex.Message,
                "Fehler beim Laden",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return new List<MonitoredSite>();
        }
    }

    public void SaveSites(List<MonitoredSite> sites)
    {
        try
        {
            // The folder is created again in case it was removed after construction.
            Directory.CreateDirectory(_configDirectory);

            var persistedSites = new List<MonitoredSite>();

            foreach (var site in sites)
            {
                // Only the fields listed here are written; runtime state such as the timer, the
                // in-progress flags and the maintenance fields is not part of the saved copy.
                persistedSites.Add(new MonitoredSite
                {
                    Id = site.Id,
                    Name = site.Name,
                    Url = site.Url,
                    CheckIntervalMinutes = site.CheckIntervalMinutes,
                    IsActive = site.IsActive,
                    RetryCount = site.RetryCount,
                    RetryDelaySeconds = site.RetryDelaySeconds,
                    RequestTimeoutSeconds = site.RequestTimeoutSeconds,
                    MustContain = site.MustContain,
                    MustNotContain = site.MustNotContain,
                    ExpectedStatusCode = site.ExpectedStatusCode,
                    SslWarningEnabled = site.SslWarningEnabled,
                    SslWarningDays = site.SslWarningDays,
                    LastChecked = site.LastChecked,
                    IsUp = site.IsUp,
                    ResponseTimeMs = site.ResponseTimeMs,
                    StatusCode = site.StatusCode
                });
            }

            // No naming policy is set, so properties are written under their C# names.
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(persistedSites, options);

            // The whole file is rewritten, so the list passed in must contain every site that
            // should be kept.
            File.WriteAllText(_configPath, json);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Die Websites konnten nicht gespeichert werden.\n\n" + ex.Message,
                "Fehler beim Speichern",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
