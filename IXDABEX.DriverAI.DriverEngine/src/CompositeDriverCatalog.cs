using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>
/// Reúne varios catálogos (local, nube, Windows Update, Catálogo de Microsoft Update): consulta a la vez
/// todos los configurados y junta sus respuestas. Un catálogo que falla no impide usar los demás; su
/// error queda en <see cref="Status"/>.
/// </summary>
public sealed class CompositeDriverCatalog : IDriverCatalog
{
    private readonly IDriverCatalog[] _catalogs;
    private string?[] _errors;

    public CompositeDriverCatalog(IDriverCatalog[] catalogs)
    {
        _catalogs = catalogs;
        _errors = new string?[catalogs.Length];
    }

    public bool IsConfigured => _catalogs.Any(c => c.IsConfigured);

    public string Status => string.Join(" · ", _catalogs.Select((c, i) => _errors[i] is { } e ? $"{c.Status} (sin respuesta: {e})" : c.Status));

    public async Task<IReadOnlyList<DriverCandidate>> ResolveAsync(IReadOnlyCollection<string> hardwareIds, SystemProfile system, CancellationToken ct = default)
    {
        var errors = new string?[_catalogs.Length];
        var answers = await Task.WhenAll(_catalogs.Select(async (c, i) =>
        {
            if (!c.IsConfigured) return (IReadOnlyList<DriverCandidate>)Array.Empty<DriverCandidate>();
            try
            {
                return await c.ResolveAsync(hardwareIds, system, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                errors[i] = ex.Message;
                return Array.Empty<DriverCandidate>();
            }
        })).ConfigureAwait(false);
        _errors = errors;
        // The first catalog that offers a candidate id keeps it: local before cloud before Microsoft.
        return answers.SelectMany(a => a).DistinctBy(c => c.Id).ToList();
    }
}
