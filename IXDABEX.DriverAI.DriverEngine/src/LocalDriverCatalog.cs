/*
 * Holds an in-memory list of driver candidates that Load replaces wholesale, and ResolveAsync
 * returns the entries whose hardware or compatible IDs match any requested ID, ignoring case.
 */
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.DriverEngine;

public sealed partial class LocalDriverCatalog : IDriverCatalog
{
    public LocalDriverCatalog()
    {
        _items = new List<DriverCandidate>();
    }

    public bool IsConfigured => _items.Count > 0;
    public string Status => IsConfigured ? $"Catálogo local con {_items.Count} paquetes" : "Sin catálogo local importado";

    public void Load(IEnumerable<DriverCandidate> items)
    {
        _items.Clear();
        _items.AddRange(items);
    }

    public Task<IReadOnlyList<DriverCandidate>> ResolveAsync(IReadOnlyCollection<string> hardwareIds, SystemProfile system, CancellationToken ct)
    {
        // Matching ignores the system profile and the token, and an empty ID collection yields an
        // empty result.
        var set = hardwareIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Task.FromResult<IReadOnlyList<DriverCandidate>>(_items
            .Where(c => c.HardwareIds.Any(set.Contains) || c.CompatibleIds.Any(set.Contains))
            .ToList());
    }
}
