using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Ipc;
using IXDABEX.DriverAI.Tests.DriverEngine;

namespace IXDABEX.DriverAI.Tests.Service;

/// <summary>
/// These tests share one pipe name and the common data folder, so they must never run in parallel.
/// </summary>
[CollectionDefinition("ServicePipe", DisableParallelization = true)]
public sealed class ServicePipeCollection;

/// <summary>Starts the built service program and drives it over the real pipe.</summary>
[Collection("ServicePipe")]
public sealed class ServiceEndToEndTests : IDisposable
{
    private static readonly string DataRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXDABEX Technologies", "IXDABEX Driver AI");
    private readonly IxdabexServiceClient _client = new();
    private readonly StringBuilder _output = new();
    private readonly Process _service;
    private string? _backupId;

    public ServiceEndToEndTests()
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add(ServiceDll(PnpStub.OnPath()));
        _service = Process.Start(psi)!;
        // The handlers run on reader threads while Output() reads the buffer, so every access
        // takes the same lock.
        _service.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _service.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _service.BeginOutputReadLine();
        _service.BeginErrorReadLine();
    }

    public void Dispose()
    {
        // The whole tree is killed because the dotnet host runs the service, and nothing left
        // running may keep the pipe or the database busy.
        if (!_service.HasExited) _service.Kill(entireProcessTree: true);
        _service.WaitForExit(10_000);
        _service.Dispose();
        if (_backupId is null) return;
        // The backup made here is dropped again; backups from other runs stay.
        var db = IxdabexDatabase.ForFile(Path.Combine(DataRoot, "service.db"));
        using (var c = db.Open())
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM BackupFiles WHERE BackupId = $b; DELETE FROM Backups WHERE Id = $b";
            cmd.Parameters.AddWithValue("$b", _backupId);
            cmd.ExecuteNonQuery();
        }
        // Pooled SQLite connections are closed so the database file is not held open after the
        // test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        var dir = Path.Combine(DataRoot, "Backups", _backupId);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Service_answers_status_restarts_only_listed_devices_and_makes_a_verified_backup()
    {
        // This one limit covers service startup, the backup and every later request.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        while (!await _client.IsAvailableAsync(cts.Token))
        {
            Assert.False(_service.HasExited, "El servicio terminó: " + Output());
            await Task.Delay(300, cts.Token);
        }

        var status = await _client.SendAsync(ServiceCommands.GetStatus, null, cts.Token);
        Assert.True(status.Success, status.Message);
        Assert.NotNull(status.Data!["version"]);
        Assert.IsType<JsonArray>(status.Data["operations"]);
        if (!OperatingSystem.IsWindows()) Assert.Null(status.Data["systemProtection"]);

        // The stand-in restarts only the devices listed in stubs/devices.txt.
        var restart = await _client.SendAsync(ServiceCommands.RestartDevice, new JsonObject { ["instanceId"] = @"PCI\VEN_8086&DEV_2725&SUBSYS_00248086\3&11583659&0&A3" }, cts.Token);
        Assert.True(restart.Success, restart.Message);
        var missing = await _client.SendAsync(ServiceCommands.RestartDevice, new JsonObject { ["instanceId"] = @"PCI\VEN_10DE&DEV_1F08\4&1" }, cts.Token);
        Assert.Equal((false, "PnPUtil código 2"), (missing.Success, missing.Message));

        var queued = await _client.SendAsync(ServiceCommands.BackupAllDrivers, null, cts.Token);
        Assert.True(queued.Success, queued.Message);
        var opId = queued.Data!.GetValue<string>();
        JsonNode? op = null;
        // The state is null before the first poll, so the loop runs at least once and stops on any
        // state other than Queued or Running.
        while (op?["state"]?.GetValue<string>() is null or "Queued" or "Running")
        {
            await Task.Delay(200, cts.Token);
            var s = await _client.SendAsync(ServiceCommands.GetStatus, null, cts.Token);
            op = s.Data!["operations"]!.AsArray().Single(o => o!["id"]!.GetValue<string>() == opId);
        }
        var result = op!["result"]?.GetValue<string>();
        Assert.True(op["state"]!.GetValue<string>() == "Succeeded", result);
        _backupId = Regex.Match(result!, @"bk-\d{8}-\d{6}-[0-9a-f]{6}").Value;

        var list = await _client.SendAsync(ServiceCommands.ListBackups, null, cts.Token);
        Assert.Contains(list.Data!.AsArray(), b => b!["id"]!.GetValue<string>() == _backupId);

        var verify = await _client.SendAsync(ServiceCommands.VerifyBackup, new JsonObject { ["backupId"] = _backupId }, cts.Token);
        Assert.True(verify.Success, verify.Message);

        // An id holding path segments has to be refused, not resolved outside the backups folder.
        var bad = await _client.SendAsync(ServiceCommands.VerifyBackup, new JsonObject { ["backupId"] = "../service" }, cts.Token);
        Assert.False(bad.Success);
        Assert.Equal("Identificador de respaldo no válido.", bad.Message);

        // The hardware inventory throws off Windows; the server answers that request as failed and keeps serving.
        var install = await _client.SendAsync(ServiceCommands.InstallDriver, new JsonObject
        {
            ["instanceId"] = @"PCI\VEN_10DE&DEV_1F08\4&1",
            ["userApproved"] = true,
            ["candidate"] = new JsonObject { ["id"] = "nv-1", ["version"] = "1.0", ["downloadUrl"] = "https://example.invalid/nv-1.zip" },
        }, cts.Token);
        Assert.False(install.Success);
        // The request fails with a reply, not with the pipe closing.
        Assert.NotEqual("closed", install.Code);
        Assert.True(await _client.IsAvailableAsync(cts.Token));
    }

    private string Output() { lock (_output) return _output.ToString(); }

    private static string ServiceDll(string root)
    {
        var next = Path.Combine(AppContext.BaseDirectory, "IXDABEX.DriverAI.WindowsService.dll");
        // A runtimeconfig.json beside the dll means the service was copied into the test output
        // and can be started as is. Otherwise the newest build under the bin folder is used, and
        // First throws if there is none.
        if (File.Exists(Path.ChangeExtension(next, ".runtimeconfig.json"))) return next;
        return Directory.EnumerateFiles(Path.Combine(root, "IXDABEX.DriverAI.WindowsService", "bin"), "IXDABEX.DriverAI.WindowsService.dll",
            SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).First();
    }
}
