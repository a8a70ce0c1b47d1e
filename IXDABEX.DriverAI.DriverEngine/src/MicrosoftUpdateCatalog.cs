using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>
/// Catálogo de Microsoft Update (catalog.update.microsoft.com), la biblioteca pública de drivers WHQL de
/// Microsoft: se busca por el chip de cada dispositivo (bus, fabricante y modelo, ver
/// <see cref="WindowsUpdateInfo.ShortHardwareId"/>) y cada fila de driver de la página de resultados se
/// convierte en un candidato <c>cat:&lt;id de la actualización&gt;</c>. Las respuestas se guardan en caché;
/// si la consulta falla y la caché existe, se usan los candidatos guardados de esos dispositivos.
/// </summary>
public sealed partial class MicrosoftUpdateCatalog : IDriverCatalog
{
    public const string SourceName = "Microsoft Update Catalog";

    private readonly HttpClient _http;
    private readonly Func<bool> _enabled;
    private readonly string _cacheFile;
    private string _status = "Catálogo de Microsoft Update: pendiente de consultar";

    public MicrosoftUpdateCatalog(HttpClient http, Func<bool> enabled, string cacheFile)
    {
        _http = http; _enabled = enabled; _cacheFile = cacheFile;
    }

    public bool IsConfigured => _enabled();
    public string Status => IsConfigured ? _status : "Catálogo de Microsoft Update desactivado en Ajustes";

    public async Task<IReadOnlyList<DriverCandidate>> ResolveAsync(IReadOnlyCollection<string> hardwareIds, SystemProfile system, CancellationToken ct = default)
    {
        if (!IsConfigured) return Array.Empty<DriverCandidate>();

        // Only bus\vendor&device ids are searched: a vendor or class alone would bring every driver
        // of that maker.
        var chips = hardwareIds.Select(WindowsUpdateInfo.ShortHardwareId)
            .Where(h => ChipId().IsMatch(h))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        try
        {
            var found = new List<DriverCandidate>();
            await Parallel.ForEachAsync(chips, new ParallelOptions { MaxDegreeOfParallelism = SpeedProfile.CatalogQueries, CancellationToken = ct },
                async (chip, t) =>
                {
                    var html = await _http.GetStringAsync(WindowsUpdateInfo.CatalogSearchUrl(chip), t).ConfigureAwait(false);
                    var rows = ParseResults(html, chip, system.Architecture);
                    lock (found) found.AddRange(rows);
                }).ConfigureAwait(false);

            // One driver can serve several chips: it is kept once, with every chip it was found for.
            var items = found.GroupBy(c => c.Id)
                .Select(g => g.First() with { HardwareIds = g.SelectMany(c => c.HardwareIds).Distinct(StringComparer.OrdinalIgnoreCase).ToList() })
                .ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_cacheFile))!);
            await File.WriteAllTextAsync(_cacheFile, JsonSerializer.Serialize(items, Json.Options), ct).ConfigureAwait(false);
            _status = $"Catálogo de Microsoft Update consultado: {items.Count} drivers para {chips.Count} chips";
            return items;
        }
        // A timeout that the caller did not cancel falls back to the cache as well.
        catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
                                   && File.Exists(_cacheFile))
        {
            var cached = JsonSerializer.Deserialize<List<DriverCandidate>>(await File.ReadAllTextAsync(_cacheFile, ct).ConfigureAwait(false), Json.Options) ?? new();
            var set = chips.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var items = cached.Where(c => c.HardwareIds.Any(set.Contains)).ToList();
            _status = $"Catálogo de Microsoft Update sin respuesta ({ex.Message}): {items.Count} drivers de la última consulta";
            return items;
        }
    }

    /// <summary>
    /// Reads the results table of Search.aspx: per row, cell 1 title, 3 classification, 4 last updated
    /// (US date), 5 version and 6 size (its last span holds the bytes); the row's id is the update id.
    /// Rows that are not drivers are skipped.
    /// </summary>
    private static List<DriverCandidate> ParseResults(string html, string chip, string architecture)
    {
        var list = new List<DriverCandidate>();
        foreach (Match row in Row().Matches(html))
        {
            var cells = Cell().Matches(row.Groups["body"].Value).Select(m => m.Groups["text"].Value).ToList();
            if (cells.Count < 7 || !Guid.TryParse(row.Groups["id"].Value, out var updateId)) continue;
            var title = Text(cells[1]);
            var classification = Text(cells[3]);
            if (!classification.StartsWith("Driver", StringComparison.OrdinalIgnoreCase)) continue;

            var version = Text(cells[5]);
            DateTimeOffset? date = DateTime.TryParse(Text(cells[4]), CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None, out var d)
                ? new DateTimeOffset(DateTime.SpecifyKind(d, DateTimeKind.Utc))
                : null;
            long? size = Span().Matches(cells[6]).Select(m => long.TryParse(Text(m.Groups["text"].Value), NumberStyles.None, CultureInfo.InvariantCulture, out var b) ? b : (long?)null)
                .LastOrDefault(b => b is not null);
            var dash = title.IndexOf(" - ", StringComparison.Ordinal);
            list.Add(new DriverCandidate
            {
                Id = "cat:" + updateId.ToString("D"),
                HardwareIds = new[] { chip },
                Manufacturer = dash > 0 ? title[..dash] : null,
                Version = DriverVersion.TryParse(version, out _) ? version : WindowsUpdateDriverCatalog.ParseVersion(title) ?? version,
                Date = date,
                // The results page does not name an architecture; an ARM64 package says so in its title.
                Architectures = new[] { title.Contains("ARM64", StringComparison.OrdinalIgnoreCase) ? "arm64" : architecture },
                SizeBytes = size,
                Signer = WindowsUpdateInfo.WhqlSigner,
                WhqlSigned = true,
                Validation = ValidationStatus.Validated,
                Source = SourceName,
                ExpectedBenefit = $"{title} · {classification}",
            });
        }
        return list;
    }

    private static string Text(string html) => Spaces().Replace(WebUtility.HtmlDecode(Tag().Replace(html, " ")), " ").Trim();

    [GeneratedRegex(@"^(PCI\\VEN_[0-9A-F]{4}&DEV_[0-9A-F]{4}|(USB|HID)\\VID_[0-9A-F]{4}&PID_[0-9A-F]{4})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ChipId();

    [GeneratedRegex(@"<tr[^>]*\bid=""(?<id>[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})_R\d+""[^>]*>(?<body>.*?)</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Row();

    [GeneratedRegex(@"<td[^>]*>(?<text>.*?)</td>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Cell();

    [GeneratedRegex(@"<span[^>]*>(?<text>.*?)</span>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Span();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
