using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>
/// Catálogo de drivers a través de Windows Update (WUA) — el autoritativo de Microsoft: drivers
/// WHQL‑firmados, con versión, fecha y tamaño exactos, por ID de <b>hardware</b>. Es la fuente que más se
/// acerca al “en vivo” real de cada fabricante (Intel, AMD, Realtek, chipset, gráficas, Wi‑Fi…), que no
/// tienen un servicio de consulta pública al que le podamos pegar por cada ID.
///
/// Criterio de honestidad: solo entrega los drivers cuyo <c>DeviceID</c> coincide <b>exactamente</b> con
/// uno de los dispositivos de esta máquina. Si el ID no está en lo que el cliente instaló, no lo inventa
/// ni se va de parecido.
/// </summary>
public sealed partial class WindowsUpdateDriverCatalog : IDriverCatalog
{
    private readonly Func<bool> _enabled;
    private readonly TimeSpan _timeout;
    private string _status = "Windows Update: pendiente de consultar";

    public const string SourceName = WindowsUpdateInfo.SourceName;

    public WindowsUpdateDriverCatalog(Func<bool>? enabled = null, TimeSpan? timeout = null)
    {
        _enabled = enabled ?? (() => true);
        _timeout = timeout ?? TimeSpan.FromMinutes(4);
    }

    public bool IsConfigured => OperatingSystem.IsWindows() && _enabled();

    /// <summary>
    /// While disabled, this fixed text hides any status left from an earlier query.
    /// </summary>
    public string Status => IsConfigured ? _status : "Windows Update desactivado o no disponible";

    public async Task<IReadOnlyList<DriverCandidate>> ResolveAsync(IReadOnlyCollection<string> hardwareIds, SystemProfile system, CancellationToken ct)
    {
        if (!IsConfigured)
        {
            return Array.Empty<DriverCandidate>();
        }

        try
        {
            var all = await StaThread.RunAsync(
                () => Search(system.Architecture), _timeout, ct).ConfigureAwait(false);
            // Matching ignores case, so "PCI\VEN_8086" and "pci\ven_8086" are treated as the same
            // ID.
            var wanted = hardwareIds.ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Solo los que casan con el ID de un dispositivo de esta máquina.
            var matched = all.Where(c => c.HardwareIds.Any(wanted.Contains)).ToList();

            // For example, 7 found and 5 matched gives 2 updates reported as belonging to devices
            // not present.
            var extra = all.Count - matched.Count;
            _status = $"Windows Update consultado: {matched.Count} drivers nuevos para tus dispositivos"
                       + (extra > 0 ? $" ({extra} más para dispositivos desconectados)" : "");
            return matched;
        }
        catch (Exception ex) when (ex is COMException or TimeoutException or InvalidOperationException
                                      or UnauthorizedAccessException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // Only the listed exception types become a status message; any other exception reaches
            // the caller.
            _status = $"Windows Update no respondió: {Describe(ex)}";
            return Array.Empty<DriverCandidate>();
        }
    }

    /// <summary>Texto legible de un error (un COMException también trae el código, para poder buscarlo).</summary>
    public static string Describe(Exception ex) => ex is COMException com
        ? $"código 0x{com.HResult:X8} ({WindowsUpdateInfo.HResultText(com.HResult)})"
        : ex.Message;

    // ---------------- WUA COM (late-bound) ----------------

    private static List<DriverCandidate> Search(string architecture)
    {
        var session = Activator.CreateInstance(
            Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("Windows Update Agent no está disponible."))!;
        ((dynamic)session).ClientApplicationID = "IXDABEX DRIVER";

        var searcher = ((dynamic)session).CreateUpdateSearcher();
        searcher.Online = true;
        dynamic result = searcher.Search("IsInstalled=0 and Type='Driver' and IsHidden=0");

        var found = new List<DriverCandidate>();
        int count = (int)result.Updates.Count;
        for (int i = 0; i < count; i++)
        {
            dynamic update = result.Updates.Item(i);
            // Updates without a hardware ID are skipped, because matching against this machine's
            // devices depends on that ID.
            string hwid = Try<string>(() => update.DriverHardwareID) ?? "";
            if (string.IsNullOrWhiteSpace(hwid))
            {
                continue;
            }

            string title = update.Title;
            string uid = update.Identity.UpdateID;
            // The driver date is labelled UTC as-is, without shifting the clock time; an
            // unreadable date gives null.
            DateTimeOffset? date = Try<DateTime?>(() => (DateTime)update.DriverVerDate) is { } d
                ? new DateTimeOffset(DateTime.SpecifyKind(d, DateTimeKind.Utc))
                : null;
            // The size arrives as a decimal over COM, so it is unboxed as decimal before narrowing
            // to long; a failed read leaves the size null.
            long? size = Try<long?>(() => (long)(decimal)update.MaxDownloadSize);
            // A failed read gives 0, so an unreadable reboot behaviour is reported as no reboot
            // needed; any nonzero value counts as needing one.
            bool rebootRequired = Try<int>(() => (int)update.InstallationBehavior.RebootBehavior) != 0;

            string? wuCategory = null;
            try
            {
                // When several classification categories are present, the last one wins; a COM
                // failure partway keeps whatever was already found.
                foreach (dynamic category in update.Categories)
                {
                    if ((string)category.Type == "UpdateClassification")
                    {
                        wuCategory = category.Name;
                    }
                }
            }
            catch (COMException)
            {
            }

            found.Add(new DriverCandidate
            {
                Id = "wu:" + uid,
                HardwareIds = new[] { hwid },
                Manufacturer = Try<string>(() => update.DriverManufacturer) ?? Try<string>(() => update.DriverProvider),
                Model = Try<string>(() => update.DriverModel),
                DriverClass = null,
                Version = ParseVersion(title) ?? "Según Windows Update",
                Date = date,
                Architectures = new[] { architecture },
                SizeBytes = size,
                Signer = "Microsoft Windows Hardware Compatibility Publisher",
                WhqlSigned = true,
                RebootRequired = rebootRequired,
                Validation = ValidationStatus.Validated,
                Source = SourceName,
                WindowsClassification = Try<bool>(() => update.BrowseOnly) ? "Optional" : "Important",
                ExpectedBenefit = $"{title}{(wuCategory is null ? "" : $" · {wuCategory}")}",
                Restrictions = Array.Empty<string>(),
            });
        }

        return found;
    }

    /// <summary>"Intel - Net - 27.1.2.0" → 27.1.2.0 · "Intel - System - 10.1.18900.8283" → 10.1.18900.8283.</summary>
    public static string? ParseVersion(string title)
    {
        Match m = TrailingVersion().Match(title.Trim());
        return m.Success ? m.Groups[1].Value : null;
    }

    [GeneratedRegex(@"(\d+\.\d+(?:\.\d+){0,2})\s*$")]
    private static partial Regex TrailingVersion();

    private static T? Try<T>(Func<T> f)
    {
        try
        {
            return f();
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException)
        {
            // The fallback is default(T): null for strings and nullable types, false for bool and
            // 0 for int, which callers read as meaningful values.
            return default;
        }
    }
}
