using IXDABEX.DriverAI.Desktop.Services;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>Tarjeta de funcionalidad con identificador semántico de icono.</summary>
public sealed record FeatureCardModel(string Title, string Description, string IconKey, Route Route, string Status);
