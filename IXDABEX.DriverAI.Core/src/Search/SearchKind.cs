namespace IXDABEX.DriverAI.Core.Search;

/// <summary>Tipos de resultado de la búsqueda global.</summary>
public enum SearchKind
{
    /// <summary>
    /// Function is the zero value, so an unset kind reads as Function.
    /// </summary>
    Function,
    Device,
    Driver,
    Repair,
    Diagnostic,
    History,
    Setting,
    Help,
}
