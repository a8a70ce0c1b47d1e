/*
 * Holds the fixed set of tool schemas the agents may call, builds them from small JSON Schema
 * helpers, checks incoming argument JSON against them and exports them as strict provider function
 * definitions. Each schema comes from Obj, which makes every listed property required and forbids
 * extra ones, so optional inputs are modelled as nullable types instead. ValidateArguments reads
 * the full schemas, including length, range and item limits, while ToOpenAiTools sends deep-cloned
 * copies with those limits removed, so the limits live only in the catalog copies the local check
 * reads.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IXDABEX.DriverAI.NeuralEngine;

/// <summary>Catálogo estricto de herramientas expuestas al agente (JSON Schema).</summary>
public static class ToolCatalog
{
    /// <summary>
    /// Static fields initialize in textual order; this must stay above All, which passes Topics to
    /// Enum for diagnose_device_problem, or Topics would still be null at that point.
    /// </summary>
    public static readonly string[] Topics = ["General", "Audio", "Microphone", "WiFi", "Ethernet", "Bluetooth", "Usb", "Graphics", "BlueScreen", "Storage", "Battery", "Sleep", "Services"];

    /// <summary>
    /// Lists every given property as required, in the order passed, and sets additionalProperties
    /// to false; for example Obj(("hours", …), ("max_events", …)) yields required ["hours",
    /// "max_events"].
    /// </summary>
    private static JsonObject Obj(params (string, JsonObject)[] props)
    {
        var p = new JsonObject();
        foreach (var (k, v) in props)
        {
            p[k] = v;
        }

        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = p,
            ["required"] = new JsonArray(props.Select(x => (JsonNode)x.Item1).ToArray()),
            ["additionalProperties"] = false
        };
    }

    /// <summary>
    /// Default limit is 400 characters; callers pass 600 or 800 for free-text fields such as
    /// symptom or rationale.
    /// </summary>
    private static JsonObject Str(string d, int max = 400) => new()
    {
        ["type"] = "string", ["description"] = d, ["maxLength"] = max
    };

    /// <summary>
    /// Expresses optionality as a type array of string and null; it carries no maxLength, so
    /// ValidateArguments applies no length limit to these values.
    /// </summary>
    private static JsonObject NullableStr(string d) => new()
    {
        ["type"] = new JsonArray((JsonNode)"string", "null"), ["description"] = d
    };

    private static JsonObject Int(string d, int min, int max) => new()
    {
        ["type"] = "integer", ["description"] = d, ["minimum"] = min, ["maximum"] = max
    };

    private static JsonObject Enum(string d, params string[] v) => new()
    {
        ["type"] = "string", ["description"] = d,
        ["enum"] = new JsonArray(v.Select(x => (JsonNode)x).ToArray())
    };

    /// <summary>
    /// Item schema has a fixed 120-character limit; ValidateArguments checks array elements against
    /// the same hard-coded 120 rather than reading this items schema.
    /// </summary>
    private static JsonObject StrArray(string d, int maxItems) => new()
    {
        ["type"] = "array", ["description"] = d,
        ["items"] = new JsonObject { ["type"] = "string", ["maxLength"] = 120 },
        ["maxItems"] = maxItems
    };

    /// <summary>Definición de herramienta; null si el nombre no existe en el catálogo.</summary>
    public static ToolDefinition? Find(string name)
        => All.FirstOrDefault(t => t.Name == name);

    /// <summary>Valida una llamada contra el schema estricto de la herramienta. Null = válida.</summary>
    public static string? ValidateArguments(ToolDefinition tool, string json)
    {
        // Checks run in order: parse, object shape, unknown keys, missing required keys, then
        // per-property type and limits; the first failure is returned as a Spanish message.
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return "JSON no válido.";
        }

        // Also covers input that parses to a JSON array, a scalar or the literal null, which gives
        // a null root.
        if (root is not JsonObject obj)
        {
            return "Se esperaba un objeto.";
        }

        // Rejects any key not declared in the schema before looking at values, matching
        // additionalProperties false.
        var props = (JsonObject)tool.Parameters["properties"]!;
        foreach (var (key, _) in obj)
        {
            if (!props.ContainsKey(key))
            {
                return "Propiedad no permitida: " + key;
            }
        }

        // Every schema built by Obj lists all its properties as required, so after this loop each
        // declared key is present in obj.
        var required = (JsonArray)tool.Parameters["required"]!;
        foreach (var r in required)
        {
            if (!obj.ContainsKey(r!.GetValue<string>()))
            {
                return $"Falta la propiedad requerida: {r}";
            }
        }

        // Since presence was checked above, a null value here means an explicit JSON null rather
        // than a missing key.
        foreach (var (key, schemaNode) in props)
        {
            var schema = (JsonObject)schemaNode!;
            var value = obj[key];
            var type = schema["type"]!;
            // Nullable only when the type is an array containing "null", as NullableStr produces;
            // plain string types reject null.
            bool nullable = type is JsonArray a && a.Any(t => t!.GetValue<string>() == "null");
            // For a type array the first non-null entry is the type checked below, e.g. ["string",
            // "null"] gives "string".
            var baseType = type is JsonArray arr
                ? arr.First(t => t!.GetValue<string>() != "null")!.GetValue<string>()
                : type.GetValue<string>();

            if (value is null)
            {
                if (!nullable)
                {
                    return key + " no puede ser null.";
                }

                continue;
            }

            // Only string, integer and array are checked; a schema type outside these three passes
            // with no further checks. Enum schemas have type string, so their allowed values are
            // checked in the string branch.
            switch (baseType)
            {
                case "string":
                    if (value.GetValueKind() != JsonValueKind.String)
                    {
                        return key + " debe ser texto.";
                    }

                    var s = value.GetValue<string>();
                    if (schema["maxLength"] is { } ml && s.Length > ml.GetValue<int>())
                    {
                        return key + " demasiado largo.";
                    }

                    if (schema["enum"] is JsonArray ev && !ev.Any(e => e!.GetValue<string>() == s))
                    {
                        return key + " fuera de los valores permitidos.";
                    }

                    break;
                case "integer":
                    // Parses the raw JSON text, so 5.0, 1e2 or numbers outside the int range fail
                    // as non-integers; an hours value of 0 parses but then fails the minimum of 1.
                    if (value.GetValueKind() != JsonValueKind.Number || !int.TryParse(value.ToJsonString(), out var n))
                    {
                        return key + " debe ser entero.";
                    }

                    if ((schema["minimum"] is { } mn && n < mn.GetValue<int>()) ||
                        (schema["maximum"] is { } mx && n > mx.GetValue<int>()))
                    {
                        return key + " fuera de rango.";
                    }

                    break;
                case "array":
                    if (value is not JsonArray arrv)
                    {
                        return key + " debe ser una lista.";
                    }

                    if (schema["maxItems"] is { } mi && arrv.Count > mi.GetValue<int>())
                    {
                        return key + " tiene demasiados elementos.";
                    }

                    // Elements must be non-null strings of at most 120 characters, the same limit
                    // StrArray puts in its items schema.
                    if (arrv.Any(x => x is null || x.GetValueKind() != JsonValueKind.String || x.GetValue<string>().Length > 120))
                    {
                        return key + " contiene elementos no válidos.";
                    }

                    break;
            }
        }

        return null;
    }

    /// <summary>Herramientas permitidas en formato de funciones estrictas del proveedor.</summary>
    public static JsonArray ToOpenAiTools(IEnumerable<string> allowed)
    {
        // The set removes duplicates; output order follows All rather than the order of allowed,
        // and names missing from the catalog produce no entry.
        var set = allowed.ToHashSet();
        // Strict-mode: todos los campos obligatorios y additionalProperties=false. Los campos
        // opcionales se expresan con tipo anulable (type: [tipo, "null"]).
        return new JsonArray(All.Where(t => set.Contains(t.Name)).Select(t => (JsonNode)new JsonObject
        {
            // Parameters are deep-cloned before stripping so the limits removed for the provider
            // stay in the catalog schemas that ValidateArguments reads.
            ["type"] = "function",
            ["name"] = t.Name,
            ["description"] = t.Description,
            ["parameters"] = StripValidationOnly(t.Parameters.DeepClone()),
            ["strict"] = true
        }).ToArray());
    }

    /// <summary>Schema compatible con validación estricta del proveedor: conserva tipos, propiedades obligatorias, items y enums; elimina maxLength, minimum, maximum y maxItems.</summary>
    private static JsonNode? StripValidationOnly(JsonNode? node)
    {
        // Removes the four limit keywords at this level and then recurses, so nested schemas such
        // as StrArray's items lose their maxLength too.
        if (node is JsonObject o)
        {
            foreach (var key in new[] { "maxLength", "minimum", "maximum", "maxItems" })
            {
                o.Remove(key);
            }

            // Iterates over a snapshot of the object's entries.
            foreach (var (_, child) in o.ToList())
            {
                if (child is not null)
                {
                    StripValidationOnly(child);
                }
            }
        }
        else if (node is JsonArray a)
        {
            foreach (var child in a)
            {
                if (child is not null)
                {
                    StripValidationOnly(child);
                }
            }
        }

        return node;
    }

    /// <summary>
    /// Names here are what agents list in AllowedTools and what Find matches exactly, case
    /// included. The last constructor argument is true only for create_backup_plan,
    /// propose_repair_plan and request_user_approval.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> All =
    [
        new("get_hardware_inventory", "Devuelve el inventario de hardware resumido (sin nombre de equipo ni números de serie).",
            Obj(("category", NullableStr("Filtrar por categoría (Cpu, Gpu, Audio, WiFi...) o null para todo."))), false),

        new("get_device_details", "Detalles de un dispositivo por Device Instance ID: IDs, clase, controlador, estado y código PnP.",
            Obj(("instance_id", Str("Device Instance ID exacto"))), false),

        new("get_driver_status", "Resultado del último análisis: candidatos, clasificación del Compatibility Guard y estado.",
            Obj(("filter", Enum("Subconjunto", "all", "recommended", "outdated", "problems", "unsigned"))), false),

        new("get_recent_system_events", "Eventos recientes del registro del sistema relacionados con controladores.",
            Obj(("hours", Int("Ventana en horas", 1, 720)), ("max_events", Int("Máximo de eventos", 1, 200))), false),

        new("get_update_history", "Historial local de instalaciones, reversiones y respaldos realizados por IXDABEX.",
            Obj(("max_items", Int("Máximo de elementos", 1, 100))), false),

        new("get_known_driver_issues", "Problemas conocidos registrados para un Hardware ID o controlador.",
            Obj(("hardware_id", Str("Hardware ID"))), false),

        new("diagnose_device_problem", "Ejecuta el motor de diagnóstico local para un tema y devuelve hallazgos con evidencias.",
            Obj(("topic", Enum("Tema", Topics)), ("symptom", Str("Síntoma descrito por el usuario", 600))), false),

        new("recommend_driver", "Mejor candidato para un dispositivo según el Compatibility Guard (puede no haber ninguno).",
            Obj(("instance_id", Str("Device Instance ID"))), false),

        new("validate_driver_candidate", "Explica las comprobaciones deterministas de un candidato; la IA no puede anular un bloqueo.",
            Obj(("instance_id", Str("Device Instance ID")), ("candidate_id", Str("Identificador del candidato"))), false),

        new("create_backup_plan", "Propone qué respaldar antes de una operación (respaldo de controladores y/o punto de restauración).",
            Obj(("operation", Str("Operación prevista")), ("instance_ids", StrArray("Dispositivos afectados", 20))), true),

        new("propose_repair_plan", "Propone procedimientos del catálogo de reparación por identificador. No ejecuta nada.",
            Obj(("procedure_ids", StrArray("Identificadores del catálogo", 5)), ("instance_id", NullableStr("Dispositivo, si el procedimiento lo requiere")), ("rationale", Str("Justificación basada en evidencia", 800))), true),

        new("request_user_approval", "Solicita autorización explícita al usuario para un plan propuesto. Devuelve si fue aprobado.",
            Obj(("plan_id", Str("Identificador del plan propuesto")), ("summary", Str("Resumen claro de efectos y riesgos", 800))), true),

        new("verify_operation_result", "Comprueba el resultado real de una operación ejecutada (estado del dispositivo/servicio).",
            Obj(("operation_id", Str("Identificador de la operación"))), false),
    ];
}
