/*
 * Holds the ordered list of schema migrations for the SQLite database. Each entry is a version
 * number, a name and a SQL script with several statements. Version 1 creates every table the data
 * layer uses, including Scans, ScanResults, AuditLogs and Settings, which the repositories in this
 * folder read and write. Version 2 only adds the PerformanceSamples table and its time index.
 * Timestamps live in TEXT columns, and the repositories here write them as round-trip "O" strings.
 */
namespace IXDABEX.DriverAI.Core.Data;

/// <summary>
/// Migraciones incrementales. Aditivas-only: nunca se editan migraciones ya publicadas; los cambios
/// van en una nueva versión.
/// </summary>
internal static class Migrations
{
    /// <summary>
    /// Versions ascend from 1, and each script is SQLite DDL whose statements are separated by
    /// semicolons. The CREATE statements have no IF NOT EXISTS, so running a script a second time
    /// on the same database fails because its tables already exist. The ON DELETE CASCADE clauses
    /// only fire when the connection enables foreign-key enforcement, which SQLite leaves off by
    /// default. For example, deleting a Scans row then removes its ScanResults rows.
    /// RepairExecutions references RepairProcedures without a cascade, so with enforcement on, a
    /// procedure that has executions cannot be deleted.
    /// </summary>
    public static readonly IReadOnlyList<(int Version, string Name, string Sql)> All =
    [
        (1, "esquema_inicial", """
            CREATE TABLE Devices (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                InstanceId TEXT NOT NULL UNIQUE,
                Name TEXT NOT NULL,
                ClassName TEXT, ClassGuid TEXT, Manufacturer TEXT, Category TEXT,
                ProblemCode INTEGER NOT NULL DEFAULT 0,
                Present INTEGER NOT NULL DEFAULT 1,
                FirstSeen TEXT NOT NULL, LastSeen TEXT NOT NULL);
            CREATE TABLE HardwareIds (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                DeviceId INTEGER NOT NULL REFERENCES Devices(Id) ON DELETE CASCADE,
                Value TEXT NOT NULL, IsCompatibleId INTEGER NOT NULL DEFAULT 0, Rank INTEGER NOT NULL);
            CREATE INDEX IX_HardwareIds_Value ON HardwareIds(Value);
            CREATE TABLE InstalledDrivers (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                DeviceId INTEGER NOT NULL REFERENCES Devices(Id) ON DELETE CASCADE,
                InfName TEXT, Version TEXT, Date TEXT, Provider TEXT, IsSigned INTEGER, Signer TEXT,
                RecordedAt TEXT NOT NULL);
            CREATE INDEX IX_InstalledDrivers_Device ON InstalledDrivers(DeviceId);
            CREATE TABLE DriverPackages (
                Id TEXT PRIMARY KEY,
                Source TEXT NOT NULL, Manufacturer TEXT, Model TEXT, Version TEXT NOT NULL, Date TEXT,
                Sha256 TEXT, SizeBytes INTEGER, Signer TEXT, LocalPath TEXT, VerifiedAt TEXT,
                RedistributionAllowed INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE DriverCandidates (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                PackageId TEXT NOT NULL REFERENCES DriverPackages(Id) ON DELETE CASCADE,
                DeviceId INTEGER NOT NULL REFERENCES Devices(Id) ON DELETE CASCADE,
                MatchRank INTEGER NOT NULL, DiscoveredAt TEXT NOT NULL);
            CREATE TABLE CompatibilityResults (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CandidateId INTEGER NOT NULL REFERENCES DriverCandidates(Id) ON DELETE CASCADE,
                Classification TEXT NOT NULL, ChecksJson TEXT NOT NULL, EvaluatedAt TEXT NOT NULL);
            CREATE TABLE Scans (
                Id TEXT PRIMARY KEY,
                StartedAt TEXT NOT NULL, FinishedAt TEXT, Outcome TEXT NOT NULL,
                DeviceCount INTEGER, OutdatedCount INTEGER, StableCount INTEGER, ProblemCount INTEGER,
                CatalogStatus TEXT, Error TEXT);
            CREATE INDEX IX_Scans_StartedAt ON Scans(StartedAt);
            CREATE TABLE ScanResults (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ScanId TEXT NOT NULL REFERENCES Scans(Id) ON DELETE CASCADE,
                DeviceInstanceId TEXT NOT NULL, ItemJson TEXT NOT NULL);
            CREATE INDEX IX_ScanResults_Scan ON ScanResults(ScanId);
            CREATE TABLE Diagnostics (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CreatedAt TEXT NOT NULL, Topic TEXT NOT NULL, ReportJson TEXT NOT NULL);
            CREATE TABLE RepairProcedures (
                Id TEXT PRIMARY KEY, Category TEXT NOT NULL, Title TEXT NOT NULL, Version INTEGER NOT NULL);
            CREATE TABLE RepairExecutions (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ProcedureId TEXT NOT NULL REFERENCES RepairProcedures(Id),
                StartedAt TEXT NOT NULL, FinishedAt TEXT, Result TEXT NOT NULL, Verified INTEGER, Detail TEXT);
            CREATE TABLE Backups (
                Id TEXT PRIMARY KEY,
                CreatedAt TEXT NOT NULL, Kind TEXT NOT NULL, Path TEXT NOT NULL, ManifestSha256 TEXT,
                FileCount INTEGER NOT NULL DEFAULT 0, TotalBytes INTEGER NOT NULL DEFAULT 0,
                VerifiedAt TEXT, Note TEXT);
            CREATE TABLE BackupFiles (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                BackupId TEXT NOT NULL REFERENCES Backups(Id) ON DELETE CASCADE,
                RelativePath TEXT NOT NULL, Sha256 TEXT NOT NULL, SizeBytes INTEGER NOT NULL);
            CREATE INDEX IX_BackupFiles_Backup ON BackupFiles(BackupId);
            CREATE TABLE InstallJobs (
                Id TEXT PRIMARY KEY,
                PackageId TEXT, DeviceInstanceId TEXT NOT NULL, State TEXT NOT NULL,
                CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL, BackupId TEXT, Error TEXT);
            CREATE TABLE InstallEvents (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                JobId TEXT NOT NULL REFERENCES InstallJobs(Id) ON DELETE CASCADE,
                At TEXT NOT NULL, FromState TEXT NOT NULL, ToState TEXT NOT NULL, Reason TEXT);
            CREATE TABLE KnownIssues (
                Id TEXT PRIMARY KEY, Title TEXT NOT NULL, Severity TEXT NOT NULL,
                AffectedHardwareIds TEXT, AffectedVersion TEXT, Confirmed INTEGER NOT NULL DEFAULT 0, UpdatedAt TEXT NOT NULL);
            CREATE TABLE AiSessions (
                Id TEXT PRIMARY KEY, StartedAt TEXT NOT NULL, Agent TEXT, Title TEXT);
            CREATE TABLE AiActions (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SessionId TEXT NOT NULL REFERENCES AiSessions(Id) ON DELETE CASCADE,
                At TEXT NOT NULL, Role TEXT NOT NULL, Kind TEXT NOT NULL, Content TEXT NOT NULL, Approved INTEGER);
            CREATE INDEX IX_AiActions_Session ON AiActions(SessionId);
            CREATE TABLE Settings (
                Key TEXT PRIMARY KEY, Value TEXT NOT NULL, UpdatedAt TEXT NOT NULL);
            CREATE TABLE AuditLogs (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                At TEXT NOT NULL, Actor TEXT NOT NULL, Action TEXT NOT NULL, Target TEXT NOT NULL,
                Result TEXT NOT NULL, Detail TEXT);
            CREATE INDEX IX_AuditLogs_At ON AuditLogs(At);
            CREATE TABLE Licenses (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Token TEXT NOT NULL, Plan TEXT NOT NULL, ExpiresAt TEXT, LastValidatedAt TEXT, StoredAt TEXT NOT NULL);
            CREATE TABLE OfflineBundles (
                Id TEXT PRIMARY KEY, CreatedAt TEXT NOT NULL, Direction TEXT NOT NULL, Path TEXT NOT NULL,
                ManifestSha256 TEXT NOT NULL, Status TEXT NOT NULL);
            """),
        (2, "metricas_rendimiento", """
            CREATE TABLE PerformanceSamples (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                At TEXT NOT NULL, CpuPercent REAL, MemoryUsedPercent REAL, GpuPercent REAL, DiskPercent REAL);
            CREATE INDEX IX_PerformanceSamples_At ON PerformanceSamples(At);
            """),
    ];
}
