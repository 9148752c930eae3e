/*
 * Stores and reads an uptime monitor's history in a local SQLite file: individual check results,
 * outage incidents and planned maintenance windows. The constructor fixes the file location,
 * builds one connection string and creates the schema, so every later method can assume the tables
 * exist. Each public method opens its own short-lived connection and disposes it before returning,
 * so no connection or transaction is shared between calls. Every timestamp is written as UTC
 * round-trip text and turned back into local time when read, and the filters, sorting and cleanup
 * all depend on that text format.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace UptimeMonitor;

/// <summary>
/// Owns the database file; callers pass URLs, local or UTC times and limits, and get back plain
/// objects or tuples.
/// </summary>
public class DatabaseService
{
    /// <summary>
    /// Per-user application data folder; also the parent of the Backups folder used by
    /// CreateHistoryBackup.
    /// </summary>
    private readonly string _dataDirectory;
    /// <summary>
    /// Full path of uptime.db, kept separately so GetDatabaseStatistics can read the file size
    /// without opening SQLite.
    /// </summary>
    private readonly string _databasePath;
    /// <summary>
    /// Built once in the constructor and reused by every method to open a fresh connection.
    /// </summary>
    private readonly string _connectionString;

    public DatabaseService()
    {
        _dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "UptimeMonitor"
        );

        // Does nothing if the folder already exists, so building the service again is harmless.
        Directory.CreateDirectory(_dataDirectory);

        _databasePath = Path.Combine(_dataDirectory, "uptime.db");

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate
        };

        _connectionString = builder.ToString();

        //La ejecucion de el metodo que crea las tablas para que siempre este disponible la bd
        CreateTables();
    }

    private void CreateTables()
    {
        // The schema uses CREATE ... IF NOT EXISTS throughout, so running it on an existing
        // database leaves tables and data untouched.
        using var connection = new SqliteConnection(_connectionString);

        //Se abre la conexion con sqlite
        connection.Open();

        using var command = connection.CreateCommand();

        // All six statements go in one command text; the indexes match the lookups below: checks
        // by URL and time, open incidents by URL, and windows by URL and time range.
        command.CommandText =
        @"CREATE TABLE IF NOT EXISTS CheckLogs
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Url TEXT NOT NULL,
    CheckedAt TEXT NOT NULL,
    IsUp INTEGER NOT NULL,
    ResponseTimeMs INTEGER NOT NULL,
    StatusCode INTEGER NULL
);

CREATE INDEX IF NOT EXISTS IX_CheckLogs_Url_CheckedAt
ON CheckLogs (Url, CheckedAt);

CREATE TABLE IF NOT EXISTS incidents
(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    site_url TEXT NOT NULL,
    site_name TEXT NOT NULL,
    started_at TEXT NOT NULL,
    ended_at TEXT,
    duration_seconds INTEGER,
    error_message TEXT,
    status_code INTEGER,
    is_resolved INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX IF NOT EXISTS IX_Incidents_Url_Resolved
ON incidents (site_url, is_resolved);

CREATE TABLE IF NOT EXISTS MaintenanceWindows
(
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SiteUrl TEXT NOT NULL,
    SiteName TEXT NOT NULL,
    Title TEXT NOT NULL,
    StartsAt TEXT NOT NULL,
    EndsAt TEXT NOT NULL,
    CreatedAt TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS IX_MaintenanceWindows_Url_Time
ON MaintenanceWindows (SiteUrl, StartsAt, EndsAt);";

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Appends one check row; the timestamp is taken at insert time, not passed in by the caller.
    /// </summary>
    public void SaveCheck(
        string url,
        bool isUp,
        int responseTimeMs,
        int? statusCode)
    {
        using var connection = new SqliteConnection(_connectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"INSERT INTO CheckLogs
(
    Url,
    CheckedAt,
    IsUp,
    ResponseTimeMs,
    StatusCode
)
VALUES
(
    $url,
    $checkedAt,
    $isUp,
    $responseTimeMs,
    $statusCode
);";

        command.Parameters.AddWithValue("$url", url);

        // Round-trip "O" text of a UTC time always has the same width and ends in Z, so later
        // string comparisons and ORDER BY on CheckedAt follow chronological order.
        command.Parameters.AddWithValue(
            "$checkedAt",
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

        // SQLite has no boolean type; 1 means up and 0 means down, which is what every reader
        // compares against.
        command.Parameters.AddWithValue("$isUp", isUp ? 1 : 0);

        command.Parameters.AddWithValue("$responseTimeMs", responseTimeMs);

        // A null status code (for example, no HTTP response) must be sent as DBNull.Value; the
        // cast to object lets both branches of the conditional share a type.
        command.Parameters.AddWithValue(
            "$statusCode",
            statusCode.HasValue
                ? statusCode.Value
                : (object)DBNull.Value);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens a new unresolved incident and returns its row id. It does not check for an existing
    /// open incident, so duplicates for a URL are possible unless the caller checks GetOpenIncident
    /// first.
    /// </summary>
    public int StartIncident(
        string siteUrl,
        string siteName,
        string errorMessage,
        int? statusCode)
    {
        using var connection =
            new SqliteConnection(_connectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        // The INSERT and SELECT last_insert_rowid() run on the same connection in one command, so
        // the returned id is the row just inserted.
        command.CommandText =
        @"INSERT INTO incidents
(
    site_url,
    site_name,
    started_at,
    ended_at,
    duration_seconds,
    error_message,
    status_code,
    is_resolved
)
VALUES
(
    @siteUrl,
    @siteName,
    @startedAt,
    NULL,
    NULL,
    @errorMessage,
    @statusCode,
    0
);

SELECT last_insert_rowid();";

        command.Parameters.AddWithValue("@siteUrl", siteUrl);

        command.Parameters.AddWithValue("@siteName", siteName);

        command.Parameters.AddWithValue(
            "@startedAt",
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

        command.Parameters.AddWithValue("@errorMessage", errorMessage);

        command.Parameters.AddWithValue(
            "@statusCode",
            statusCode.HasValue
                ? statusCode.Value
                : (object)DBNull.Value);

        var result = command.ExecuteScalar();

        // ExecuteScalar returns the rowid as a 64-bit value; Convert.ToInt32 narrows it to the int
        // id used elsewhere.
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Resolves every open incident for the URL, not just one, stamping the same end time and final
    /// status code on each.
    /// </summary>
    public void CloseIncident(
        string siteUrl,
        int? statusCode)
    {
        using var connection =
            new SqliteConnection(_connectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        // julianday differences are in days, so multiplying by 86400 gives seconds: a gap of 0.5
        // days becomes 43200. The CAST drops any fractional second.
        command.CommandText =
        @"UPDATE incidents
SET
    ended_at = @endedAt,
    duration_seconds = CAST(
        (julianday(@endedAt) - julianday(started_at)) * 86400
        AS INTEGER
    ),
    status_code = @statusCode,
    is_resolved = 1
WHERE
    site_url = @siteUrl
    AND is_resolved = 0;";

        command.Parameters.AddWithValue(
            "@endedAt",
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

        // The stored status code is replaced by the closing one, or set to NULL when none is
        // given.
        command.Parameters.AddWithValue(
            "@statusCode",
            statusCode.HasValue
                ? statusCode.Value
                : (object)DBNull.Value);

        command.Parameters.AddWithValue("@siteUrl", siteUrl);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the oldest unresolved incident for the URL, or null when there is none.
    /// </summary>
    public Incident? GetOpenIncident(string siteUrl)
    {
        using var connection =
            new SqliteConnection(_connectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"SELECT
    id,
    site_url,
    site_name,
    started_at,
    ended_at,
    duration_seconds,
    error_message,
    status_code,
    is_resolved
FROM incidents
WHERE site_url = $siteUrl
  AND is_resolved = 0
ORDER BY julianday(started_at) ASC
LIMIT 1;";

        command.Parameters.AddWithValue("$siteUrl", siteUrl);

        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        // This mapping calls DateTime.Parse directly instead of ParseUtcToLocal, so unreadable
        // timestamp text throws here instead of falling back to the current time.
        return new Incident
        {
            Id = reader.GetInt32(0),
            SiteUrl = reader.GetString(1),
            SiteName = reader.GetString(2),
            StartedAt = DateTime.Parse(reader.GetString(3),CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime(),
            EndedAt = reader.IsDBNull(4)
                ? null
                : DateTime.Parse(
                    reader.GetString(4),
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime(),
            DurationSeconds = reader.IsDBNull(5)
                ? null
                : reader.GetInt32(5),
            ErrorMessage = reader.IsDBNull(6)
                ? string.Empty
                : reader.GetString(6),
            StatusCode = reader.IsDBNull(7)
                ? null
                : reader.GetInt32(7),
            IsResolved = reader.GetInt32(8) == 1
        };
    }
    
    /// <summary>
    /// Returns up to limit incidents across all sites, open or resolved, newest first.
    /// </summary>
    public List<Incident> GetRecentIncidents(int limit = 20)
    {
        List<Incident> incidents = new();

        using var connection =
            new SqliteConnection(
                _connectionString
            );

        connection.Open();

        using var command =
            connection.CreateCommand();

        command.CommandText =
        @"SELECT
    id,
    site_url,
    site_name,
    started_at,
    ended_at,
    duration_seconds,
    error_message,
    status_code,
    is_resolved
FROM incidents
ORDER BY started_at DESC
LIMIT @limit;";

        command.Parameters.AddWithValue(
            "@limit",
            limit
        );

        using var reader =
            command.ExecuteReader();

        while (reader.Read())
        {
            incidents.Add(new Incident
            {
                Id = reader.GetInt32(0),
                SiteUrl = reader.GetString(1),
                SiteName = reader.GetString(2),
                StartedAt = ParseUtcToLocal(reader.GetString(3)),
                EndedAt =
                    reader.IsDBNull(4)
                    ? null
                    : ParseUtcToLocal(reader.GetString(4)),
                DurationSeconds =
                    reader.IsDBNull(5)
                    ? null
                    : reader.GetInt32(5),
                ErrorMessage =
                    reader.IsDBNull(6)
                    ? string.Empty
                    : reader.GetString(6),
                StatusCode =
                    reader.IsDBNull(7)
                    ? null
                    : reader.GetInt32(7),
                IsResolved =
                    reader.GetInt32(8) == 1
            });
        }
        
        return incidents;
    }

    /// <summary>
    /// Returns the most recent count checks for one URL, newest first. Because SQLite treats a
    /// negative LIMIT as no limit, passing a negative count returns every check.
    /// </summary>
    public List<CheckLog> GetLastChecks(string url, int count = 1000)
    {
        List<CheckLog> checks = new();

        using var connection = new SqliteConnection(_connectionString);

        connection.Open();

        string sql = @"
            SELECT
                Id,
                Url,
                CheckedAt,
                IsUp,
                ResponseTimeMs,
                StatusCode
            FROM CheckLogs
            WHERE Url = $url
            ORDER BY CheckedAt DESC
            LIMIT $count;
        ";

        using var command = new SqliteCommand(sql, connection);

        command.Parameters.AddWithValue("$url", url);
        command.Parameters.AddWithValue("$count", count);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            checks.Add(new CheckLog
            {
                Id = reader.GetInt32(0),
                Url = reader.GetString(1),
                CheckedAt = ParseUtcToLocal(reader.GetString(2)),
                IsUp = reader.GetInt32(3) == 1,
                ResponseTimeMs = reader.GetInt32(4),
                StatusCode = reader.IsDBNull(5) ? null : reader.GetInt32(5)
            });
        }
        
        return checks;
    }

    /// <summary>
    /// Counts all checks and up checks for a URL, optionally only from fromUtc onward, and derives
    /// the percentage in C#.
    /// </summary>
    public (int TotalChecks, int UpChecks, double UptimePercent) GetUptimeStats(string url, DateTime? fromUtc)
    {
        using var connection = new SqliteConnection(_connectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        // Only the optional date filter changes the SQL text, and its value is still bound as a
        // parameter. The same pattern appears in GetDailyUptime and GetChecksForExport.
        string whereClause = "WHERE Url = $url";

        if (fromUtc != null)
        {
            whereClause += " AND CheckedAt >= $fromDate";

            // ToUniversalTime treats an Unspecified or Local value as local time, so the bound
            // text matches the stored UTC format and can be compared as a string.
            command.Parameters.AddWithValue(
                "$fromDate",
                fromUtc.Value.ToUniversalTime().ToString(
                    "O",
                    CultureInfo.InvariantCulture));
        }

        command.CommandText = $@"
        SELECT
            COUNT(*) AS TotalChecks,
            COALESCE(
                SUM(CASE WHEN IsUp = 1 THEN 1 ELSE 0 END),
                0
            ) AS UpChecks
        FROM CheckLogs
        {whereClause};
    ";

        command.Parameters.AddWithValue("$url", url);

        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            return (0, 0, 0);
        }

        int totalChecks =
            reader.IsDBNull(0)
                ? 0
                : reader.GetInt32(0);

        int upChecks =
            reader.IsDBNull(1)
                ? 0
                : reader.GetInt32(1);

        // Guards against dividing by zero. For example, 45 up out of 60 total gives 45 * 100.0 /
        // 60 = 75.0, and 0 checks gives 0.
        double uptimePercent =
            totalChecks == 0
                ? 0
                : (upChecks * 100.0 / totalChecks);

        return (totalChecks, upChecks, uptimePercent);
    }

    /// <summary>
    /// Copies the whole live database into a new file under Backups and returns that file's path.
    /// </summary>
    public string CreateHistoryBackup()
    {
        string backupDirectory = Path.Combine(_dataDirectory, "Backups");
        Directory.CreateDirectory(backupDirectory);

        string backupPath = Path.Combine(
            backupDirectory,
            $"uptime_before_cleanup_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.db");

        using var source = new SqliteConnection(_connectionString);
        source.Open();

        var destinationBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = backupPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };

        using var destination = new SqliteConnection(destinationBuilder.ToString());
        destination.Open();

        // SQLite's online backup copies every page from the open source into the destination,
        // replacing whatever the destination held.
        source.BackupDatabase(destination);
        return backupPath;
    }

    /// <summary>
    /// Deletes old checks and old resolved incidents in one transaction and returns both row
    /// counts.
    /// </summary>
    public (int CheckLogsDeleted, int IncidentsDeleted) CleanupHistory(
        DateTime checkCutoffUtc,
        DateTime incidentCutoffUtc)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        // Both deletes use this transaction, so they commit together. If either throws, disposing
        // the transaction without Commit rolls both back.
        using var transaction = connection.BeginTransaction();
        int checkLogsDeleted;
        int incidentsDeleted;

        using (var checkCommand = connection.CreateCommand())
        {
            checkCommand.Transaction = transaction;
            checkCommand.CommandText =
                @"DELETE FROM CheckLogs
WHERE julianday(CheckedAt) < julianday($cutoff);";

            checkCommand.Parameters.AddWithValue(
                "$cutoff",
                checkCutoffUtc.ToUniversalTime().ToString(
                    "O",
                    CultureInfo.InvariantCulture));

            checkLogsDeleted = checkCommand.ExecuteNonQuery();
        }

        using (var incidentCommand = connection.CreateCommand())
        {
            incidentCommand.Transaction = transaction;
            incidentCommand.CommandText =
                @"DELETE FROM incidents
WHERE is_resolved = 1
  AND ended_at IS NOT NULL
  AND julianday(ended_at) < julianday($cutoff);";

            incidentCommand.Parameters.AddWithValue(
                "$cutoff",
                incidentCutoffUtc.ToUniversalTime().ToString(
                    "O",
                    CultureInfo.InvariantCulture));

            incidentsDeleted = incidentCommand.ExecuteNonQuery();
        }

        transaction.Commit();
        return (checkLogsDeleted, incidentsDeleted);
    }

    /// <summary>
    /// Returns one uptime percentage per calendar day for a URL, newest day first.
    /// </summary>
    public List<(DateTime Date, double UptimePercent)> GetDailyUptime(string url, DateTime? fromUtc)
    {
        List<(DateTime Date, double UptimePercent)> dailyStats = new();

        using var connection = new SqliteConnection(_connectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        string whereClause = "WHERE Url = $url";

        if (fromUtc != null)
        {
            whereClause += " AND CheckedAt >= $fromDate";

            command.Parameters.AddWithValue(
                "$fromDate",
                fromUtc.Value.ToUniversalTime().ToString(
                    "O",
                    CultureInfo.InvariantCulture));
        }

        command.CommandText = $@"
        SELECT
            substr(CheckedAt, 1, 10) AS CheckDate,
            COALESCE(
                SUM(CASE WHEN IsUp = 1 THEN 1 ELSE 0 END) * 100.0
                / NULLIF(COUNT(*), 0),
                0
            ) AS UptimePercent
        FROM CheckLogs
        {whereClause}
        GROUP BY substr(CheckedAt, 1, 10)
        ORDER BY CheckDate DESC;
    ";

        command.Parameters.AddWithValue("$url", url);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // Rows whose date part cannot be parsed are skipped rather than stopping the loop. A
            // parsed date has Unspecified kind and is not shifted to local time.
            if (reader.IsDBNull(0) ||
                !DateTime.TryParse(
                    reader.GetString(0),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime date))
            {
                continue;
            }

            double uptimePercent =
                reader.IsDBNull(1)
                    ? 0
                    : reader.GetDouble(1);

            dailyStats.Add((date, uptimePercent));
        }
        
        return dailyStats;
    }

    /// <summary>
    /// Returns every check for a URL, optionally from fromUtc onward, newest first, with no row
    /// limit, for export.
    /// </summary>
    public List<CheckLog> GetChecksForExport(string url, DateTime? fromUtc)
    {
        List<CheckLog> logs = new();

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        string whereClause = "WHERE Url = $url";

        if (fromUtc != null)
        {
            whereClause += " AND CheckedAt >= $fromDate";

            command.Parameters.AddWithValue(
                "$fromDate",
                fromUtc.Value.ToUniversalTime().ToString(
                    "O",
                    CultureInfo.InvariantCulture));
        }

        command.CommandText = $@"
        SELECT
            Id,
            Url,
            CheckedAt,
            IsUp,
            ResponseTimeMs,
            StatusCode
        FROM CheckLogs
        {whereClause}
        ORDER BY CheckedAt DESC;
    ";

        command.Parameters.AddWithValue("$url", url);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            logs.Add(new CheckLog
            {
                Id = reader.GetInt32(0),
                Url = reader.GetString(1),
                CheckedAt = ParseUtcToLocal(reader.GetString(2)),
                IsUp = reader.GetInt32(3) == 1,
                ResponseTimeMs = reader.GetInt32(4),
                StatusCode =
                    reader.IsDBNull(5)
                        ? null
                        : reader.GetInt32(5)
            });
        }
        
        return logs;
    }

    /// <summary>
    /// Removes checks older than the cutoff. Unlike CleanupHistory, this compares the stored text
    /// directly, which only matches time order because both sides use the same UTC round-trip
    /// format.
    /// </summary>
    public int DeleteChecksOlderThan(DateTime cutoffUtc)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText = @"
        DELETE FROM CheckLogs
        WHERE CheckedAt < $cutoffUtc;
    ";

        command.Parameters.AddWithValue(
            "$cutoffUtc",
            cutoffUtc.ToUniversalTime().ToString(
                "O",
                CultureInfo.InvariantCulture));

        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Same rule as the incident half of CleanupHistory, but with a text comparison on ended_at and
    /// no transaction around it.
    /// </summary>
    public int DeleteResolvedIncidentsOlderThan(DateTime cutoffUtc)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText = @"
        DELETE FROM incidents
        WHERE is_resolved = 1
          AND ended_at IS NOT NULL
          AND ended_at < $cutoffUtc;
    ";

        command.Parameters.AddWithValue(
            "$cutoffUtc",
            cutoffUtc.ToUniversalTime().ToString(
                "O",
                CultureInfo.InvariantCulture));

        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// VACUUM rebuilds the file to reclaim space freed by deletes. SQLite does not allow VACUUM
    /// inside a transaction, so it runs on its own connection.
    /// </summary>
    public void VacuumDatabase()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText = "VACUUM;";

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the file size on disk plus the row counts of the checks and incidents tables.
    /// </summary>
    public (long FileSizeBytes, int TotalCheckLogs, int TotalIncidents) GetDatabaseStatistics()
    {
        // The size is read before the connection opens, and is 0 if the file is absent.
        long fileSizeBytes =
            File.Exists(_databasePath)
                ? new FileInfo(_databasePath).Length
                : 0;

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        int totalCheckLogs;
        int totalIncidents;

        using (var checkCommand = connection.CreateCommand())
        {
            checkCommand.CommandText =
                "SELECT COUNT(*) FROM CheckLogs;";

            totalCheckLogs =
                Convert.ToInt32(checkCommand.ExecuteScalar());
        }

        using (var incidentCommand = connection.CreateCommand())
        {
            incidentCommand.CommandText =
                "SELECT COUNT(*) FROM incidents;";

            totalIncidents =
                Convert.ToInt32(incidentCommand.ExecuteScalar());
        }

        return (fileSizeBytes, totalCheckLogs, totalIncidents);
    }

    /// <summary>
    /// Inserts a maintenance window and returns its new id; the start and end are converted from
    /// local time to UTC text before storage.
    /// </summary>
    public int CreateMaintenanceWindow(
        string siteUrl,
        string siteName,
        string title,
        DateTime startsAtLocal,
        DateTime endsAtLocal)
    {
        using var connection = new SqliteConnection(_connectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"INSERT INTO MaintenanceWindows
(
    SiteUrl,
    SiteName,
    Title,
    StartsAt,
    EndsAt,
    CreatedAt
)
VALUES
(
    $siteUrl,
    $siteName,
    $title,
    $startsAt,
    $endsAt,
    $createdAt
);

SELECT last_insert_rowid();";

        command.Parameters.AddWithValue("$siteUrl", siteUrl);
        command.Parameters.AddWithValue("$siteName", siteName);
        command.Parameters.AddWithValue("$title", title);

        // No check is made that the start comes before the end; GetActiveMaintenanceWindow only
        // matches a window whose start is at or before now and whose end is at or after now.
        command.Parameters.AddWithValue(
            "$startsAt",
            startsAtLocal.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));

        command.Parameters.AddWithValue(
            "$endsAt",
            endsAtLocal.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));

        command.Parameters.AddWithValue(
            "$createdAt",
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

        object? result = command.ExecuteScalar();
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Returns windows for one site, or for all sites when siteUrl is null, empty or whitespace,
    /// with the latest start first.
    /// </summary>
    public List<MaintenanceWindow> GetMaintenanceWindows(string? siteUrl = null)
    {
        List<MaintenanceWindow> windows = new();

        using var connection = new SqliteConnection(_connectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        if (string.IsNullOrWhiteSpace(siteUrl))
        {
            command.CommandText =
            @"SELECT
    Id,
    SiteUrl,
    SiteName,
    Title,
    StartsAt,
    EndsAt
FROM MaintenanceWindows
ORDER BY StartsAt DESC;";
        }
        else
        {
            command.CommandText =
            @"SELECT
    Id,
    SiteUrl,
    SiteName,
    Title,
    StartsAt,
    EndsAt
FROM MaintenanceWindows
WHERE SiteUrl = $siteUrl
ORDER BY StartsAt DESC;";

            command.Parameters.AddWithValue("$siteUrl", siteUrl);
        }

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            windows.Add(new MaintenanceWindow
            {
                Id = reader.GetInt32(0),
                SiteUrl = reader.GetString(1),
                SiteName = reader.GetString(2),
                Title = reader.GetString(3),
                StartsAt = ParseUtcToLocal(reader.GetString(4)),
                EndsAt = ParseUtcToLocal(reader.GetString(5))
            });
        }

        return windows;
    }

    /// <summary>
    /// Returns the window covering the current moment for the URL, or null.
    /// </summary>
    public MaintenanceWindow? GetActiveMaintenanceWindow(string siteUrl)
    {
        DateTime nowUtc = DateTime.UtcNow;

        using var connection = new SqliteConnection(_connectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"SELECT
    Id,
    SiteUrl,
    SiteName,
    Title,
    StartsAt,
    EndsAt
FROM MaintenanceWindows
WHERE
    SiteUrl = $siteUrl
    AND StartsAt <= $nowUtc
    AND EndsAt >= $nowUtc
ORDER BY StartsAt DESC
LIMIT 1;";

        command.Parameters.AddWithValue("$siteUrl", siteUrl);
        // Now is bound as the same UTC round-trip text as the stored columns, so the string
        // comparisons follow time order.
        command.Parameters.AddWithValue(
            "$nowUtc",
            nowUtc.ToString("O", CultureInfo.InvariantCulture));

        using var reader = command.ExecuteReader();

        if (!reader.Read())
        {
            return null;
        }

        return new MaintenanceWindow
        {
            Id = reader.GetInt32(0),
            SiteUrl = reader.GetString(1),
            SiteName = reader.GetString(2),
            Title = reader.GetString(3),
            StartsAt = ParseUtcToLocal(reader.GetString(4)),
            EndsAt = ParseUtcToLocal(reader.GetString(5))
        };
    }

    /// <summary>
    /// Deleting an id that does not exist affects no rows and does not throw.
    /// </summary>
    public void DeleteMaintenanceWindow(int id)
    {
        using var connection = new SqliteConnection(_connectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"DELETE FROM MaintenanceWindows
WHERE Id = $id;";

        command.Parameters.AddWithValue("$id", id);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores a new title, start and end for the window; like CreateMaintenanceWindow it takes
    /// local times and stores them as UTC text.
    /// </summary>
    public void UpdateMaintenanceWindow(
        int id,
        string title,
        DateTime startsAtLocal,
        DateTime endsAtLocal)
    {
        // An unknown id updates nothing; SiteUrl, SiteName and CreatedAt are left as they were.
        using var connection = new SqliteConnection(_connectionString);

        connection.Open();

        using var command = connection.CreateCommand();

        command.CommandText =
        @"UPDATE MaintenanceWindows
SET
    Title = $title,
    StartsAt = $startsAt,
    EndsAt = $endsAt
WHERE Id = $id;";

        command.Parameters.AddWithValue("$title", title);

        command.Parameters.AddWithValue(
            "$startsAt",
            startsAtLocal.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));

        command.Parameters.AddWithValue(
            "$endsAt",
            endsAtLocal.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));

        command.Parameters.AddWithValue("$id", id);

        command.ExecuteNonQuery();
    }
    
    /// <summary>
    /// Shared parser for stored timestamps: RoundtripKind keeps the Z suffix as UTC so ToLocalTime
    /// shifts the value correctly.
    /// </summary>
    private static DateTime ParseUtcToLocal(string dateText)
    {
        if (!DateTime.TryParse(
                dateText,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out DateTime parsed))
        {
            // Unparseable text falls back to the current local time instead of throwing, so one
            // bad row does not stop a whole list from loading.
            return DateTime.Now;
        }

        return parsed.ToLocalTime();
    }


    /// <summary>
    /// Sums checks across every URL, optionally from fromUtc onward, and returns up and down counts
    /// instead of a percentage.
    /// </summary>
    public (int UpChecks, int DownChecks) GetOverallUptimeStats(DateTime? fromUtc)
    {
        var sql = @"SELECT 
        COUNT(*) AS TotalChecks,
        SUM(CASE WHEN IsUp = 1 THEN 1 ELSE 0 END) AS UpChecks
    FROM CheckLogs
    WHERE (@FromUtc IS NULL OR CheckedAt >= @FromUtc)";
    
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
    
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue(
            "@FromUtc",
            fromUtc.HasValue
                ? fromUtc.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
                : (object)DBNull.Value);
    
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return (0, 0);

        // COUNT and SUM come back as 64-bit integers; SUM is NULL when no rows match, which maps
        // to 0. Convert.ToInt32 throws if a count exceeds the int range.
        int totalChecks = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetInt64(0));
        int upChecks = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetInt64(1));

        // Down checks are derived rather than counted: 100 total with 97 up gives (97, 3).
        return (upChecks, totalChecks - upChecks);
    }
}
