/*
 * Configures a generic host to run as a Windows service, creating a per-machine data folder under
 * the common application data directory and opening and migrating a database file there before
 * building the host. Repositories, process runners and backup services are registered as
 * singletons, and the operation queue and pipe server run as hosted services.
 */
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.DriverEngine;
using IXDABEX.DriverAI.Recovery;
using IXDABEX.DriverAI.Security;
using IXDABEX.DriverAI.WindowsService;

var builder = Host.CreateApplicationBuilder(args);

// Run as a Windows service.
builder.Services.AddWindowsService(o => o.ServiceName = "IXDABEX.DriverAI.WindowsService");

// --- Data root: %ProgramData%\IXDABEX Technologies\IXDABEX Driver AI ----------------
var dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "IXDABEX Technologies", "IXDABEX Driver AI");
// CreateDirectory does nothing if the folder already exists, and it must run before the database
// file inside it is opened.
Directory.CreateDirectory(dataRoot);

var db = IxdabexDatabase.ForFile(Path.Combine(dataRoot, "service.db"));
// Migration runs before the host is built, so it is finished before any service is resolved.
db.Migrate();
builder.Services.AddSingleton(db);
builder.Services.AddSingleton<IXDABEX.DriverAI.Core.Abstractions.IAuditLog, SqliteAuditLog>();
builder.Services.AddSingleton<BackupRepository>();
builder.Services.AddSingleton<InstallJobRepository>();
builder.Services.AddSingleton<SafeProcessRunner>();
builder.Services.AddSingleton<PnpUtil>();
builder.Services.AddSingleton<RestorePointService>();
// A factory is used so the backups folder path can be passed alongside the injected services; it
// matches ServicePaths.Backups.
builder.Services.AddSingleton(sp => new DriverBackupService(
    sp.GetRequiredService<PnpUtil>(),
    sp.GetRequiredService<BackupRepository>(),
    sp.GetRequiredService<IXDABEX.DriverAI.Core.Abstractions.IAuditLog>(),
    Path.Combine(dataRoot, "Backups")));

builder.Services.AddSingleton(new ServicePaths(dataRoot));
builder.Services.AddSingleton<OperationQueue>();
builder.Services.AddSingleton<CommandHandler>();
// Resolving the registered singleton makes the hosted service the same OperationQueue instance
// other services receive, not a second copy.
builder.Services.AddHostedService(sp => sp.GetRequiredService<OperationQueue>());
builder.Services.AddHostedService<PipeServer>();

var host = builder.Build();
await host.RunAsync();

/// <summary>
/// Each path is recomputed from Root on access, and none of these folders is created here.
/// </summary>
public sealed record ServicePaths(string Root)
{
    public string Downloads => Path.Combine(Root, "Downloads");
    public string Staging => Path.Combine(Root, "Staging");
    public string Backups => Path.Combine(Root, "Backups");
}
