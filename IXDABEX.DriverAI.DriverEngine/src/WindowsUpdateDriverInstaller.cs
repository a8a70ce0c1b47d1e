/*
 * Installs drivers through the Windows Update Agent COM API. InstallAsync returns an error report
 * off Windows. Otherwise it runs Install on a dedicated STA thread with a one-hour timeout, turns
 * the listed exception types into an error report, and then writes one audit entry per processed
 * item. Install handles each ID on its own: it searches online by UpdateID, accepts the EULA,
 * downloads and installs, and records a per-item result plus an overall reboot flag. Serialize and
 * Deserialize convert the report to and from JSON.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>Reporte de una instalación de drivers vía Windows Update: si requiere reinicio, los elementos procesados y el error, si lo hubo.</summary>
public sealed record WindowsUpdateInstallReport(bool RebootRequired, IReadOnlyList<WindowsUpdateInstallItem> Items, string? Error);

public static class WindowsUpdateDriverInstaller
{
    /// <summary>Serialización del reporte — fuera de la util Windows-only para testear en cualquier OS.</summary>
    public static string Serialize(WindowsUpdateInstallReport r) => JsonSerializer.Serialize(r);
    public static WindowsUpdateInstallReport? Deserialize(string json) => JsonSerializer.Deserialize<WindowsUpdateInstallReport>(json);

    /// <summary>
    /// Busca, descarga e instala por Windows Update cada driver nombrado por «wu:&lt;UpdateID&gt;» o
    /// «cat:&lt;UpdateID&gt;» (el Catálogo de Microsoft usa los mismos UpdateID). Cada instalación queda
    /// en el registro de auditoría.
    /// </summary>
    public static async Task<WindowsUpdateInstallReport> InstallAsync(IReadOnlyList<string> ids, IAuditLog audit, string actor, CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows())
            return new WindowsUpdateInstallReport(false, [], "Windows Update no está disponible en este sistema.");

        WindowsUpdateInstallReport report;
        try
        {
            // Cancellation through ct is not in the filter below, so it reaches the caller and no
            // audit entries are written.
            report = await StaThread.RunAsync(() => Install(ids), TimeSpan.FromHours(1), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is COMException or TimeoutException or InvalidOperationException
                                      or UnauthorizedAccessException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // A failed run has an empty item list, so the audit loop below writes nothing.
            report = new WindowsUpdateInstallReport(false, [], $"Windows Update no respondió: {WindowsUpdateDriverCatalog.Describe(ex)}");
        }
        // Auditing starts only after every install has finished, and each entry uses the original
        // prefixed ID as its target.
        foreach (var i in report.Items)
            await audit.WriteAsync(actor, "driver.install.wu", i.UpdateId, i.Success ? "ok" : "error", i.Message, ct).ConfigureAwait(false);
        return report;
    }

    [SupportedOSPlatform("windows")]
    private static WindowsUpdateInstallReport Install(IReadOnlyList<string> ids)
    {
        // One session is shared by every searcher, downloader and installer created in the loop.
        var session = Activator.CreateInstance(
            Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("Windows Update Agent no está disponible."))!;
        ((dynamic)session).ClientApplicationID = "IXDABEX DRIVER";

        var items = new List<WindowsUpdateInstallItem>();
        var reboot = false;
        foreach (var id in ids)
        {
            // Everything after the first colon is kept, so "wu:abc" gives "abc". With no colon,
            // IndexOf returns -1 and the whole string is used.
            var uid = id[(id.IndexOf(':') + 1)..];
            // The id goes into the search criteria, so only a plain GUID is accepted.
            if (!Guid.TryParse(uid, out _))
            {
                items.Add(new(id, id, false, "Identificador de actualización no válido."));
                continue;
            }
            try
            {
                dynamic searcher = ((dynamic)session).CreateUpdateSearcher();
                searcher.Online = true;
                dynamic result = searcher.Search($"UpdateID='{uid}'");
                if ((int)result.Updates.Count == 0)
                {
                    items.Add(new(id, id, false, "Windows Update ya no ofrece esta actualización."));
                    continue;
                }
                // Only the first match is installed. It is wrapped in a one-element collection
                // because the downloader and installer take a collection.
                dynamic update = result.Updates.Item(0);
                string title = update.Title;
                if (!(bool)update.EulaAccepted) update.AcceptEula();

                dynamic updates = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl")!)!;
                updates.Add(update);
                dynamic downloader = ((dynamic)session).CreateUpdateDownloader();
                downloader.Updates = updates;
                downloader.Download();
                dynamic installer = ((dynamic)session).CreateUpdateInstaller();
                installer.Updates = updates;
                dynamic outcome = installer.Install();

                // OperationResultCode: 2 succeeded, 3 succeeded with errors.
                int code = (int)outcome.ResultCode;
                // Any other code counts as a failure and its reboot flag is ignored. The reboot
                // flag accumulates across items, so one pending restart marks the whole report.
                bool ok = code is 2 or 3;
                bool needsReboot = ok && (bool)outcome.RebootRequired;
                reboot |= needsReboot;
                items.Add(new(id, title, ok, ok ? (needsReboot ? "Instalado (reinicio pendiente)" : "Instalado")
                                                : $"Windows Update terminó con el resultado {code}."));
            }
            catch (COMException ex)
            {
                // COM errors are caught per item so the remaining IDs are still processed, while
                // any other exception type aborts the whole loop.
                items.Add(new(id, id, false, WindowsUpdateDriverCatalog.Describe(ex)));
            }
        }
        return new WindowsUpdateInstallReport(reboot, items, null);
    }
}
