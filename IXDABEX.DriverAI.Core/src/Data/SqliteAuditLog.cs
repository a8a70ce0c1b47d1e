/*
 * Writes audit entries to the AuditLogs table and reads the newest back. Both methods run
 * synchronously, never consult the cancellation token and return already-completed tasks. The
 * timestamp is taken in UTC at write time, and the detail text passes through
 * PrivacyRedactor.Redact before it is stored.
 */
using System.Globalization;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Text;

namespace IXDABEX.DriverAI.Core.Data;

public sealed class SqliteAuditLog : IAuditLog
{
    private readonly IxdabexDatabase _db;
    public SqliteAuditLog(IxdabexDatabase db) => _db = db;

    public Task WriteAsync(string actor, string action, string target, string result, string? detail = null, CancellationToken ct = default)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO AuditLogs(At, Actor, Action, Target, Result, Detail) VALUES ($at,$ac,$a,$t,$r,$d)";
        cmd.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$ac", actor);
        cmd.Parameters.AddWithValue("$a", action);
        cmd.Parameters.AddWithValue("$t", target);
        cmd.Parameters.AddWithValue("$r", result);
        // If Redact returns null, the column gets SQL NULL, which ReadRecentAsync maps back to
        // null.
        cmd.Parameters.AddWithValue("$d", (object?)PrivacyRedactor.Redact(detail) ?? DBNull.Value);
        cmd.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<AuditEntry>> ReadRecentAsync(int max, CancellationToken ct = default)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // Ordering by Id follows insertion order, because AUTOINCREMENT ids only grow, rather than
        // by the At text.
        cmd.CommandText = "SELECT Id, At, Actor, Action, Target, Result, Detail FROM AuditLogs ORDER BY Id DESC LIMIT $m";
        cmd.Parameters.AddWithValue("$m", max);
        using var r = cmd.ExecuteReader();
        var list = new List<AuditEntry>();
        while (r.Read())
            list.Add(new AuditEntry(r.GetInt64(0), DateTimeOffset.Parse(r.GetString(1), CultureInfo.InvariantCulture),
                r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6)));
        return Task.FromResult<IReadOnlyList<AuditEntry>>(list);
    }
}
