using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.DriverEngine;

public sealed partial class LocalDriverCatalog
{
    /// <summary>
    /// The readonly field fixes the list reference after construction; its contents can still
    /// change.
    /// </summary>
    private readonly List<DriverCandidate> _items;
}
