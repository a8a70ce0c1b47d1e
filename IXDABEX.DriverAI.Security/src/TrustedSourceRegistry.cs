namespace IXDABEX.DriverAI.Security;

/// <summary>
/// Fuente de controladores autorizada. Domains vacío admite cualquier dominio HTTPS (el backend
/// IXDABEX, cuya dirección es un ajuste); NoUrlAllowed indica que la propia fuente descarga el paquete.
/// </summary>
public sealed record TrustedSource(string Name, bool NoUrlAllowed, IReadOnlyList<string> Domains);

/// <summary>Lista blanca de fuentes y dominios de descarga (solo HTTPS, sin credenciales en la URL).</summary>
public sealed class TrustedSourceRegistry
{
    public IReadOnlyList<TrustedSource> Sources { get; }

    public TrustedSourceRegistry(IEnumerable<TrustedSource> sources) => Sources = sources.ToList();

    /// <summary>The sources the catalogs of the program produce.</summary>
    public static TrustedSourceRegistry Default() => new(
    [
        new(Core.Models.WindowsUpdateInfo.SourceName, true, []),
        new("Microsoft Update Catalog", true, ["windowsupdate.com", "update.microsoft.com", "delivery.mp.microsoft.com"]),
        new("IXDABEX Driver Cloud", false, []),
    ]);

    public bool IsTrusted(string source, string? downloadUrl)
    {
        var s = Sources.FirstOrDefault(x => string.Equals(x.Name, source, StringComparison.OrdinalIgnoreCase));
        if (s is null) return false;
        if (downloadUrl is null) return s.NoUrlAllowed;
        if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(u.UserInfo))
            return false;
        // A listed domain also admits its subdomains, never a name that merely ends with it.
        return s.Domains.Count == 0 || s.Domains.Any(d => u.Host.Equals(d, StringComparison.OrdinalIgnoreCase)
            || u.Host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));
    }
}
