/*
 * Stores and reads backup records with their file lists, install jobs and their state changes,
 * performance samples, and AI sessions and actions, in the database from IxdabexDatabase. Each
 * repository holds that one instance and opens a fresh connection per call. Timestamps are written
 * as round-trip "O" strings and parsed back with the invariant culture, and null optional values
 * become SQL NULL. Saving a backup is the one multi-statement write wrapped in a transaction. The
 * other writes are single statements, so a job upsert and its event commit separately.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace IXDABEX.DriverAI.Core.Data;

public sealed record BackupRecord(
    string Id,
    DateTimeOffset CreatedAt,
    string Kind,
    string Path,
    string? ManifestSha256,
    int FileCount,
    long TotalBytes,
    DateTimeOffset? VerifiedAt,
    string? Note);

public sealed class BackupRepository
{
    private readonly IxdabexDatabase _db;
    public BackupRepository(IxdabexDatabase db) => _db = db;

    public void Save(BackupRecord b, IEnumerable<(string Rel, string Sha, long Size)> files)
    {
        using var c = _db.Open();
        // The backup row and all its file rows commit together, so a failure on any file leaves
        // none of them stored. INSERT OR REPLACE overwrites an existing backup row with the same
        // Id.
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText =
                "INSERT OR REPLACE INTO Backups(Id, CreatedAt, Kind, Path, ManifestSha256, FileCount, TotalBytes, VerifiedAt, Note) " +
                "VALUES ($i,$c,$k,$p,$m,$f,$t,$v,$n)";
            cmd.Parameters.AddWithValue("$i", b.Id);
            cmd.Parameters.AddWithValue("$c", b.CreatedAt.ToString("O"));
            cmd.Parameters.AddWithValue("$k", b.Kind);
            cmd.Parameters.AddWithValue("$p", b.Path);
            // Casting to object? lets a null fall through to DBNull.Value, which stores SQL NULL.
            cmd.Parameters.AddWithValue("$m", (object?)b.ManifestSha256 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$f", b.FileCount);
            cmd.Parameters.AddWithValue("$t", b.TotalBytes);
            cmd.Parameters.AddWithValue("$v", (object?)b.VerifiedAt?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$n", (object?)b.Note ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        // files is enumerated once, inside the transaction. An empty sequence stores only the
        // backup row.
        foreach (var f in files)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO BackupFiles(BackupId, RelativePath, Sha256, SizeBytes) VALUES ($b,$r,$h,$s)";
            cmd.Parameters.AddWithValue("$b", b.Id);
            cmd.Parameters.AddWithValue("$r", f.Rel);
            cmd.Parameters.AddWithValue("$h", f.Sha);
            cmd.Parameters.AddWithValue("$s", f.Size);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Reads every backup, newest first by the CreatedAt text. LastVerifiedDriverBackup relies on
    /// this order: its first verified "drivers" row is the most recent. It returns that row's
    /// CreatedAt, not its VerifiedAt, or null when no row matches.
    /// </summary>
    public IReadOnlyList<BackupRecord> List()
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id, CreatedAt, Kind, Path, ManifestSha256, FileCount, TotalBytes, VerifiedAt, Note FROM Backups ORDER BY CreatedAt DESC";
        using var r = cmd.ExecuteReader();
        var list = new List<BackupRecord>();
        while (r.Read())
            list.Add(new BackupRecord(
                r.GetString(0),
                DateTimeOffset.Parse(r.GetString(1), CultureInfo.InvariantCulture),
                r.GetString(2),
                r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4),
                r.GetInt32(5),
                r.GetInt64(6),
                r.IsDBNull(7) ? null : DateTimeOffset.Parse(r.GetString(7), CultureInfo.InvariantCulture),
                r.IsDBNull(8) ? null : r.GetString(8)));
        return list;
    }

    /// <summary>Latest verified backup of all drivers (kind "drivers").</summary>
    public DateTimeOffset? LastVerifiedDriverBackup()
        => List().Where(b => b.VerifiedAt is not null && b.Kind == "drivers").Select(b => (DateTimeOffset?)b.CreatedAt).FirstOrDefault();
}

public sealed class InstallJobRepository
{
    private readonly IxdabexDatabase _db;
    public InstallJobRepository(IxdabexDatabase db) => _db = db;

    /// <summary>
    /// A new Id gets CreatedAt and UpdatedAt both set to the same now. An existing Id has only
    /// State, UpdatedAt, BackupId and Error replaced, so the package, device and creation time from
    /// the first call are kept. Passing null for backupId or error clears a stored value.
    /// </summary>
    public void Upsert(Guid id, string? packageId, string deviceInstanceId, string state, string? backupId, string? error)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText =
            "INSERT INTO InstallJobs(Id, PackageId, DeviceInstanceId, State, CreatedAt, UpdatedAt, BackupId, Error)\n" +
            "VALUES ($i,$p,$d,$s,$n,$n,$b,$e)\n" +
            "ON CONFLICT(Id) DO UPDATE SET State = excluded.State, UpdatedAt = excluded.UpdatedAt, BackupId = excluded.BackupId, Error = excluded.Error";
        cmd.Parameters.AddWithValue("$i", id.ToString());
        cmd.Parameters.AddWithValue("$p", (object?)packageId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$d", deviceInstanceId);
        cmd.Parameters.AddWithValue("$s", state);
        cmd.Parameters.AddWithValue("$n", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$b", (object?)backupId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$e", (object?)error ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Appends one transition row per call with its own timestamp. It uses a separate connection
    /// and transaction from Upsert, so nothing here ties the event to the job's state update.
    /// </summary>
    public void AddEvent(Guid jobId, string from, string to, string? reason)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO InstallEvents(JobId, At, FromState, ToState, Reason) VALUES ($j,$a,$f,$t,$r)";
        cmd.Parameters.AddWithValue("$j", jobId.ToString());
        cmd.Parameters.AddWithValue("$a", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$f", from);
        cmd.Parameters.AddWithValue("$t", to);
        cmd.Parameters.AddWithValue("$r", (object?)reason ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns at most max jobs, most recently updated first. The State column comes back as Phase
    /// and CreatedAt as StartedAt. SQLite treats a negative LIMIT as no limit.
    /// </summary>
    public IReadOnlyList<(string Id, string? Package, string Device, string Phase, DateTimeOffset StartedAt, DateTimeOffset UpdatedAt, string? Error)> List(int max)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id, PackageId, DeviceInstanceId, State, CreatedAt, UpdatedAt, Error FROM InstallJobs ORDER BY UpdatedAt DESC LIMIT $m";
        cmd.Parameters.AddWithValue("$m", max);
        using var r = cmd.ExecuteReader();
        var list = new List<(string, string?, string, string, DateTimeOffset, DateTimeOffset, string?)>();
        while (r.Read())
            list.Add((r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1), r.GetString(2), r.GetString(3),
                DateTimeOffset.Parse(r.GetString(4), CultureInfo.InvariantCulture),
                DateTimeOffset.Parse(r.GetString(5), CultureInfo.InvariantCulture),
                r.IsDBNull(6) ? null : r.GetString(6)));
        return list;
    }
}

public sealed class PerformanceRepository
{
    private readonly IxdabexDatabase _db;
    public PerformanceRepository(IxdabexDatabase db) => _db = db;

    /// <summary>
    /// Stores one sample at the caller-given time rather than now. A metric passed as null is
    /// stored as NULL, not zero. IxdabexDatabase.ApplyRetention later deletes these rows by At.
    /// </summary>
    public void Add(DateTimeOffset at, double? cpu, double? mem, double? gpu, double? disk)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO PerformanceSamples(At, CpuPercent, MemoryUsedPercent, GpuPercent, DiskPercent) VALUES ($a,$c,$m,$g,$d)";
        cmd.Parameters.AddWithValue("$a", at.ToString("O"));
        cmd.Parameters.AddWithValue("$c", (object?)cpu ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$m", (object?)mem ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$g", (object?)gpu ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$d", (object?)disk ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
}

public sealed class AiSessionRepository
{
    private readonly IxdabexDatabase _db;
    public AiSessionRepository(IxdabexDatabase db) => _db = db;

    /// <summary>
    /// INSERT OR IGNORE turns repeat calls with an existing Id into no-ops. The first StartedAt,
    /// agent and title are kept, and a later title is not applied.
    /// </summary>
    public void EnsureSession(Guid id, string agent, string? title)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT OR IGNORE INTO AiSessions(Id, StartedAt, Agent, Title) VALUES ($i,$s,$a,$t)";
        cmd.Parameters.AddWithValue("$i", id.ToString());
        cmd.Parameters.AddWithValue("$s", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$a", agent);
        cmd.Parameters.AddWithValue("$t", (object?)title ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Approved is stored as 1 for true, 0 for false, and NULL when not given.
    /// </summary>
    public void AddAction(Guid sessionId, string role, string kind, string content, bool? approved = null)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO AiActions(SessionId, At, Role, Kind, Content, Approved) VALUES ($s,$a,$r,$k,$c,$p)";
        cmd.Parameters.AddWithValue("$s", sessionId.ToString());
        cmd.Parameters.AddWithValue("$a", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$r", role);
        cmd.Parameters.AddWithValue("$k", kind);
        cmd.Parameters.AddWithValue("$c", content);
        cmd.Parameters.AddWithValue("$p", approved is null ? DBNull.Value : (approved.Value ? 1 : 0));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns up to max sessions, most recently started first. Each Id is read back with
    /// Guid.Parse, which throws on text that is not a GUID.
    /// </summary>
    public IReadOnlyList<(Guid Id, DateTimeOffset Start, string? Title)> ListSessions(int max)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id, StartedAt, Title FROM AiSessions ORDER BY StartedAt DESC LIMIT $m";
        cmd.Parameters.AddWithValue("$m", max);
        using var r = cmd.ExecuteReader();
        var list = new List<(Guid, DateTimeOffset, string?)>();
        while (r.Read())
            list.Add((Guid.Parse(r.GetString(0)),
                DateTimeOffset.Parse(r.GetString(1), CultureInfo.InvariantCulture),
                r.IsDBNull(2) ? null : r.GetString(2)));
        return list;
    }
}
