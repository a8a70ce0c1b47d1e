namespace IXDABEX.DriverAI.Diagnostics.Analysis;

using System;
using System.Collections.Generic;
using IXDABEX.DriverAI.Core.Models;

/// <summary>
/// Contexto de observación para el análisis: dispositivos, eventos del sistema,
/// servicios relevantes y volcados.
///
/// <para>
/// <b>Los flags <see cref="DevicesKnown"/> y <see cref="EventsKnown"/> están ahí por honestidad.</b>
/// Si la detección no se comprobó, el motor no concluye "Unknown" de forma silenciosa como si
/// hubiera observado el no-caso.
/// </para>
/// </summary>
public sealed record DiagnosticContext
{
    /// <summary>Dispositivos detectados por la pista plug-and-play.</summary>
    public IReadOnlyList<DeviceInfo> Devices { get; init; } = Array.Empty<DeviceInfo>();

    /// <summary>Eventos recientes del sistema (cuando se consultaron).</summary>
    public IReadOnlyList<SystemEvent> Events { get; init; } = Array.Empty<SystemEvent>();

    /// <summary>Servicios relevantes y su estado, claveados por nombre (p. ej., "Audiosrv" → "Running").</summary>
    public IReadOnlyDictionary<string, string> Services { get; init; } = new Dictionary<string, string>();

    /// <summary>Número de volcados encontrados. Null cuando no se observó.</summary>
    public int? MinidumpCount { get; init; }

    /// <summary>Marca de tiempo del análisis.</summary>
    public DateTimeOffset Now { get; init; } = DateTimeOffset.Now;

    /// <summary>True si la detección de dispositivos realmente se comprobó.</summary>
    public bool DevicesKnown { get; init; } = true;

    /// <summary>False si la consulta de eventos falló o no se hizo (no conclusivo, no Unknown silencioso).</summary>
    public bool EventsKnown { get; init; } = true;
}
