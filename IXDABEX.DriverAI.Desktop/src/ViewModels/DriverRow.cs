/*
 * Wraps one DriverScanItem as a row of a hardware table and turns its device, installed driver and
 * best candidate into display strings plus two flags. Most text columns try the candidate's data
 * first, fall back to the installed driver, and show "—" when neither has a value. IsChecked is
 * the only stored state. Every other value is recomputed from Item on each read.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.Hardware;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>Fila tabular de hardware.</summary>
public sealed partial class DriverRow : ObservableObject
{
    [ObservableProperty] private bool _isChecked;

    public DriverRow(DriverScanItem item) => Item = item;

    public DriverScanItem Item { get; }

    /// <summary>
    /// Any category without its own case, such as Usb or Other, gets the "AiChip" icon.
    /// </summary>
    public string Icon => Item.Device.Category switch
    {
        DeviceCategory.Display => "Monitor",
        DeviceCategory.Audio => "Speaker",
        DeviceCategory.Network or DeviceCategory.WiFi => "Wifi",
        DeviceCategory.Cpu => "Cpu",
        DeviceCategory.Storage or DeviceCategory.Nvme => "Disk",
        DeviceCategory.Battery => "Battery",
        _ => "AiChip"
    };

    public string Manufacturer => Item.Device.Manufacturer ?? "—";
    public string Name => Item.Device.Name;
    public string Category => DeviceCategorizer.DisplayName(Item.Device.Category);
    public string Installed => Item.Device.Driver?.Version ?? "Sin controlador";
    public string Candidate => Item.BestCandidate?.Version ?? "—";
    /// <summary>
    /// The candidate's date wins over the installed driver's date. Both use the current culture's
    /// short date pattern.
    /// </summary>
    public string Date => Item.BestCandidate?.Date?.ToString("d")
                          ?? Item.Device.Driver?.Date?.ToString("d") ?? "—";
    /// <summary>
    /// Bytes are divided twice by 1024 and shown with one decimal. For example, 5,242,880 bytes
    /// becomes 5.0 and displays as "5.0 MB".
    /// </summary>
    public string Size => Item.BestCandidate?.SizeBytes is { } s
        ? $"{s / 1024.0 / 1024.0:0.0} MB" : "—";
    public string Source => Item.BestCandidate?.Source ?? Item.Device.Driver?.Provider ?? "—";
    /// <summary>
    /// With a candidate, WHQL signing takes precedence over the signer name. Without one, the
    /// installed driver's IsSigned decides, and a null flag or missing driver gives "Desconocida".
    /// </summary>
    public string Signature => Item.BestCandidate is { } c
        ? (c.WhqlSigned ? "WHQL" : c.Signer ?? "Sin firma")
        : (Item.Device.Driver?.IsSigned is { } s ? (s ? "Firmado" : "Sin firma") : "Desconocida");
    /// <summary>
    /// A missing compatibility result falls to the default arm, which reports the device's own
    /// problem state.
    /// </summary>
    public string Classification => Item.Compatibility?.Classification switch
    {
        CompatibilityClass.Recommended => "Recomendado",
        CompatibilityClass.Optional => "Opcional",
        CompatibilityClass.Caution => "Precaución",
        CompatibilityClass.Blocked => "Bloqueado",
        CompatibilityClass.Unverified => "Sin verificar",
        _ => Item.Device.HasProblem ? "Con problemas" : "Estable",
    };
    public string Benefit => Item.BestCandidate?.ExpectedBenefit ?? "—";
    /// <summary>
    /// Checks at Caution or any higher outcome count as risks. "—" means there is no compatibility
    /// result, which differs from "Ninguno detectado".
    /// </summary>
    public string Risks => Item.Compatibility is { } r
        ? string.Join("; ", r.Checks.Where(c => c.Outcome >= CompatibilityClass.Caution).Select(c => c.Name)) is { Length: > 0 } risks
            ? risks : "Ninguno detectado"
        : "—";
    public string Reboot => Item.BestCandidate is { } c ? (c.RebootRequired ? "Sí" : "No") : "—";

    /// <summary>
    /// All three conditions must hold. A null Compatibility, a non-installable result or a
    /// manual-only result each make this false.
    /// </summary>
    public bool CanInstall => Item.BestCandidate is { } c
        && Item.Compatibility is { IsInstallable: true, ManualOnly: false }
        && !Item.Excluded;

    /// <summary>
    /// True only when there is no candidate and the device either lacks a driver or reports a
    /// problem.
    /// </summary>
    public bool NeedsSearch => Item.BestCandidate is null && (Item.Device.IsMissingDriver || Item.Device.HasProblem);

    public string Status
    {
        get
        {
            // The order of checks matters. Exclusion hides every other state, a missing driver
            // outranks a problem code, and being outdated is checked last.
            if (Item.Excluded) return "Excluido";
            if (Item.Device.IsMissingDriver)
                return Item.BestCandidate is null
                    ? "Falta el driver · búscalo en Microsoft Update Catalog"
                    : "Falta el driver · disponible en " + Item.BestCandidate.Source;
            if (Item.Device.HasProblem)
                return PnpProblemCodes.Describe(Item.Device.ProblemCode)
                    + (Item.BestCandidate is null ? "" : " · hay driver disponible");
            return Item.IsOutdated ? "Actualización disponible" : "Estable";
        }
    }
}
