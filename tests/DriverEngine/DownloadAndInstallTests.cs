/*
 * Covers the path from download to install. The download engine is tested against a loopback HTTP
 * server and with requests refused up front. The install engine backs up the current driver,
 * installs a verified zip through pnputil and checks the device version. One migrated SQLite
 * database backs the audit log, the job repository and the backup repository the backup service
 * uses. The Probe reports a chosen driver version, which decides between completion and rollback,
 * and Zip places packages inside or outside the verified folder.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Install;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.DriverEngine;
using IXDABEX.DriverAI.Recovery;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Tests.DriverEngine;

public sealed class DownloadAndInstallTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ixdabex-inst-").FullName;
    private readonly SqliteAuditLog _audit;
    private readonly InstallJobRepository _jobs;
    private readonly BackupRepository _backupRepo;
    private readonly DriverBackupService _backups;
    /// <summary>
    /// One pnputil wrapper is shared by the backup service and every install engine.
    /// </summary>
    private readonly PnpUtil _pnp = new(new SafeProcessRunner());

    public DownloadAndInstallTests()
    {
        PnpStub.OnPath();
        var db = IxdabexDatabase.ForFile(Path.Combine(_dir, "t.db"));
        db.Migrate();
        _audit = new SqliteAuditLog(db);
        _jobs = new InstallJobRepository(db);
        _backupRepo = new BackupRepository(db);
        _backups = new DriverBackupService(_pnp, _backupRepo, _audit, Path.Combine(_dir, "backups"));
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The bytes the loopback server sends; their length and SHA-256 drive the download checks.
    /// </summary>
    private static readonly byte[] Package = Encoding.UTF8.GetBytes("IXDABEX driver package bytes");

    [Fact]
    public async Task Download_from_a_loopback_server_keeps_a_matching_hash_and_refuses_a_wrong_one()
    {
        int port;
        // Binding port 0 gets a free port from the OS; the probe stops so HttpListener can take
        // that port.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // Serves the same payload with its exact length to every request until the listener stops;
        // the task is never awaited.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var ctx = await server.GetContextAsync();
                ctx.Response.ContentLength64 = Package.Length;
                await ctx.Response.OutputStream.WriteAsync(Package);
                ctx.Response.Close();
            }
        });
        var engine = new SecureDownloadEngine(new HttpClient(), Path.Combine(_dir, "dl"), new DownloadOptions { AllowLoopbackHttpForTesting = true, MaxRetries = 1 });
        var url = new Uri($"http://127.0.0.1:{port}/pkg.zip");

        var good = await engine.DownloadAsync(new DownloadRequest("pkg-1", url, HashGuard.ComputeSha256(Package), Package.Length, "pkg.zip"), null, default);
        Assert.True(good.Success, good.Message);
        Assert.Equal(Path.Combine(engine.VerifiedDirectory, "pkg-1", "pkg.zip"), good.FilePath);
        Assert.Equal(Package, await File.ReadAllBytesAsync(good.FilePath!));

        // A hash of 64 zeros cannot match, so no verified folder is created for pkg-2 and the
        // partial folder is left empty.
        var bad = await engine.DownloadAsync(new DownloadRequest("pkg-2", url, new string('0', 64), null, "pkg.zip"), null, default);
        Assert.False(bad.Success);
        Assert.Contains("hash SHA-256 no coincide", bad.Message);
        Assert.False(Directory.Exists(Path.Combine(engine.VerifiedDirectory, "pkg-2")));
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(_dir, "dl", "partial")));

        // Declaring 4 bytes fewer than are served fails the download, and the partial file stays
        // within the declared size.
        var surplus = await engine.DownloadAsync(new DownloadRequest("pkg-3", url, HashGuard.ComputeSha256(Package), Package.Length - 4, "pkg.zip"), null, default);
        Assert.False(surplus.Success);
        Assert.True(new FileInfo(Path.Combine(_dir, "dl", "partial", "pkg-3.part")).Length <= Package.Length - 4);
    }

    /// <summary>
    /// Each row breaks one rule before any transfer: an http URL, credentials in the URL, a 'z'
    /// hash that is not hex, a 1 TiB size (1L &lt;&lt; 40), or a .. in the file name or id.
    /// </summary>
    [Theory]
    [InlineData("http://cdn.ixdabex.example/a.zip", 'a', 10L, "a.zip", "pkg", "Solo se permiten descargas HTTPS")]
    [InlineData("https://user:pw@cdn.ixdabex.example/a.zip", 'a', 10L, "a.zip", "pkg", "Solo se permiten descargas HTTPS")]
    [InlineData("https://cdn.ixdabex.example/a.zip", 'z', 10L, "a.zip", "pkg", "hash SHA-256 verificable")]
    [InlineData("https://cdn.ixdabex.example/a.zip", 'a', 1L << 40, "a.zip", "pkg", "tamaño máximo")]
    [InlineData("https://cdn.ixdabex.example/a.zip", 'a', 10L, "../a.zip", "pkg", "Nombre de archivo no válido")]
    [InlineData("https://cdn.ixdabex.example/a.zip", 'a', 10L, "a.zip", "../pkg", "Identificador de descarga no válido")]
    public async Task Download_requests_are_refused_before_any_transfer(string url, char hash, long size, string file, string id, string message)
    {
        var engine = new SecureDownloadEngine(new HttpClient(), Path.Combine(_dir, "dl"), new DownloadOptions { AllowLoopbackHttpForTesting = true });
        var r = await engine.DownloadAsync(new DownloadRequest(id, new Uri(url), new string(hash, 64), size, file), null, default);
        Assert.False(r.Success);
        Assert.Contains(message, r.Message);
    }

    // ---- DriverInstallEngine over DriverBackupService and the pnputil stand-in ----

    private static readonly DeviceInfo Device = new()
    {
        InstanceId = @"PCI\VEN_8086&DEV_2725&SUBSYS_00248086\3&11583659&0&A3",
        Name = "Intel Wi-Fi 6E AX210",
        HardwareIds = [@"PCI\VEN_8086&DEV_2725"],
        Driver = new InstalledDriver { InfName = "oem2.inf", Version = "22.250.1.2", Provider = "IXDABEX Sample Network" },
    };

    /// <summary>
    /// The default candidate and its Recommended result; refusal tests override only the part they
    /// check.
    /// </summary>
    private static readonly DriverCandidate Candidate = new() { Id = "ax210-23.60", Version = "23.60.0.10", Source = "IXDABEX Driver Cloud" };

    private static readonly CompatibilityResult Compatible = new()
    { CandidateId = Candidate.Id, DeviceInstanceId = Device.InstanceId, Classification = CompatibilityClass.Recommended };

    private sealed class Probe(string? version) : IInstalledDriverProbe
    {
        public Task<DeviceInfo?> GetDeviceAsync(string instanceId, CancellationToken ct)
            => Task.FromResult<DeviceInfo?>(Device with { Driver = Device.Driver! with { Version = version! } });
    }

    private string Verified => Path.Combine(_dir, "verified");
    private string Staging => Path.Combine(_dir, "staging");

    /// <summary>
    /// Writes folder/&lt;candidate id&gt;/pkg.zip with the given entry names, each holding the same
    /// INF text declaring class Net and version 23.60.0.10.
    /// </summary>
    private string Zip(string folder, params string[] entries)
    {
        var zip = Path.Combine(folder, Candidate.Id, "pkg.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        using var z = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var e in entries)
            using (var w = new StreamWriter(z.CreateEntry(e).Open())) w.Write("[Version]\nClass = Net\nProvider = IXDABEX\nDriverVer = 05/18/2024,23.60.0.10\n");
        return zip;
    }

    /// <summary>
    /// A new engine per call over the shared services; device, compatibility and approval default
    /// to the valid case, so each test changes only the input it checks.
    /// </summary>
    private Task<InstallReport> Install(string? probeVersion, string package, DeviceInfo? device = null, CompatibilityResult? compat = null, bool approved = true)
        => new DriverInstallEngine(_pnp, _backups, new Probe(probeVersion), _audit, _jobs, Staging, Verified)
            .InstallAsync(new InstallRequest(Guid.NewGuid(), device ?? Device, Candidate, compat ?? Compatible, package, approved), null, default);

    [Fact]
    public async Task Install_backs_up_installs_the_verified_package_and_checks_the_device()
    {
        var r = await Install("23.60.0.10", Zip(Verified, "ixnew/ixnew.inf", "ixnew/ixnew.cat"));

        Assert.True(r.Success, r.Message);
        // The steps list every state transition in order from approval to completion, with no
        // reboot needed.
        Assert.Equal(
            [InstallState.AwaitingApproval, InstallState.Validating, InstallState.BackingUp, InstallState.Installing, InstallState.VerifyingDevice, InstallState.Completed],
            r.Steps.Select(s => s.To));
        Assert.False(r.RebootRequired);
        var backup = Assert.Single(_backupRepo.List());
        Assert.Equal(backup.Id, r.BackupId);
        var job = Assert.Single(_jobs.List(10));
        Assert.Equal(("Completed", Candidate.Id, backup.Id), (job.Phase, job.Package, r.BackupId));
        // Staging is left empty after a successful install.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Staging));
        Assert.Contains("\"state\":\"Completed\"", JsonSerializer.Serialize(r, Json.Options));
    }

    [Fact]
    public async Task Install_rolls_back_to_the_backup_when_the_device_reports_another_version()
    {
        var r = await Install("22.250.1.2", Zip(Verified, "ixnew.inf"));

        Assert.False(r.Success);
        Assert.Equal(InstallState.RolledBack, r.State);
        // Skip(4) drops AwaitingApproval, Validating, BackingUp and Installing, which match the
        // successful run.
        Assert.Equal([InstallState.VerifyingDevice, InstallState.RollbackRequired, InstallState.RolledBack], r.Steps.Skip(4).Select(s => s.To));
        Assert.Contains("Se restauró el controlador anterior", r.Message);
        var audit = await _audit.ReadRecentAsync(50);
        Assert.Contains(audit, e => e.Action == "backup.restore" && e.Result == "ok" && e.Target == r.BackupId);
        Assert.Contains(audit, e => e.Action == "install.rollbackrequired" && e.Result == "failed");
    }

    [Theory]
    [InlineData("not-approved", InstallState.Cancelled, "autorización explícita")]
    [InlineData("outside-verified", InstallState.Failed, "almacén de descargas verificadas")]
    [InlineData("blocked", InstallState.Failed, "Compatibility Guard")]
    [InlineData("no-driver", InstallState.Failed, "No se instala sin respaldo")]
    [InlineData("no-inf", InstallState.Failed, "ningún archivo INF")]
    public async Task Install_refuses_or_stops_before_touching_the_driver(string kind, InstallState final, string message)
    {
        // Each row differs from the valid case in one input: a zip outside the verified folder, a
        // zip with no INF, a device without a driver, a Blocked result, or no approval.
        var package = kind switch
        {
            "outside-verified" => Zip(Path.Combine(_dir, "elsewhere"), "ixnew.inf"),
            "no-inf" => Zip(Verified, "readme.txt"),
            _ => Zip(Verified, "ixnew.inf"),
        };
        var r = await Install("23.60.0.10", package,
            device: kind == "no-driver" ? Device with { Driver = null } : null,
            compat: kind == "blocked" ? Compatible with { Classification = CompatibilityClass.Blocked } : null,
            approved: kind != "not-approved");

        Assert.False(r.Success);
        Assert.Equal(final, r.State);
        Assert.Contains(message, r.Message);
        // Refused runs never reach verification or rollback, and the single job row records the
        // final state.
        Assert.DoesNotContain(r.Steps, s => s.To is InstallState.VerifyingDevice or InstallState.RollbackRequired);
        Assert.Equal(final.ToString(), Assert.Single(_jobs.List(10)).Phase);
    }
}
