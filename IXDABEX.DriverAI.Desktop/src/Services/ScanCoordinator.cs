/*
 * Runs a driver scan from start to stored result. RunAsync runs the engine on the thread pool and
 * writes its progress into AppState. For completed outcomes it saves the result, reads recent
 * event-log entries, refreshes backup and extras data, recomputes the health report, reindexes
 * search and posts notifications. LoadPersisted rebuilds the same AppState fields from the
 * repository at startup. Both paths load backup state before RecalculateHealth and pass the scan
 * to SearchService.IndexScan. The cancellation source is the only mutable field and exists only
 * while RunAsync is running.
 */
using System.ComponentModel;
using System.IO;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Health;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Core.Notifications;
using IXDABEX.DriverAI.DriverEngine;
using IXDABEX.DriverAI.Diagnostics.Analysis;
using IXDABEX.DriverAI.Hardware;
using IXDABEX.DriverAI.Licensing;
using IXDABEX.DriverAI.NeuralEngine;

namespace IXDABEX.DriverAI.Desktop.Services;

/// <summary>
/// Ejecuta escaneos en un hilo de fondo, conserva el último resultado, lo recupera al
/// iniciar y mantiene el índice de búsqueda al día.
/// </summary>
public sealed class ScanCoordinator
{
    private readonly NeuralScanEngine _engine;
    private readonly AppState _state;
    private readonly Core.Data.ScanRepository _scans;
    private readonly Core.Data.BackupRepository _backups;
    private readonly EventLogCollector _events;
    private readonly IAuditLog _audit;
    private readonly SearchService _search;
    private readonly IClock _clock;
    /// <summary>
    /// Created at the start of RunAsync and disposed and cleared in its finally block, so it is
    /// non-null only during a scan; Cancel and CanCancel depend on that.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ScanCoordinator(NeuralScanEngine engine, AppState state, Core.Data.ScanRepository scans,
        Core.Data.BackupRepository backups, EventLogCollector events, IAuditLog audit,
        SearchService search, IClock clock)
    {
        _engine = engine;
        _state = state;
        _scans = scans;
        _backups = backups;
        _events = events;
        _audit = audit;
        _search = search;
        _clock = clock;
    }

    public bool CanCancel => _cts is not null;

    /// <summary>Carga el último escaneo guardado al iniciar.</summary>
    public void LoadPersisted()
    {
        var summary = _scans.GetLatest();
        if (summary is null) return;
        var items = _scans.GetItems(summary.Id);
        // Rebuilds a ScanResult from the stored summary and its items; properties not set here
        // keep their ScanResult defaults.
        _state.LastScan = new ScanResult
        {
            ScanId = summary.Id, StartedAt = summary.StartedAt, FinishedAt = summary.FinishedAt,
            Outcome = summary.Outcome, Items = items, CatalogStatus = summary.CatalogStatus,
        };
        _state.LastScanAt = summary.StartedAt;
        // Backup state must be loaded before RecalculateHealth, which reads LastBackupAt and
        // BackupStatusKnown into the score inputs.
        RefreshBackupState();
        RecalculateHealth();
        _search.IndexScan(_state.LastScan);
    }

    public void RefreshBackupState()
    {
        _state.LastBackupAt = _backups.LastVerifiedDriverBackup();
        _state.BackupStatusKnown = true;
    }

    /// <summary>Recalcula el Driver Health Score a partir del último escaneo.</summary>
    public void RecalculateHealth()
    {
        // With no scan, the report comes from inputs marked as not analyzed, and the license check
        // below is never reached.
        if (_state.LastScan is null)
        {
            _state.Health = HealthScoreCalculator.Calculate(new HealthInputs { Analyzed = false }, _clock.UtcNow);
            return;
        }
        var inputs = HealthScoreCalculator.FromScan(_state.LastScan, _state.LastBackupAt,
            _state.BackupStatusKnown, _state.CriticalEvents7d);
        // The report is computed in full first, then passed through LimitToBasic with 70 when the
        // license lacks MultiUpdate; a null license also takes that branch because null is not
        // equal to true.
        var report = HealthScoreCalculator.Calculate(inputs, _clock.UtcNow);
        // Sin la función de puntuación completa en la licencia, queda acotada a básica.
        if (_state.License?.Has(Feature.MultiUpdate) != true)
            report = HealthScoreCalculator.LimitToBasic(report, 70);
        _state.Health = report;
    }

    /// <summary>Escanea en segundo plano y actualiza el estado de la ventana.</summary>
    public async Task RunAsync()
    {
        // A second call while a scan is running returns at once, without starting another scan or
        // replacing the cancellation source.
        if (_state.IsScanning) return;
        _cts = new CancellationTokenSource();
        _state.IsScanning = true;

        // Progress<T> captures the synchronization context current when it is created, so when
        // RunAsync starts on the UI thread these state updates run there and not on the scan
        // thread.
        var progress = new Progress<ScanProgress>(p =>
        {
            _state.ScanStage = p.Stage;
            _state.ScanPercent = p.Percent;
            _state.ScanMessage = p.Message;
        });

        try
        {
            // An unknown ServiceAvailable value is passed to the engine as false.
            var result = await Task.Run(() => _engine.ScanAsync(progress, _state.Settings.ExcludedDeviceIds,
                _state.ServiceAvailable ?? false, _cts.Token));

            // Only the three completed outcomes are saved and replace LastScan; any other outcome,
            // such as Cancelled, keeps the previous scan and posts an error notification.
            if (result.Outcome is ScanOutcome.CompletedClean or ScanOutcome.CompletedWithWarnings or ScanOutcome.CompletedWithRisks)
            {
                _scans.Save(result);
                _state.LastScan = result;
                _state.LastScanAt = result.StartedAt;

                // Reads up to 200 entries from the last 7 days with maxLevel 2; when the collector
                // is not supported, CriticalEvents7d becomes null rather than a count.
                var events = await Task.Run(() => _events.ReadRecent(TimeSpan.FromDays(7), 200, null,
                    maxLevel: 2));
                _state.CriticalEvents7d = _events.IsSupported ? events.Count : null;

                // Backup state, extras and the event count are all set before RecalculateHealth
                // reads them.
                RefreshBackupState();
                await RefreshExtrasAsync();
                RecalculateHealth();
                _search.IndexScan(result);

                _state.Notifications.Post(
                    result.Outcome == ScanOutcome.CompletedClean ? NotificationSeverity.Success : NotificationSeverity.Warning,
                    "Análisis completado",
                    $"{result.Items.Count} dispositivos · {result.OutdatedCount} actualizaciones · {result.Items.Count(i => i.Device.IsMissingDriver)} drivers ausentes · {result.ProblemCount} con problemas. {result.CatalogStatus}",
                    route: "DriverUpdater");

                PostHealthNotifications(result);
            }
            else
            {
                _state.Notifications.Post(NotificationSeverity.Error,
                    result.Outcome == ScanOutcome.Cancelled ? "Análisis cancelado" : "Análisis no completado",
                    result.Error ?? "");
            }

            // The audit entry is written for every outcome the engine returns, including cancelled
            // and failed ones; an exception thrown earlier skips it, but the finally block still
            // runs.
            await _audit.WriteAsync(Environment.UserName, "scan", result.ScanId.ToString(),
                result.Outcome.ToString(), result.Error);
        }
        finally
        {
            // Resetting in finally means an exception from the scan or the audit write cannot
            // leave IsScanning set, which would block every later call.
            _state.IsScanning = false;
            _cts.Dispose();
            _cts = null;
        }
    }

    public void Cancel() => _cts?.Cancel();

    /// <summary>Recoge componentes gaming y dispositivos fantasma (datos opcionales).</summary>
    public async Task RefreshExtrasAsync()
    {
        try
        {
            // Both lookups run in one thread-pool task. Only the listed exception types are
            // swallowed, which leaves the earlier GameComponents, GhostDevices and ExtrasKnown
            // values unchanged. Any other exception reaches the caller, including RunAsync.
            var (games, ghosts) = await Task.Run(() =>
                (GameComponents.Detect(), GhostDevices.List(includeProtected: false)));
            _state.GameComponents = games;
            _state.GhostDevices = ghosts;
            _state.ExtrasKnown = true;
        }
        catch (Exception ex) when (ex is Win32Exception or DllNotFoundException or IOException or UnauthorizedAccessException)
        {
            // Sin datos: la interfaz lo explica.
        }
    }

    /// <summary>Publica notificaciones a partir del asesor del PC final.</summary>
    private void PostHealthNotifications(ScanResult result)
    {
        // Keeps advice at Warning level or above and posts at most the first six in the order
        // Analyze returns them. Critical becomes Error severity and the rest become Warning. For
        // example, eight warnings yield six notifications.
        var advice = PcHealthAdvisor.Analyze(result).Where(a => a.Level >= AdviceLevel.Warning).Take(6);
        foreach (var a in advice)
            _state.Notifications.Post(a.Level == AdviceLevel.Critical ? NotificationSeverity.Error : NotificationSeverity.Warning,
                a.Title, a.Detail + " " + a.Action + ".", route: "DriverUpdater");
    }
}
