using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using IXDABEX.DriverAI.Desktop.Services;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>
/// "Más de IXDABEX": el catálogo de programas de IXDABEX Technologies, leído de
/// <c>jalvitix.com/api/v1/programs</c> (una sola fuente de verdad: publicar en la
/// web basta para que aparezca aquí). Installers are only ever downloaded
/// from jalvitix.com, after the user confirms.
/// </summary>
public sealed partial class MoreAppsViewModel : PageViewModel
{
    /// <summary>Official source of the programs list (machine-readable).</summary>
    public const string ApiUrl = "https://jalvitix.com/api/v1/programs";
    public override string Title => "Más de IXDABEX";
    public override string Subtitle => "Otros programas de IXDABEX Technologies para tu PC";

    // Installers can be large: one shared client with a long timeout.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };
    private readonly DialogService _dialogs;
    private bool _loaded;

    /// <summary>Branded pack:// art embedded in the app for the section's own products.</summary>
    private static readonly Dictionary<string, string> BundledLogos =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["spyson"] = "pack://application:,,,/Assets/app-spyson.png",
        };

    /// <summary>Slugs that live in this app's sidebar already — never duplicated here.</summary>
    private static readonly HashSet<string> NotPrograms = new(StringComparer.OrdinalIgnoreCase)
    {
        "urudriver", "uruclip",
    };

    public MoreAppsViewModel(DialogService dialogs) { _dialogs = dialogs; }

    public ObservableCollection<IxdabexApp> Apps { get; } = [];

    /// <summary>The section's own programs, used only when the catalog can't be
    /// reached — the section should never read as empty.</summary>
    private static IxdabexApp[] Fallback() => [
        new("spyson", "IXDABEX Spyson",
            "Antivirus y limpieza para Windows: protección inteligente para tu mundo digital.",
            "Seguridad", "Gratis · Pro desde 15 USD",
            BundledLogos["spyson"],
            "https://spyson.jalvitix.com/", download: "https://spyson.jalvitix.com/descargar"),
    ];

    public override async void OnNavigatedTo(object parameter)
    {
        if (_loaded) { RefreshInstalled(); return; }
        // Set before the first await, so a second navigation during the fetch only refreshes flags
        // instead of loading twice. It never resets, so a fallback list stays until the view model
        // is recreated.
        _loaded = true;
        IsBusy = true;

        List<IxdabexApp> loaded;
        try
        {
            // This 10-second limit applies only to the catalog request, not to the client's
            // 30-minute timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            loaded = Parse(await Http.GetStringAsync(ApiUrl, cts.Token));
            if (loaded.Count == 0) loaded = [.. Fallback()]; // empty/bad feed → offline list
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            loaded = [.. Fallback()]; // no connection or a bad upstream response → offline list
        }

        Apps.Clear();
        foreach (var a in loaded.Where(a => !NotPrograms.Contains(a.Slug))) Apps.Add(a);
        RefreshInstalled();
        IsBusy = false;
    }

    /// <summary>Match IXDABEX entries in "Add or remove programs" by their published app
    /// identity (normalized name substring) — works for per-user AND per-machine
    /// installs, so an app installed without admin is still detected.</summary>
    private void RefreshInstalled()
    {
        var names = InstalledNames(); // computed once, matched against every app
        // Matching is a substring test on normalized names: an app named "Foo Bar" becomes
        // "foobar", which is found in an installed "Foo Bar 2.1 (x64)" normalized to
        // "foobar21x64".
        foreach (var a in Apps) a.Installed = names.Any(n => Norm(n).Contains(Norm(a.Name), StringComparison.Ordinal));
    }

    /// <summary>Only https on jalvitix.com or one of its subdomains — the API's
    /// <c>url</c>/<c>download</c>/<c>logo</c> values are linked/loaded verbatim, so
    /// a foreign host is never displayed or contacted.</summary>
    private static bool IsJalvitix(Uri u)
        => u.Scheme == Uri.UriSchemeHttps
           && (u.Host == "jalvitix.com" || u.Host.EndsWith(".jalvitix.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>Maps the API's camelCase wire rows onto the UI record. Every string
    /// is a remote value, so each is screened before it reaches the
    /// layout or becomes a launch target.</summary>
    private static List<IxdabexApp> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var list = new List<IxdabexApp>();
        // EnumerateArray throws InvalidOperationException when the root is not an array; the
        // caller catches that and shows the fallback list.
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            // Missing or non-string properties read as "", so later checks treat them as absent.
            string S(string p) => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";

            var slug = S("slug");
            // A row whose page URL fails the check is dropped entirely, since Url is the fallback
            // target for every action.
            if (!Uri.TryCreate(S("url"), UriKind.Absolute, out var page) || !IsJalvitix(page)) continue;

            // A rejected download link becomes null, and Open then only opens the page.
            string? download = Uri.TryCreate(S("download"), UriKind.Absolute, out var dl) && IsJalvitix(dl)
                ? dl.ToString() : null;

            // Locally embedded pack art wins when there is any. Otherwise an https
            // image URL on jalvitix.com — the logo, else the cover; anything else renders none.
            string? art = BundledLogos.GetValueOrDefault(slug)
                ?? new[] { S("logo"), S("cover") }.FirstOrDefault(i =>
                    Uri.TryCreate(i, UriKind.Absolute, out var u) && IsJalvitix(u)
                    && Regex.IsMatch(u.AbsolutePath, @"\.(png|jpe?g)$", RegexOptions.IgnoreCase));

            // Kept only when exactly 64 hex digits. Otherwise null, and the download is not
            // verified.
            var sha = S("sha256");
            list.Add(new IxdabexApp(slug,
                name: new[] { S("name"), S("title") }.FirstOrDefault(s => s.Length > 0) ?? "",
                tagline: Regex.Replace(S("tagline"), @"\*\*|__", ""), // markdown flags, not display text
                category: S("category"), priceLabel: S("priceLabel"), image: art, url: page.ToString(),
                download: download,
                sha256: Regex.IsMatch(sha, "^[0-9a-fA-F]{64}$") ? sha : null));
        }
        return list;
    }

    [RelayCommand]
    private async Task Open(IxdabexApp? a)
    {
        // IsWorking stops a second click from starting a parallel download of the same entry.
        if (a is null || a.IsWorking) return;

        // Entries without a download link: the official page decides.
        if (a.Download is null) { FixService.OpenUri(a.Url); return; }

        if (!_dialogs.Confirm("Instalar " + a.Name, "IXDABEX DRIVER descargará el instalador oficial de "
                + a.Name + " desde jalvitix.com y lo abrirá.",
            [
                "La descarga viene solo de jalvitix.com.",
                "Windows comprobará el instalador antes de abrirlo (SmartScreen).",
                "Tú decides en el instalador: puedes cancelarlo en cualquier momento.",
            ],
            IXDABEX.DriverAI.Core.Models.RiskLevel.Medium, requiresAdmin: false)) return;

        a.IsWorking = true;
        a.Progress = 0;
        a.Status = "Conectando con jalvitix.com…";
        string? file = null;
        try
        {
            // ResponseHeadersRead streams the body to disk instead of buffering it. No token is
            // passed, so only the client's 30-minute timeout bounds the download.
            using var resp = await Http.GetAsync(a.Download, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();

            // The download may redirect: the file is only
            // accepted if the URL it was finally served from is jalvitix.com itself.
            var final = resp.RequestMessage?.RequestUri;
            if (final is null || !IsJalvitix(final))
                throw new InvalidOperationException("La descarga no viene de jalvitix.com; se canceló por seguridad.");

            var name = resp.Content.Headers.ContentDisposition?.FileNameStar
                       ?? resp.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? "";
            name = Path.GetFileName(name); // never trust an absolute/path-laden name
            // Only word characters, dots, hyphens and spaces ending in .exe or .msi pass. A
            // missing header gives "" and falls through to the page.
            if (!Regex.IsMatch(name, @"^[\w.\- ]+\.(exe|msi)$", RegexOptions.IgnoreCase))
            { // unexpected payload → open the official page instead
                // Nothing has been written yet and file is still null, so the finally block only
                // resets IsWorking.
                a.Status = null;
                FixService.OpenUri(a.Url);
                return;
            }

            var tmp = Path.Combine(Path.GetTempPath(), "IXDABEX-Descargas");
            Directory.CreateDirectory(tmp);
            // File.Create truncates, so a later download with the same name overwrites an earlier
            // one.
            file = Path.Combine(tmp, name);
            var total = resp.Content.Headers.ContentLength;
            await using (var src = await resp.Content.ReadAsStreamAsync())
            await using (var dst = File.Create(file))
            {
                var buf = new byte[81920];
                long done = 0; int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    done += n;
                    // Without a Content-Length, progress stays at 0 and the connecting status
                    // remains until the copy ends.
                    if (total is > 0)
                    {
                        // With 52,428,800 of 104,857,600 bytes done, Progress is 50 and the status
                        // reads "50 de 100 MB".
                        a.Progress = done * 100.0 / total.Value;
                        a.Status = $"Descargando… {done / 1048576.0:0} de {total.Value / 1048576.0:0} MB";
                    }
                }
            }

            // Integrity when the catalog publishes a checksum: verify the bytes on
            // disk before handing them to the OS (SmartScreen still applies).
            if (a.Sha256 is { } expected)
                await using (var check = File.OpenRead(file))
                    if (!Convert.ToHexString(await SHA256.HashDataAsync(check))
                            .Equals(expected, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            "El instalador descargado no coincide con el publicado en jalvitix.com; se borró por seguridad.");

            // Mark the file as downloaded from the internet so Windows applies its own
            // protections (SmartScreen/antivirus) instead of running it silently.
            try { File.WriteAllText(file + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=" + final + "\r\n"); }
            catch (Exception e) when (e is IOException or NotSupportedException or UnauthorizedAccessException)
            { /* not NTFS / stream unsupported: the explicit consent above still applied */ }
            a.Status = "Abriendo el instalador…";
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            a.Status = "Sigue los pasos del instalador. Cuando termine, aparecerá como instalado aquí.";
            // Cleared so the finally block does not delete the installer that was just started.
            file = null; // keep it for the installer it just launched
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Every Win32Exception, which here can only come from Process.Start, is reported as
            // the user cancelling.
            a.Status = e is System.ComponentModel.Win32Exception
                ? "Cancelaste la instalación."
                : "No se pudo instalar: " + e.Message;
        }
        finally
        {
            // Reached with a path after a failed copy, a checksum mismatch or a failed start. An
            // IOException on delete is swallowed and leaves the file in the temp folder.
            if (file is not null) { try { File.Delete(file); } catch (IOException) { } }
            a.IsWorking = false;
        }
    }

    // Cards open their own page in the browser.
    [RelayCommand] private static void OpenPage(IxdabexApp? a) { if (a is not null) FixService.OpenUri(a.Url); }
    [RelayCommand] private static void OpenSite() => FixService.OpenUri("https://jalvitix.com/");

    /// <summary>Fold to [a-z0-9]; every other character, accented letters included, is dropped.</summary>
    private static string Norm(string s) => Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]", "");

    /// <summary>Display names of installed apps, read once (both hives, 64- and 32-bit nodes).</summary>
    private static List<string> InstalledNames()
    {
        var names = new List<string>();
        // Duplicates across hives or views are harmless, because callers only test Any.
        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            foreach (var path in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                                         @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                // A missing key, such as WOW6432Node on 32-bit Windows, is skipped.
                using var key = root.OpenSubKey(path);
                if (key is null) continue;
                foreach (var sub in key.GetSubKeyNames())
                {
                    using var k = key.OpenSubKey(sub);
                    if (k?.GetValue("DisplayName") is string n && n.Contains("IXDABEX", StringComparison.OrdinalIgnoreCase)) names.Add(n);
                }
            }
        return names;
    }
}
