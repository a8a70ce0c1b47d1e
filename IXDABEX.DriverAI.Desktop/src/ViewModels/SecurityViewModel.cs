/*
 * Drives the security page: each visit rebuilds a fixed list of twelve protection cards and
 * reloads the recent audit log, and a command checks the signature of a file the user picks. Card
 * state comes from fixed true values, from whether the process runs on Windows, and from the
 * shared AppState's service availability and cloud consent setting. ProtectionView maps a nullable
 * Active flag to a brush and a Spanish label, so null reads as unknown rather than off.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

public sealed record ProtectionView(string Name, string Description, bool? Active, string Detail)
{
    /// <summary>
    /// Three-way choice on every read: null gives the Ixdabex.Unknown resource, true gives
    /// Ixdabex.Security and false gives Ixdabex.Warn; the label below follows the same split.
    /// </summary>
    public Brush Brush => Active is null ? DashboardViewModel.Res("Ixdabex.Unknown") : Active.Value ? DashboardViewModel.Res("Ixdabex.Security") : DashboardViewModel.Res("Ixdabex.Warn");
    public string State => Active is null ? "Desconocido" : Active.Value ? "Activo" : "Atención";
}

public sealed partial class SecurityViewModel : PageViewModel
{
    private readonly AppState state;
    private readonly IAuditLog audit;
    private readonly DialogService dialogs;

    public SecurityViewModel(AppState state, IAuditLog audit, DialogService dialogs)
    {
        this.state = state; this.audit = audit; this.dialogs = dialogs;
        Protections = new ObservableCollection<ProtectionView>();
        Audit = new ObservableCollection<AuditEntry>();
        // The generated SignatureResult property starts empty, so the page shows no result until a
        // file has been verified.
        signatureResult = "";
    }

    public override string Title => "Seguridad";
    public override string Subtitle => "Driver Security · 12 protecciones";

    public ObservableCollection<ProtectionView> Protections { get; }
    public ObservableCollection<AuditEntry> Audit { get; }

    /// <summary>
    /// The cards are rebuilt synchronously on each visit and only the audit read is awaited, so the
    /// cards are filled before the log.
    /// </summary>
    public override async void OnNavigatedTo(object parameter)
    {
        Protections.Clear();
        // Read once so that the Signature Guard card's flag and its detail text always agree.
        bool windows = OperatingSystem.IsWindows();
        Protections.Add(new("Trusted Source", "Solo fuentes y dominios HTTPS autorizados.", true, $"{TrustedSourceRegistry.Default().Sources.Count} fuentes registradas"));
        Protections.Add(new("Signature Guard", "Verificación Authenticode con WinVerifyTrust.", windows, windows ? "Disponible" : "Requiere Windows"));
        Protections.Add(new("Hash Guard", "SHA-256 obligatorio antes de instalar.", true, "Comparación en tiempo constante"));
        Protections.Add(new("Compatibility Lock", "Motor determinista; la IA no anula bloqueos.", true, "14 comprobaciones por candidato"));
        Protections.Add(new("OEM Protection", "No sustituye controladores OEM personalizados automáticamente.", true, "Activo"));
        // ServiceAvailable is passed through as is, so null shows as unknown, but the detail only
        // says available when it is exactly true, so null and false both read as not available.
        Protections.Add(new("Backup Guard", "Respaldo previo a cada instalación.", state.ServiceAvailable, state.ServiceAvailable == true ? "Servicio IXDABEX disponible" : "Servicio IXDABEX no disponible"));
        // Shares the Backup Guard flag, so both cards change state together.
        Protections.Add(new("Rollback Engine", "Reversión automática si la verificación falla.", state.ServiceAvailable, "Depende del servicio IXDABEX"));
        Protections.Add(new("Secure Update", "Descargas HTTPS, reanudables y verificadas; sin ejecutar paquetes desconocidos.", true, "Activo"));
        // Active stays true here; only the detail text follows the consent setting.
        Protections.Add(new("Privacy Shield", "Redacción de datos personales antes de enviar a la nube.", true, state.Settings.SendDiagnosticsToCloudConsent ? "Envío a la nube autorizado (redactado)" : "Sin envío a la nube"));
        Protections.Add(new("Audit Trail", "Registro de todas las operaciones.", true, "SQLite local + servicio"));
        Protections.Add(new("Firmware Lock", "BIOS/firmware fuera de actualizaciones automáticas.", true, "Activo"));
        Protections.Add(new("AI Safety Gate", "La IA no ejecuta comandos; solo propone planes con autorización.", true, "Ejecutor determinista con lista permitida"));

        // The log shows at most the 100 most recent entries. It is cleared and filled only after
        // the read completes, so two visits that overlap never list an entry twice.
        var recent = await audit.ReadRecentAsync(100);
        Audit.Clear();
        foreach (var e in recent)
        {
            Audit.Add(e);
        }
    }

    [ObservableProperty] private string signatureResult;

    [RelayCommand]
    private void VerifyFile()
    {
        string? path = dialogs.PickOpenFile("Archivos firmables (*.cat;*.sys;*.exe;*.dll;*.msi)|*.cat;*.sys;*.exe;*.dll;*.msi|Todos (*.*)|*.*");
        // A null path returns early and leaves the previous result on screen.
        if (path is null)
        {
            return;
        }

        SignatureReport r = SignatureVerifier.Verify(path);
        // For example, verifying drv.sys yields "drv.sys: State · Detail", followed by a new line
        // with the signer only when Subject is not null.
        SignatureResult = $"{Path.GetFileName(path)}: {r.State} · {r.Detail}{(r.Subject is null ? "" : "\nFirmante: " + r.Subject)}";
    }
}
