using System.Text.Json.Nodes;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Ipc;
using IXDABEX.DriverAI.DriverEngine;
using IXDABEX.DriverAI.Recovery;
using IXDABEX.DriverAI.Security;
using IXDABEX.DriverAI.WindowsService;
using Microsoft.Extensions.Logging.Abstractions;

namespace IXDABEX.DriverAI.Tests.Service;

public sealed class CommandHandlerTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ixdabex-service-").FullName;
    private readonly OperationQueue _queue = new(NullLogger<OperationQueue>.Instance);
    private readonly CommandHandler _handler;

    public CommandHandlerTests()
    {
        var db = IxdabexDatabase.ForFile(Path.Combine(_dir, "service.db"));
        db.Migrate();
        var audit = new SqliteAuditLog(db);
        var runner = new SafeProcessRunner();
        var pnp = new PnpUtil(runner);
        var backupRepo = new BackupRepository(db);
        var paths = new ServicePaths(_dir);
        _handler = new CommandHandler(_queue, new DriverBackupService(pnp, backupRepo, audit, paths.Backups),
            new RestorePointService(), pnp, runner, audit, new InstallJobRepository(db), backupRepo, paths,
            NullLogger<CommandHandler>.Instance);
    }

    public Task InitializeAsync() => _queue.StartAsync(default);

    public async Task DisposeAsync()
    {
        await _queue.StopAsync(default);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Queue_runs_one_at_a_time_and_records_failure_and_cancellation()
    {
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var running = await _queue.EnqueueAsync("block", "t", async t =>
        {
            started.SetResult();
            await release.Task.WaitAsync(t);
            return "never";
        }, default);
        var failing = await _queue.EnqueueAsync("fail", "t", _ => throw new InvalidOperationException("falló"), default);
        var queued = await _queue.EnqueueAsync("queued", "t", _ => Task.FromResult("never"), default);
        var done = await _queue.EnqueueAsync("done", "t", _ => Task.FromResult("hecho"), default);

        await started.Task;
        Assert.Equal(["Running", "Queued", "Queued", "Queued"], _queue.Snapshot.Select(o => o.State));
        Assert.True(_queue.Cancel(queued));
        Assert.True(_queue.Cancel(running));
        Assert.False(_queue.Cancel(Guid.NewGuid()));

        await WaitUntil(() => State(done) == "Succeeded");
        Assert.Equal("hecho", _queue.Snapshot.Single(o => o.Id == done).Result);
        Assert.Equal("Canceled", State(running));
        Assert.Equal("Canceled", State(queued));
        Assert.Equal("Failed", State(failing));
        Assert.Equal("falló", _queue.Snapshot.Single(o => o.Id == failing).Result);
        Assert.False(_queue.Cancel(done));
    }

    [Fact]
    public async Task A_queued_restore_that_fails_is_recorded_as_failed()
    {
        var r = await _handler.HandleAsync(new PipeRequest(Guid.NewGuid(), "backup.restore", new JsonObject { ["backupId"] = "sin-respaldo" }), "t", default);
        var id = Guid.Parse(r.Data!.GetValue<string>());

        await WaitUntil(() => State(id) is "Succeeded" or "Failed");
        Assert.Equal("Failed", State(id));
        Assert.StartsWith("El respaldo no supera la verificación de integridad", _queue.Snapshot.Single(o => o.Id == id).Result);
    }

    [Theory]
    [InlineData("repair.run", """{"procedureId":"no-such-procedure"}""", "Procedimiento no registrado.")]
    [InlineData("repair.run", """{"procedureId":"pnp-restart-device","instanceId":"..\\x"}""", "Device Instance ID no válido.")]
    [InlineData("repair.run", """{"procedureId":"drv-restore-backup"}""", "Identificador de respaldo no válido.")]
    [InlineData("driver.install", """{"instanceId":"bad\"id","userApproved":true}""", "Device Instance ID no válido.")]
    [InlineData("driver.install", """{"instanceId":"PCI\\VEN_10DE&DEV_1F08\\4&1"}""", "Se requiere autorización explícita del usuario.")]
    [InlineData("driver.install", """{"instanceId":"PCI\\VEN_10DE&DEV_1F08\\4&1","userApproved":true,"candidate":{"id":"../x","version":"1.0","downloadUrl":"https://example.invalid/d.zip"}}""", "Candidato no válido.")]
    [InlineData("operation.cancel", """{"operationId":"6b0f7a0e-0000-0000-0000-000000000000"}""", "Operación no encontrada.")]
    [InlineData("backup.restore", """{"backupId":"..\\other"}""", "Identificador de respaldo no válido.")]
    public async Task Invalid_requests_are_refused_before_anything_is_queued(string command, string json, string message)
    {
        var r = await _handler.HandleAsync(new PipeRequest(Guid.NewGuid(), command, JsonNode.Parse(json)!.AsObject()), "t", default);
        Assert.False(r.Success);
        Assert.Equal(message, r.Message);
        Assert.Empty(_queue.Snapshot);
    }

    private string? State(Guid id) => _queue.Snapshot.Single(o => o.Id == id).State;

    private static async Task WaitUntil(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }
}
