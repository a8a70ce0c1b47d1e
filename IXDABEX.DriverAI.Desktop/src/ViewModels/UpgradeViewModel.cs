/*
 * Backs the upgrade page, reached either with an UpgradeRequest naming a locked feature or with no
 * request, in which case it shows a plain plan comparison. The comparison table is built once in
 * the constructor from the plan definitions. The title, benefits and price line are derived from
 * Request on each read and refreshed by OnRequestChanged when navigation sets a new request.
 * Commands send the user to the account page, open the store through the shell, or go back.
 */
using System.Diagnostics;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.Licensing;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>Parámetro de navegación: la función a desbloquear y la ruta de origen.</summary>
public sealed record UpgradeRequest(Feature Feature, Route From);

/// <summary>Fila de la tabla comparativa de planes.</summary>
public sealed record PlanComparisonRow(
    string Function, string Free, string Pro, string Family, string Technician, bool IsPaidOnly);

/// <summary>
/// Página de desbloqueo: cuando una función exige un plan superior se muestra inline,
/// con comparativa de planes, beneficios y el botón de compra / activación.
/// </summary>
public sealed partial class UpgradeViewModel : PageViewModel
{
    private readonly FeatureGate gate;
    private readonly NavigationService navigation;

    public UpgradeViewModel(FeatureGate gate, NavigationService nav)
    {
        this.gate = gate;
        this.navigation = nav;
        // Each comparable feature becomes one row; a cell shows a check only when the plan's flags
        // contain every bit of f. IsPaidOnly is true when Free lacks any of them, so if f has two
        // bits and Free holds one, Free shows a dash and the row is paid-only.
        Comparison = Plans.Comparable.Select(f => new PlanComparisonRow(
            Plans.DisplayName(f),
            Cell(PlanCode.Free, f),
            Cell(PlanCode.Pro, f),
            Cell(PlanCode.Family, f),
            Cell(PlanCode.Technician, f),
            IsPaidOnly: (Plans.Get(PlanCode.Free).Features & f) != f)).ToList();
    }

    public override string Title => "Desbloquear funciones";
    public override string Subtitle =>
        "IXDABEX DRIVER FREE incluye lo esencial · IXDABEX DRIVER PRO desbloquea la automatización, la IA completa y el diagnóstico avanzado";

    [ObservableProperty]
    private UpgradeRequest? request;

    /// <summary>
    /// The request-derived properties are computed, so their change must be raised by hand here; a
    /// new derived property needs its own line.
    /// </summary>
    partial void OnRequestChanged(UpgradeRequest? value)
    {
        OnPropertyChanged(nameof(HasRequest));
        OnPropertyChanged(nameof(LockedTitle));
        OnPropertyChanged(nameof(Benefits));
        OnPropertyChanged(nameof(PriceLine));
    }

    public bool HasRequest => Request is not null;

    public string LockedTitle => Request is null
        ? "Compara los planes de IXDABEX DRIVER"
        : $"{Plans.DisplayName(Request.Feature)} es una función IXDABEX {FeatureGate.BadgeFor(Request.Feature)}";

    public IReadOnlyList<string> Benefits => Request is null
        ? Array.Empty<string>()
        : FeatureGate.Benefits(Request.Feature);

    public string CurrentPlan => $"Tu plan actual: {gate.License.DisplayName}";

    public string PriceLine
    {
        get
        {
            if (Request is null)
            {
                return $"IXDABEX DRIVER PRO desde ${Plans.Get(PlanCode.Pro).PriceUsdPerYear} al año";
            }

            // With a request, the price comes from the cheapest plan that holds the feature rather
            // than always from PRO.
            PlanDefinition cheapest = Plans.CheapestWith(Request.Feature);
            return $"Desde ${cheapest.PriceUsdPerYear} al año con {cheapest.Name}";
        }
    }

    public IReadOnlyList<PlanComparisonRow> Comparison { get; }

    private static string Cell(PlanCode code, Feature f) => (Plans.Get(code).Features & f) == f ? "✓" : "—";

    [RelayCommand]
    private void Activate() => navigation.Navigate(Route.Account);

    [RelayCommand]
    private void Buy() => Process.Start(new ProcessStartInfo("https://store.example/comprar/driver") { UseShellExecute = true });

    [RelayCommand]
    private void Back()
    {
        // Falls back to the dashboard when there is no history, so the button always leads
        // somewhere.
        if (navigation.CanGoBack)
        {
            navigation.GoBack();
        }
        else
        {
            navigation.Navigate(Route.Dashboard);
        }
    }

    public override void OnNavigatedTo(object parameter)
    {
        // Any parameter that is not an UpgradeRequest, including null, clears Request and shows
        // the general comparison.
        Request = parameter as UpgradeRequest;
        // CurrentPlan is raised separately because it reads gate.License rather than Request, so
        // OnRequestChanged does not cover it.
        OnPropertyChanged(nameof(CurrentPlan));
    }
}
