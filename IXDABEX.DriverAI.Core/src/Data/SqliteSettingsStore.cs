/*
 * Keeps the whole AppSettings object as a single JSON document in the Settings row keyed "app".
 * Load falls back to a new AppSettings when the row is missing or its JSON deserializes to null.
 * Save upserts that row and then raises Changed.
 */
using IXDABEX.DriverAI.Core.Settings;

namespace IXDABEX.DriverAI.Core.Data;

public sealed class SqliteSettingsStore : ISettingsStore
{
    private readonly IxdabexDatabase _db;
    private const string Key = "app";

    public SqliteSettingsStore(IxdabexDatabase db) => _db = db;

    public event EventHandler<AppSettings>? Changed;

    public AppSettings Load()
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM Settings WHERE Key = $k";
        cmd.Parameters.AddWithValue("$k", Key);
        var json = cmd.ExecuteScalar() as string;
        return json is null
            ? new AppSettings()
            : System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json, Data.Json.Options) ?? new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO Settings(Key, Value, UpdatedAt) VALUES ($k, $v, $u) ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value, UpdatedAt = excluded.UpdatedAt";
        cmd.Parameters.AddWithValue("$k", Key);
        cmd.Parameters.AddWithValue("$v", System.Text.Json.JsonSerializer.Serialize(settings, Data.Json.Options));
        cmd.Parameters.AddWithValue("$u", DateTimeOffset.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
        // Changed fires synchronously, and only after ExecuteNonQuery returns. Handlers get the
        // result of settings.Clone() rather than the caller's instance.
        Changed?.Invoke(this, settings.Clone());
    }
}
