/*
 * Runs one driver scan from start to finish and returns it as a ScanResult, reporting each stage
 * through the caller's progress sink. The inventory supplies the system profile and device list,
 * and the catalog supplies driver candidates for those devices. CompatibilityGuard then ranks the
 * candidates, and the best one per device becomes a scan item. The items are tallied into an
 * outcome. Cancellation and a fixed set of platform, access and COM exceptions end as Cancelled or
 * Failed results instead of being thrown.
 */
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>
/// Ejecuta el análisis completo de compatibilidad de controladores.
/// </summary>
public sealed class NeuralScanEngine
{
    private readonly IHardwareInventory _inventory;
    private readonly IDriverCatalog _catalog;
    private readonly CompatibilityGuard _guard;
    private readonly IClock _clock;

    public NeuralScanEngine(IHardwareInventory inventory, IDriverCatalog catalog, CompatibilityGuard guard, IClock clock)
    {
        _inventory = inventory;
        _catalog = catalog;
        _guard = guard;
        _clock = clock;
    }

    /// <summary>
    /// progress is called unconditionally, so it must be non-null. excludedDevices only sets each
    /// item's Excluded flag and keeps excluded items out of the outdated count. backupAvailable is
    /// handed straight to the guard. Exceptions outside the filtered catch list escape this method.
    /// </summary>
    public async Task<ScanResult> ScanAsync(
        IProgress<ScanProgress> progress,
        ISet<string> excludedDevices,
        bool backupAvailable,
        CancellationToken ct)
    {
        // Id and start time are taken before the try so cancelled and failed results still carry
        // them.
        var scanId = Guid.NewGuid();
        var started = _clock.UtcNow;
        try
        {
            progress.Report(new ScanProgress(ScanStage.PreparingEngine, null, "Preparando motor"));
            if (!_inventory.IsSupported)
            {
                // Unsupported inventory yields a Failed outcome rather than an exception.
                return Reject(scanId, started, "El inventario de hardware requiere Windows 10/11.");
            }

            progress.Report(new ScanProgress(ScanStage.DetectingHardware, null, "Detectando hardware"));
            var system = await _inventory.GetSystemProfileAsync(ct).ConfigureAwait(false);
            // && binds tighter than ||, so a device with HasProblem is kept even if absent or in
            // category Other. Any other device must be present and not Other.
            var devices = (await _inventory.GetDevicesAsync(ct).ConfigureAwait(false))
                .Where(d => d.Present && d.Category != DeviceCategory.Other || d.HasProblem)
                .ToList();

            progress.Report(new ScanProgress(ScanStage.AnalyzingDrivers, 0, $"Analizando {devices.Count} controladores"));
            // This pass does not alter the device list. It only checks cancellation before each
            // device and reports progress.
            for (var i = 0; i < devices.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Progress goes out only on every 25th device (0, 25, 50…); with 100 devices, i =
                // 25 reports 25%.
                if (i % 25 == 0)
                {
                    // The last report in this loop stays below 100%. With 30 devices, it reports
                    // at i = 0 (0%) and i = 25 (about 83.3%).
                    progress.Report(new ScanProgress(ScanStage.AnalyzingDrivers, 100.0 * i / Math.Max(1, devices.Count), devices[i].Name));
                }
            }

            progress.Report(new ScanProgress(ScanStage.QueryingCatalog, null,
                "Consultando Windows Update y catálogos autorizados (puede tardar unos minutos)"));
            IReadOnlyList<DriverCandidate> candidates = Array.Empty<DriverCandidate>();
            // Every branch below assigns it, so the result always carries a catalog status.
            string catalogStatus;
            // An HttpRequestException from the catalog leaves candidates empty and records the
            // message, so every device still gets an item with no candidate.
            if (_catalog.IsConfigured)
            {
                try
                {
                    // Other exceptions from the catalog are not caught here. Cancellation reaches
                    // the outer catch and becomes Cancelled, and an InvalidOperationException
                    // becomes Failed.
                    candidates = await _catalog.ResolveForDevicesAsync(devices, system, ct).ConfigureAwait(false);
                    catalogStatus = _catalog.Status;
                }
                catch (HttpRequestException ex)
                {
                    catalogStatus = $"Catálogo no disponible: {ex.Message}";
                }
            }
            else
            {
                catalogStatus = _catalog.Status;
            }

            progress.Report(new ScanProgress(ScanStage.VerifyingCompatibility, 0, "Verificando compatibilidad"));
            // Items follow the same order as the filtered device list.
            var items = new List<DriverScanItem>(devices.Count);
            for (var i = 0; i < devices.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var device = devices[i];
                // Unmatched candidates (rank int.MaxValue) are dropped, then lowest
                // classification, lowest match rank and highest version win. Unparseable versions
                // sort as default. With no candidate, best is the default tuple.
                var best = candidates
                    .Where(c => CompatibilityGuard.MatchRank(device, c) != int.MaxValue)
                    .Select(c => (candidate: c, result: _guard.Evaluate(device, c, system, backupAvailable)))
                    .OrderBy(x => x.result.Classification)
                    .ThenBy(x => x.result.MatchRank)
                    .ThenByDescending(x => DriverVersion.TryParse(x.candidate.Version, out var v) ? v : default)
                    .FirstOrDefault();

                // When no candidate matched, BestCandidate and Compatibility receive the default
                // values of their types.
                items.Add(new DriverScanItem
                {
                    Device = device,
                    BestCandidate = best.candidate,
                    Compatibility = best.result,
                    Excluded = excludedDevices.Contains(device.InstanceId)
                });
                if (i % 25 == 0)
                {
                    progress.Report(new ScanProgress(ScanStage.VerifyingCompatibility, 100.0 * i / Math.Max(1, devices.Count), device.Name));
                }
            }

            progress.Report(new ScanProgress(ScanStage.AnalyzingRisks, null, "Analizando riesgos"));
            // Exclusions are ignored here. A device with no driver object is not counted as
            // unsigned.
            var blocked = items.Count(i => i.Device.HasProblem || i.Device.Driver is { IsSigned: false });
            var outdated = items.Count(i => i.IsOutdated && !i.Excluded);
            progress.Report(new ScanProgress(ScanStage.PreparingRecommendations, null, "Preparando recomendaciones"));
            // Any blocked item outranks outdated ones: one problem device gives CompletedWithRisks
            // even if ten updates are available.
            var outcome = blocked > 0 ? ScanOutcome.CompletedWithRisks : outdated > 0 ? ScanOutcome.CompletedWithWarnings : ScanOutcome.CompletedClean;

            // FinishedAt is read again here, after both loops, so it covers the full scan.
            var result = new ScanResult
            {
                ScanId = scanId,
                StartedAt = started,
                FinishedAt = _clock.UtcNow,
                Outcome = outcome,
                System = system,
                Items = items,
                CatalogStatus = catalogStatus
            };
            // Completed at 100 is reported only on this success path.
            progress.Report(new ScanProgress(ScanStage.Completed, 100, "Análisis completado"));
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancelled results carry no System, Items or CatalogStatus. A TaskCanceledException
            // also lands here, because it derives from OperationCanceledException.
            progress.Report(new ScanProgress(ScanStage.FailedOrCancelled, null, "Análisis cancelado"));
            return new ScanResult { ScanId = scanId, StartedAt = started, FinishedAt = _clock.UtcNow, Outcome = ScanOutcome.Cancelled, Error = "Cancelado por el usuario" };
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // Together with the report inside Reject, this path sends two FailedOrCancelled
            // reports. The first carries an "Error: " prefix, and the second carries the bare
            // message.
            progress.Report(new ScanProgress(ScanStage.FailedOrCancelled, null, $"Error: {ex.Message}"));
            return Reject(scanId, started, ex.Message);
        }

        // Shared by the unsupported-inventory check and the filtered catch. It captures progress
        // from ScanAsync and reads the clock for FinishedAt.
        ScanResult Reject(Guid id, DateTimeOffset s, string error)
        {
            progress.Report(new ScanProgress(ScanStage.FailedOrCancelled, null, error));
            return new ScanResult { ScanId = id, StartedAt = s, FinishedAt = _clock.UtcNow, Outcome = ScanOutcome.Failed, Error = error };
        }
    }
}
