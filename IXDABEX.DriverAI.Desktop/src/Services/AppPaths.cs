/*
 * Builds every data path from one per-user root under local application data, except service
 * backups, which sit under the machine-wide common application data folder.
 */
namespace IXDABEX.DriverAI.Desktop.Services;

/// <summary>Rutas canónicas de las carpetas de datos de IXDABEX en Windows.</summary>
public static class AppPaths
{
    /// <summary>
    /// Root is computed once when the type is first used; the other paths are rebuilt on each read
    /// but all rest on this same value.
    /// </summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IXDABEX Technologies",
        "IXDABEX Driver AI");

    public static string Database => Path.Combine(Root, "ixdabex.db");
    public static string Secrets => Path.Combine(Root, "secrets");
    public static string Cache => Path.Combine(Root, "cache");
    public static string Downloads => Path.Combine(Root, "downloads");
    public static string Offline => Path.Combine(Root, "offline");
    public static string PowerState => Path.Combine(Root, "previous-power-scheme.txt");
    /// <summary>
    /// Unlike the other paths this one does not use Root, so its location is the same for every
    /// Windows user.
    /// </summary>
    public static string ServiceBackups => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "IXDABEX Technologies",
        "IXDABEX Driver AI",
        "Backups");
    public static string Logs => Path.Combine(Root, "logs");
}
