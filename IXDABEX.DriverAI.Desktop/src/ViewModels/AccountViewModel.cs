using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.Licensing;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>
/// Cuenta y licencia: activación con una clave o un token de activación, liberación de este
/// equipo, comparación de planes y compra en la tienda oficial.
/// </summary>
public sealed partial class AccountViewModel : PageViewModel
{
    /// <summary>
    /// Buy opens this through the shell so the default browser handles it. Without UseShellExecute,
    /// the address would be started as a program.
    /// </summary>
    private const string BuyUrl = "https://store.example/comprar";
    private readonly AppState state;
    private readonly LicenseService licenses;
    private readonly DialogService dialogs;
    private readonly NavigationService nav;

    [ObservableProperty]
    private string licenseKey = "";

    public AccountViewModel(AppState state, LicenseService licenses, DialogService dialogs, NavigationService nav)
    {
        this.state = state;
        this.licenses = licenses;
        this.dialogs = dialogs;
        this.nav = nav;
    }

    public override string Title => "Cuenta y licencia";
    public override string Subtitle => "Account & License · solo licencias firmadas por el backend";

    /// <summary>
    /// Fully qualified because, inside this class, Plans names this property itself.
    /// </summary>
    public IReadOnlyList<PlanDefinition> Plans => Licensing.Plans.Defaults;

    public string StatusText
    {
        get
        {
            var license = state.License;
            return license is null
                ? "Sin licencia: plan IXDABEX DRIVER FREE."
                : $"{license.DisplayName} · {license.Message}";
        }
    }

    public string DeviceId => LicenseService.DeviceHash();

    [RelayCommand]
    private void ComparePlans() => nav.Navigate(Route.Upgrade);

    [RelayCommand]
    private void CopyDeviceId() => Clipboard.SetText(DeviceId);

    /// <summary>
    /// Compra oficial: abre la tienda en el navegador. El pago lo gestiona la tienda, nunca esta app.
    /// </summary>
    [RelayCommand]
    private void Buy() => Process.Start(new ProcessStartInfo(BuyUrl) { UseShellExecute = true });

    /// <summary>
    /// Activación: un token de activación se verifica localmente; una clave con el formato de la
    /// tienda se activa por su propia vía; cualquier otra clave se valida contra el backend.
    /// </summary>
    [RelayCommand]
    private async Task Activate()
    {
        // Empty or blank input is ignored without entering the busy state.
        if (string.IsNullOrWhiteSpace(LicenseKey)) return;
        IsBusy = true;
        try
        {
            // Order matters: a key that passes the token test never reaches the other two checks.
            // Only the backend path trims the key; the other two receive it as typed.
            state.License = LicenseService.LooksLikeToken(LicenseKey)
                ? licenses.ActivateToken(LicenseKey)
                : JalvitixLicensing.LooksLikeKey(LicenseKey)
                    ? await licenses.ActivateJalvitixAsync(LicenseKey, CancellationToken.None)
                    : await licenses.ActivateAsync(LicenseKey.Trim(), CancellationToken.None);
            if (state.License.State == LicenseState.Active)
            {
                // Cleared only on success, so a rejected key stays in the box to be corrected.
                LicenseKey = "";
                dialogs.Info("Licencia activada",
                    $"{state.License.DisplayName} activo. {state.License.Message}\n\nSe han desbloqueado todas las funciones de tu plan.");
            }
            else
            {
                dialogs.Info("Activación", state.License.Message);
            }
        }
        catch (HttpRequestException ex)
        {
            dialogs.Info("Activación", $"No se pudo contactar con el servidor de licencias: {ex.Message}");
        }
        finally
        {
            // This runs in finally, so the busy flag and the status text also reset after a failed
            // activation.
            IsBusy = false;
            OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>Desactiva este equipo en el servidor de licencias.</summary>
    [RelayCommand]
    private async Task Deactivate()
    {
        if (!dialogs.Confirm("Desactivar licencia",
                "Se liberará este equipo de tu licencia. Las funciones de recuperación seguirán disponibles."))
            return;
        // A network failure is shown but not rethrown, and the license is re-read afterwards
        // either way.
        try { await licenses.DeactivateAsync(CancellationToken.None); }
        catch (HttpRequestException ex) { dialogs.Info("Desactivación", ex.Message); }
        state.License = licenses.GetCurrent();
        OnPropertyChanged(nameof(StatusText));
    }

    public override void OnNavigatedTo(object? parameter)
    {
        // Re-read on every visit, so the page shows changes made from other screens.
        state.License = licenses.GetCurrent();
        OnPropertyChanged(nameof(StatusText));
    }
}
