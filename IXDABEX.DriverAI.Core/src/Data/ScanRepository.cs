/*
 * Stores scans in SQLite and reads them back. Save writes one Scans row with the counts and one
 * ScanResults row per item, holding that item serialized with the shared Json.Options. Both writes
 * happen in a single transaction, so an exception before Commit leaves no partial scan. List and
 * GetLatest read only the summary columns, newest first, while GetItems deserializes the
 * per-device items of one scan. Each call opens and disposes its own connection.
 */
using System.Globalization;
using System.Text.Json;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Core.Data;

/// <summary>Resumen persistido de un escaneo (sin los ítems pesados).</summary>
public sealed record ScanSummary(
    Guid Id, DateTimeOffset StartedAt, DateTimeOffset? FinishedAt,
    ScanOutcome Outcome, int Devices, int Outdated, int Stable, int Problems, string? CatalogStatus);

public sealed class ScanRepository
{
    private readonly IxdabexDatabase _db;
    public ScanRepository(IxdabexDatabase db) => _db = db;

    public void Save(ScanResult scan)
    {
        using var conn = _db.Open();
        using var tx = conn.BeginTransaction();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // INSERT OR REPLACE means saving again with the same ScanId overwrites that Scans row
            // instead of failing on the primary key.
            cmd.CommandText = """
                INSERT OR REPLACE INTO Scans(Id, StartedAt, FinishedAt, Outcome, DeviceCount, OutdatedCount, StableCount, ProblemCount, CatalogStatus, Error)
                VALUES ($id,$s,$f,$o,$dc,$oc,$sc,$pc,$cs,$e)
                """;
            cmd.Parameters.AddWithValue("$id", scan.ScanId.ToString());
            // The "O" round-trip format keeps the offset, and List parses it back with the
            // invariant culture.
            cmd.Parameters.AddWithValue("$s", scan.StartedAt.ToString("O"));
            // A null FinishedAt becomes SQL NULL, which List maps back to null.
            cmd.Parameters.AddWithValue("$f", (object?)scan.FinishedAt?.ToString("O") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$o", scan.Outcome.ToString());
            // DeviceCount is the number of items in the scan, not a separately tracked value.
            cmd.Parameters.AddWithValue("$dc", scan.Items.Count);
            cmd.Parameters.AddWithValue("$oc", scan.OutdatedCount);
            cmd.Parameters.AddWithValue("$sc", scan.StableCount);
            cmd.Parameters.AddWithValue("$pc", scan.ProblemCount);
            cmd.Parameters.AddWithValue("$cs", (object?)scan.CatalogStatus ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$e", (object?)scan.Error ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
        foreach (var item in scan.Items)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO ScanResults(ScanId, DeviceInstanceId, ItemJson) VALUES ($s,$d,$j)";
            cmd.Parameters.AddWithValue("$s", scan.ScanId.ToString());
            cmd.Parameters.AddWithValue("$d", item.Device.InstanceId);
            cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(item, Json.Options));
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Returns null when the Scans table is empty, because List(1) then yields no rows.
    /// </summary>
    public ScanSummary? GetLatest() => List(1).FirstOrDefault();

    public IReadOnlyList<ScanSummary> List(int max)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // Sorting compares the stored StartedAt text, not parsed dates. In SQLite a negative LIMIT
        // means no limit, so max = -1 returns every scan.
        cmd.CommandText = "SELECT Id, StartedAt, FinishedAt, Outcome, DeviceCount, OutdatedCount, StableCount, ProblemCount, CatalogStatus " +
                          "FROM Scans ORDER BY StartedAt DESC LIMIT $m";
        cmd.Parameters.AddWithValue("$m", max);
        using var r = cmd.ExecuteReader();
        var list = new List<ScanSummary>();
        while (r.Read())
            list.Add(new ScanSummary(
                Guid.Parse(r.GetString(0)),
                DateTimeOffset.Parse(r.GetString(1), CultureInfo.InvariantCulture),
                r.IsDBNull(2) ? null : DateTimeOffset.Parse(r.GetString(2), CultureInfo.InvariantCulture),
                Enum.Parse<ScanOutcome>(r.GetString(3)),
                r.GetInt32(4), r.GetInt32(5), r.GetInt32(6), r.GetInt32(7),
                r.IsDBNull(8) ? null : r.GetString(8)));
        return list;
    }

    public IReadOnlyList<DriverScanItem> GetItems(Guid scanId)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // There is no ORDER BY, so item order is whatever SQLite returns, and an unknown scanId
        // yields an empty list.
        cmd.CommandText = "SELECT ItemJson FROM ScanResults WHERE ScanId = $s";
        cmd.Parameters.AddWithValue("$s", scanId.ToString());
        using var r = cmd.ExecuteReader();
        var list = new List<DriverScanItem>();
        while (r.Read())
        {
            var item = JsonSerializer.Deserialize<DriverScanItem>(r.GetString(0), Json.Options);
            // A stored JSON literal null deserializes to null and is skipped.
            if (item is not null) list.Add(item);
        }
        return list;
    }
}
