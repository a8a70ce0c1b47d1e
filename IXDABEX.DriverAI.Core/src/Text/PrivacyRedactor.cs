using System.Text.RegularExpressions;

namespace IXDABEX.DriverAI.Core.Text;

/// <summary>
/// Redacción determinista de información sensible <b>antes</b> de cualquier envío a la IA o
/// generación de informes exportables. Cubre: claves de API, tokens, contraseñas, rutas de
/// usuario, correos electrónicos, números de serie, JWT, direcciones MAC e IPs.
/// </summary>
public static partial class PrivacyRedactor
{
    /// <summary>
    /// Null input returns an empty string and empty input is returned unchanged. Every other
    /// replacement runs in the fixed order below, because later patterns see the placeholders left
    /// by earlier ones.
    /// </summary>
    public static string Redact(string? text, IEnumerable<string>? extraSensitiveValues = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }

        var result = text;

        // Valores sensibles conocidos del entorno (p.ej., nombre de usuario de la sesión).
        if (extraSensitiveValues is not null)
        {
            // Blank values and values under 3 characters are skipped, since a one- or
            // two-character value would be replaced inside ordinary words.
            foreach (var v in extraSensitiveValues.Where(v => !string.IsNullOrWhiteSpace(v) && v!.Length >= 3))
            {
                result = result.Replace(v!, "[REDACTADO]", StringComparison.OrdinalIgnoreCase);
            }
        }

        result = Jwt().Replace(result, "[TOKEN]");
        result = ApiKey().Replace(result, "[CLAVE]");
        // The separator is rewritten as "=", while the keyword keeps its original casing. For
        // example, "Password: abc" becomes "Password=[SECRETO]".
        result = Secret().Replace(result, m => m.Groups[1].Value + "=[SECRETO]");
        result = UserPath().Replace(result, m => m.Value[..3] + "Users\\[USUARIO]");
        result = UnixUserPath().Replace(result, m => "/" + m.Groups[1].Value + "/[USUARIO]");
        // Email runs before Serial so that a local part such as "sn12345" is replaced whole rather
        // than partly as a serial.
        result = Email().Replace(result, "[EMAIL]");
        result = Serial().Replace(result, "[SERIE]");
        result = Mac().Replace(result, "[MAC]");
        result = Ipv4().Replace(result, "[IP]");
        return result;
    }

    [GeneratedRegex(@"(?i)\b[A-Z]:\\Users\\[^\\\s""']+", RegexOptions.CultureInvariant)]
    private static partial Regex UserPath();

    [GeneratedRegex(@"(?i)/(home|Users)/[^/\s""']+", RegexOptions.CultureInvariant)]
    private static partial Regex UnixUserPath();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex Email();

    [GeneratedRegex(@"(?i)\b(sk|pk|rk)-[A-Za-z0-9_\-]{16,}", RegexOptions.CultureInvariant)]
    private static partial Regex ApiKey();

    /// <summary>
    /// \S+ takes everything up to the next whitespace, so trailing punctuation is redacted too.
    /// "Bearer" also takes its token after plain whitespace, as in an Authorization header.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(bearer|token|password|pwd|secret|apikey|api_key)(?:\s*[:=]\s*|(?<=bearer)\s+)\S+", RegexOptions.CultureInvariant)]
    private static partial Regex Secret();

    [GeneratedRegex(@"\beyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+", RegexOptions.CultureInvariant)]
    private static partial Regex Jwt();

    /// <summary>
    /// Because of (?i), lowercase values match as well. At least 5 characters must follow the
    /// label.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(serial[\s_-]*(number|no\.?)?|s/n|sn)\s*[:=#]?\s*[A-Z0-9\-]{5,}", RegexOptions.CultureInvariant)]
    private static partial Regex Serial();

    [GeneratedRegex(@"\b(?:[0-9A-Fa-f]{2}[:-]){5}[0-9A-Fa-f]{2}\b", RegexOptions.CultureInvariant)]
    private static partial Regex Mac();

    [GeneratedRegex(@"\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Ipv4();
}
