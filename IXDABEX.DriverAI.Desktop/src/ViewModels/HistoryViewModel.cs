/*
 * Fills three observable lists for the history page each time it is navigated to: formatted lines
 * from the scan repository, audit entries from the audit log, and formatted lines from the
 * install-job repository. The constructor only stores the three sources and creates empty lists,
 * so nothing loads until OnNavigatedTo runs.
 */
using System.Collections.ObjectModel;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Data;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>Historial: reparaciones, instalaciones y el registro de seguridad.</summary>
public sealed class HistoryViewModel : PageViewModel
{
    private readonly IAuditLog _audit;
    private readonly ScanRepository _scans;
    private readonly InstallJobRepository _jobs;
    public HistoryViewModel(IAuditLog audit, ScanRepository scans, InstallJobRepository jobs)
    { _audit = audit; _scans = scans; _jobs = jobs; Scans = new(); Audit = new(); Jobs = new(); }

    public override string Title => "Historial";
    public override string Subtitle => "Escaneos, instalaciones, reparaciones y auditoría local";

    public ObservableCollection<string> Scans { get; }
    public ObservableCollection<AuditEntry> Audit { get; }
    public ObservableCollection<string> Jobs { get; }

    public override async void OnNavigatedTo(object? parameter)
    {
        // Clearing first makes each visit rebuild the lists instead of appending to the previous
        // results.
        Scans.Clear(); Audit.Clear(); Jobs.Clear();
        // Up to 50 scans are read, and each becomes one line with its local start time in short
        // general format, its outcome, and its device, candidate and problem counts.
        foreach (var s in _scans.List(50))
            Scans.Add($"{s.StartedAt.LocalDateTime:g} · {s.Outcome} · {s.Devices} dispositivos · {s.Outdated} candidatos · {s.Problems} con problemas");
        // The audit read is awaited, so audit entries are added after the scan lines and job lines
        // come after that. Up to 200 entries are added as objects, not text.
        foreach (var a in await _audit.ReadRecentAsync(200)) Audit.Add(a);
        foreach (var j in _jobs.List(50))
            Jobs.Add($"{j.StartedAt.LocalDateTime:g} · {j.Phase} · {j.Package}");
        // Only the scan list gets a placeholder when it is empty. The check runs after all loads,
        // so an empty job or audit list stays empty.
        if (Scans.Count == 0) Scans.Add("Sin escaneos registrados.");
    }
}
