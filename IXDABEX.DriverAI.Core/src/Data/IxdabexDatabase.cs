/*
 * Opens short-lived SQLite connections to one database file, applies schema migrations recorded in
 * a SchemaVersions table, deletes rows older than given ages, and lists tables. Each public method
 * except Open opens its own connection through Open and disposes it before returning. Migrate
 * reads the current version first, then runs each newer migration in its own transaction together
 * with its version record.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace IXDABEX.DriverAI.Core.Data;

/// <summary>
/// Local database access, opened and closed per operation.
/// </summary>
public sealed class IxdabexDatabase
{
    private readonly string _connectionString;

    public IxdabexDatabase(string connectionString) => _connectionString = connectionString;

    public static IxdabexDatabase ForFile(string path)
    {
        // Creates the parent folder of the absolute path so that SQLite can create the file on
        // first open.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };
        return new IxdabexDatabase(builder.ToString());
    }

    /// <summary>Default location: under the user's local app data.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IXDABEX Technologies", "IXDABEX Driver AI", "ixdabex.db");

    public SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        using var pragma = c.CreateCommand();
        // WAL is fine here because we are local-only and bound to a single user.
        pragma.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL;";
        pragma.ExecuteNonQuery();
        return c;
    }

    public int CurrentVersion()
    {
        using var c = Open();
        EnsureVersionTable(c);
        using var cmd = c.CreateCommand();
        // COALESCE turns an empty table into 0, so a fresh database reports version 0.
        cmd.CommandText = "SELECT COALESCE(MAX(Version), 0) FROM SchemaVersions";
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>Apply every migration that has not yet been applied. Returns count applied.</summary>
    public int Migrate()
    {
        using var c = Open();
        EnsureVersionTable(c);
        // Example: with version 3 recorded and migrations 1 to 5 defined, only 4 and then 5 run,
        // and 2 is returned.
        var current = CurrentVersion();
        var applied = 0;
        foreach (var (version, name, sql) in Migrations.All.Where(m => m.Version > current).OrderBy(m => m.Version))
        {
            // The migration SQL and its SchemaVersions row commit together. A failing migration
            // rolls back and stays unrecorded, while earlier ones remain committed, and the next
            // call resumes from it.
            using var tx = c.BeginTransaction();
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            using (var rec = c.CreateCommand())
            {
                rec.Transaction = tx;
                rec.CommandText = "INSERT INTO SchemaVersions(Version, Name, AppliedAt) VALUES ($v, $n, $a)";
                rec.Parameters.AddWithValue("$v", version);
                rec.Parameters.AddWithValue("$n", name);
                rec.Parameters.AddWithValue("$a", DateTimeOffset.UtcNow.ToString("O"));
                rec.ExecuteNonQuery();
            }
            tx.Commit();
            applied++;
        }
        return applied;
    }

    /// <summary>
    /// Apply the retention policy. Returns the number of removed rows.
    /// </summary>
    public int ApplyRetention(TimeSpan auditRetention, TimeSpan scanRetention, TimeSpan metricsRetention)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        // Each cutoff is now minus its retention. A 30-day audit retention deletes AuditLogs rows
        // whose At is before the moment 30 days ago. All three deletes share one transaction, so
        // if one throws, none is kept.
        var removed = Exec(c, tx, "DELETE FROM AuditLogs WHERE At < $t", DateTimeOffset.UtcNow - auditRetention)
                    + Exec(c, tx, "DELETE FROM Scans WHERE StartedAt < $t", DateTimeOffset.UtcNow - scanRetention)
                    + Exec(c, tx, "DELETE FROM PerformanceSamples WHERE At < $t", DateTimeOffset.UtcNow - metricsRetention);
        tx.Commit();
        return removed;
    }

    public IReadOnlyList<string> ListTables()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name";
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    private static int Exec(SqliteConnection c, SqliteTransaction tx, string sql, DateTimeOffset t)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // The cutoff is bound as round-trip "O" text, the form the rows are written in, so the SQL
        // compares strings.
        cmd.Parameters.AddWithValue("$t", t.ToString("O"));
        return cmd.ExecuteNonQuery();
    }

    private static void EnsureVersionTable(SqliteConnection c)
    {
        using var cmd = c.CreateCommand();
        // IF NOT EXISTS lets this run on every call. Version as the primary key rejects a second
        // record of the same version.
        cmd.CommandText =
            "CREATE TABLE IF NOT EXISTS SchemaVersions (" +
            "Version INTEGER PRIMARY KEY, Name TEXT NOT NULL, AppliedAt TEXT NOT NULL)";
        cmd.ExecuteNonQuery();
    }
}
