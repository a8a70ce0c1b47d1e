namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>Datos de una tarjeta de herramienta (solo datos, sin servicios).</summary>
public sealed record ToolCard(string Title, string Description, string IconKey, string Badge, Func<Task> Run);

/// <summary>Grupo de tarjetas de herramientas (solo datos, sin servicios).</summary>
public sealed record ToolGroup(string Title, string Subtitle, IReadOnlyList<ToolCard> Tools);
