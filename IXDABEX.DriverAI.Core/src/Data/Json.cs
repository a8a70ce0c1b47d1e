using System.Text.Json;
using System.Text.Json.Serialization;

namespace IXDABEX.DriverAI.Core.Data;

/// <summary>Opciones de serialización JSON empleadas para columnas documento.</summary>
public static class Json
{
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively; enums are stored by
    /// name, so renaming a member breaks documents already saved.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };
}
