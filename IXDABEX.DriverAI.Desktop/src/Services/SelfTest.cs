/*
 * Runs an optional real scan, then visits every Route value and two dialog windows, and writes the
 * outcome to selftest.txt in the logs folder. WPF binding and resource-dictionary trace messages
 * reach the shared BindingErrors list through Listener, and RunAsync reads only the entries added
 * during each page visit. AttachListeners must run before RunAsync; otherwise nothing is collected
 * and every page reports OK.
 */
using System.Text;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Desktop.Views;
using IXDABEX.DriverAI.NeuralEngine;

namespace IXDABEX.DriverAI.Desktop.Services;

/// <summary>
/// Autodiagnóstico: si se le pasan el coordinador y el estado, lanza un
/// análisis con datos reales; después recorre TODAS las páginas, comprueba que
/// las ventanas de diálogo superan su <see cref="System.Windows.Window.Show"/> y deja un informe
/// <c>selftest.txt</c> en la carpeta de logs.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Only ever grows. Listener appends under a lock on the list, and RunAsync reads new entries
    /// by comparing counts taken under the same lock.
    /// </summary>
    private static readonly List<string> BindingErrors = new();

    /// <summary>
    /// Engancha los listeners de WPF para recoger los avisos de enlace de datos
    /// y los errores de diccionarios de recursos.
    /// </summary>
    public static void AttachListeners()
    {
        System.Diagnostics.PresentationTraceSources.Refresh();
        System.Diagnostics.PresentationTraceSources.DataBindingSource.Listeners.Add(new Listener());
        // Binding sources report Warning and above, while the resource-dictionary source reports
        // only Error, so dictionary warnings never reach BindingErrors.
        System.Diagnostics.PresentationTraceSources.DataBindingSource.Switch.Level = System.Diagnostics.SourceLevels.Warning;
        System.Diagnostics.PresentationTraceSources.ResourceDictionarySource.Listeners.Add(new Listener());
        System.Diagnostics.PresentationTraceSources.ResourceDictionarySource.Switch.Level = System.Diagnostics.SourceLevels.Error;
    }

    /// <summary>
    /// Análisis real seguido de una recorrida de las páginas. Tras cada
    /// <see cref="NavigationService.Navigate"/> se deja vaciar el dispatcher y
    /// se espera un momento antes de recoger los errores de enlace nuevos.
    /// </summary>
    public static async Task RunAsync(NavigationService nav, System.Windows.Threading.Dispatcher dispatcher,
                                      ScanCoordinator? scan = null, AppState? state = null)
    {
        var report = new StringBuilder();
        report.AppendLine($"IXDABEX DRIVER selftest {DateTimeOffset.Now:O}");
        if (state is not null)
        {
            report.AppendLine($"Licencia: {state.License?.DisplayName} ({state.License?.State})");
        }
        if (scan is not null && state is not null)
        {
            var scanClock = System.Diagnostics.Stopwatch.StartNew();
            await scan.RunAsync();
            var result = state.LastScan;
            // A null LastScan is not guarded against failing. It leaves blanks in this summary
            // line, and the device loop below then iterates an empty array.
            report.AppendLine($"Análisis en {scanClock.Elapsed.TotalSeconds:0}s: {result?.Outcome} · {result?.Items.Count} dispositivos · {result?.OutdatedCount} actualizaciones · {result?.Items.Count(i => i.Device.IsMissingDriver)} ausentes · {result?.ProblemCount} con problemas");
            report.AppendLine($"Catálogo: {result?.CatalogStatus}");
            // Only devices with an update candidate or a device problem get a detail line.
            foreach (var item in result?.Items.Where(i => i.BestCandidate is not null || i.Device.HasProblem) ?? Array.Empty<DriverScanItem>())
            {
                report.AppendLine($"    {item.Device.Name} · instalado {item.Device.Driver?.Version ?? "—"} · candidato {item.BestCandidate?.Version ?? "—"} ({item.BestCandidate?.Source}) · {item.Compatibility?.Classification} · problema {item.Device.ProblemCode}");
            }
            foreach (var advice in PcHealthAdvisor.Analyze(result))
            {
                report.AppendLine($"  Consejo [{advice.Level}] {advice.Title} → {advice.Action}");
            }
        }
        // Counts routes with new warnings or exceptions, plus dialogs that fail, so the final
        // total mixes pages and windows.
        var failures = 0;
        foreach (var route in Enum.GetValues<Route>())
        {
            int before;
            // Snapshot taken before navigating. For example, if 5 messages exist before and 8
            // after, Skip(5) yields the 3 new ones, and Distinct merges repeats.
            lock (BindingErrors) before = BindingErrors.Count;
            try
            {
                nav.Navigate(route);
                // Drains queued work at idle priority, waits 700 ms for delayed loading, then
                // drains again so messages queued in that interval are counted for this route.
                await dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                await Task.Delay(700);
                await dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                List<string> fresh;
                lock (BindingErrors) fresh = BindingErrors.Skip(before).Distinct().ToList();
                // The type name of nav.Current shows which view actually loaded for the route.
                report.AppendLine($"[{(fresh.Count == 0 ? "OK" : "WARN")}] {route} ({nav.Current?.GetType().Name})");
                foreach (var failure in fresh) report.AppendLine($"    {failure}");
                if (fresh.Count > 0) failures++;
            }
            catch (Exception error)
            {
                failures++;
                report.AppendLine($"[FAIL] {route}: {error}");
            }
        }
        // Factories defer construction, so a constructor exception is caught and reported like a
        // Show failure.
        var windows = new (string Name, Func<System.Windows.Window> Build)[]
        {
            ("InfoDialog", () => new InfoDialog("Prueba", "Texto")),
            ("ApprovalDialog", () => new ApprovalDialog(new ApprovalRequest("Prueba", "Texto", RiskLevel.Low, new[] { "Efecto" })))
        };
        foreach (var (name, build) in windows)
        {
            try
            {
                var window = build();
                window.Show();
                // Lets the shown window finish layout and bindings before it is closed.
                await dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                window.Close();
                report.AppendLine($"[OK] {name}");
            }
            catch (Exception error) { failures++; report.AppendLine($"[FAIL] {name}: {error.GetBaseException().Message}"); }
        }
        report.AppendLine($"Páginas con avisos o fallos: {failures}");
        // Overwrites any report from a previous run.
        File.WriteAllText(Path.Combine(AppPaths.Logs, "selftest.txt"), report.ToString());
    }

    /// <summary>
    /// Buffers Write fragments until WriteLine, then stores the whole line as one entry. Each
    /// attached instance has its own buffer.
    /// </summary>
    private sealed class Listener : System.Diagnostics.TraceListener
    {
        public override void Write(string? message) => _line.Append(message);

        public override void WriteLine(string? message)
        {
            _line.Append(message);
            lock (BindingErrors) BindingErrors.Add(_line.ToString());
            _line.Clear();
        }

        private readonly StringBuilder _line = new();
    }
}
