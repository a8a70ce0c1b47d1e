using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Text.Json;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>Reporte de una instalación de drivers vía Windows Update: si requiere reinicio, los elementos procesados y el error, si lo hubo.</summary>
public sealed record WindowsUpdateInstallReport(bool RebootRequired, IReadOnlyList<WindowsUpdateInstallItem> Items, string Error);

public static class WindowsUpdateDriverInstaller
{
    /// <summary>Serialización del reporte — fuera de la util Windows-only para testear en cualquier OS.</summary>
    public static string Serialize(WindowsUpdateInstallReport r) => JsonSerializer.Serialize(r);
    /// <summary>
    /// Expects the PascalCase names Serialize writes, since default options match case-sensitively.
    /// A JSON literal null returns null, and malformed text throws JsonException.
    /// </summary>
    public static WindowsUpdateInstallReport? Deserialize(string json) => JsonSerializer.Deserialize<WindowsUpdateInstallReport>(json);
}
