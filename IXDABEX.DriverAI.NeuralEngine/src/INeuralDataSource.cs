/*
 * Contract through which the neural engine reads devices, the last scan, system events, history
 * and diagnostic contexts, and checks operation results; every member except LastScan is
 * asynchronous and takes a cancellation token.
 */
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Diagnostics.Analysis;

namespace IXDABEX.DriverAI.NeuralEngine;

/// <summary>Origen de datos reales para el motor neuronal.</summary>
public interface INeuralDataSource
{
    Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(CancellationToken ct);
    ScanResult LastScan { get; }
    Task<IReadOnlyList<SystemEvent>> GetEventsAsync(TimeSpan window, int max, CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetHistoryAsync(int max, CancellationToken ct);
    Task<DiagnosticContext> BuildDiagnosticContextAsync(DiagnosticTopic topic, CancellationToken ct);
    Task<bool> VerifyOperationAsync(string operationId, CancellationToken ct);
}
