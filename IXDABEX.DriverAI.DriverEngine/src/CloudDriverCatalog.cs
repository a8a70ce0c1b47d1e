using System.Net.Http.Json;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>Catálogo del backend IXDABEX Driver Cloud: el motor consulta /api/v1/catalog/resolve por los hardware IDs del equipo y guarda la respuesta en caché.
/// Si la petición HTTP falla y existe la caché, se usan los candidatos guardados que coinciden por hardware ID o ID compatible.
/// Contrato HTTP conservado (DriverCandidate).</summary>
public sealed partial class CloudDriverCatalog : IDriverCatalog
{
    public CloudDriverCatalog(HttpClient http, Func<string> baseUrl, string cacheDirectory)
    {
        _http = http; _baseUrl = baseUrl; Directory.CreateDirectory(cacheDirectory);
        _cacheFile = Path.Combine(cacheDirectory, "catalog-cache.json");
    }

    /// <summary>
    /// The URL is read on every call, so a settings change applies without rebuilding. Only
    /// absolute https URLs count.
    /// </summary>
    public bool IsConfigured { get { var u = _baseUrl(); return Uri.TryCreate(u, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps; } }
    public string Status => IsConfigured ? "Catálogo IXDABEX Driver Cloud configurado" : "Catálogo no configurado: define la URL del backend IXDABEX Driver Cloud en Ajustes.";

    public async Task<IReadOnlyList<DriverCandidate>> ResolveAsync(IReadOnlyCollection<string> hardwareIds, SystemProfile system, CancellationToken ct)
    {
        var payload = new { hardwareIds = hardwareIds, osBuild = system.OsBuild, architecture = system.Architecture };
        // Error statuses also fall back, because EnsureSuccessStatusCode throws
        // HttpRequestException, and so does a timeout that the caller did not cancel. Without a
        // cache file, the exception propagates.
        try
        {
            using var resp = await _http.PostAsJsonAsync(new Uri(_baseUrl().TrimEnd('/') + "/api/v1/catalog/resolve"), payload, Json.Options, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var items = await resp.Content.ReadFromJsonAsync<List<DriverCandidate>>(Json.Options, ct).ConfigureAwait(false)
                        ?? new List<DriverCandidate>();
            // The cache is overwritten and holds only the last query's results, which is why the
            // fallback filters it again.
            await File.WriteAllTextAsync(_cacheFile, System.Text.Json.JsonSerializer.Serialize(items, Json.Options), ct).ConfigureAwait(false);
            return items;
        }
        catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
                                   && File.Exists(_cacheFile))
        {
            var cached = System.Text.Json.JsonSerializer.Deserialize<List<DriverCandidate>>(await File.ReadAllTextAsync(_cacheFile, ct).ConfigureAwait(false), Json.Options) ?? new();
            var set = hardwareIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            return cached.Where(c => c.HardwareIds.Any(set.Contains) || c.CompatibleIds.Any(set.Contains)).ToList();
        }
    }
}
