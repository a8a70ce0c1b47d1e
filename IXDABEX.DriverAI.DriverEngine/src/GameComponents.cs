/*
 * Detects and installs a fixed set of game runtime libraries on Windows. Detect first reloads the
 * installed-program names from the registry into the shared _names list, then runs each
 * definition's check through SafeCheck. Checks that use HasUninstallEntry read that list, so they
 * reflect the state at the last Detect call. Install walks the same definitions: it enables the
 * one without a winget id through DISM, installs every semicolon-separated winget id for the
 * others, and returns one result item per selected component. Both external tools go through Run,
 * which captures stdout and enforces a timeout.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>
/// Bibliotecas de Windows que les faltan a los juegos (lo que normalmente da
/// los errores «falta api-ms-win-crt…», «MSVCP140.dll», «d3dx9_43.dll»…).
/// Son de Microsoft y de Nvidia: IXDABEX solo los instala si faltan, en este
/// equipo.
/// </summary>
public sealed record GameComponent(string Key, string Name, string Description, bool Installed, string Source);

public static class GameComponents
{
    /// <summary>
    /// A null WingetId marks a Windows feature enabled by DISM instead of winget. WingetId may list
    /// several ids separated by semicolons, and all of them must succeed.
    /// </summary>
    private sealed record Def(string Key, string Name, string Description, string? WingetId,
        Func<bool> IsInstalled);

    private static readonly Def[] Defs =
    [
        new("directx", "DirectX (bibliotecas clásicas para juegos)",
            "d3dx9, d3dx10, d3dx11, XInput y XAudio: los piden muchos juegos de antes de 2015.",
            "Microsoft.DirectX",
            () => Sys("d3dx9_43.dll") && Sys("xinput1_3.dll")),

        new("vc2005", "Visual C++ 2005",
            "Bibliotecas de C++ para juegos y programas antiguos (32 y 64 bits).",
            "Microsoft.VCRedist.2005.x86;Microsoft.VCRedist.2005.x64",
            () => HasUninstallEntry("Visual C++ 2005 Redistributable")),

        new("vc2008", "Visual C++ 2008",
            "Bibliotecas de C++ (32 y 64 bits).",
            "Microsoft.VCRedist.2008.x86;Microsoft.VCRedist.2008.x64",
            () => HasUninstallEntry("Visual C++ 2008 Redistributable - x86") && HasUninstallEntry("Visual C++ 2008 Redistributable - x64")),

        new("vc2010", "Visual C++ 2010",
            "Bibliotecas de C++ (32 y 64 bits).",
            "Microsoft.VCRedist.2010.x86;Microsoft.VCRedist.2010.x64",
            () => HasUninstallEntry("Visual C++ 2010  x86", "Visual C++ 2010 x86") && HasUninstallEntry("Visual C++ 2010  x64", "Visual C++ 2010 x64")),

        new("vc2012", "Visual C++ 2012",
            "Bibliotecas de C++ (32 y 64 bits).",
            "Microsoft.VCRedist.2012.x86;Microsoft.VCRedist.2012.x64",
            () => HasUninstallEntry("Visual C++ 2012 Redistributable (x86)") && HasUninstallEntry("Visual C++ 2012 Redistributable (x64)")),

        new("vc2013", "Visual C++ 2013",
            "Bibliotecas de C++ (32 y 64 bits).",
            "Microsoft.VCRedist.2013.x86;Microsoft.VCRedist.2013.x64",
            () => HasUninstallEntry("Visual C++ 2013 Redistributable (x86)") && HasUninstallEntry("Visual C++ 2013 Redistributable (x64)")),

        new("vc2015", "Visual C++ 2015-2022",
            "Las bibliotecas de C++ actuales (32 y 64 bits): las usan casi todos los juegos nuevos.",
            "Microsoft.VCRedist.2015+.x86;Microsoft.VCRedist.2015+.x64",
            () => VcRuntime("x86") && VcRuntime("x64")),

        new("netfx3", ".NET Framework 3.5",
            "Lo piden juegos y lanzadores antiguos. Se activa desde las características de Windows.",
            null,
            () => Reg(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5", "Install") == 1),

        new("physx", "NVIDIA PhysX",
            "Física de juegos que usan PhysX (funciona también sin tarjeta NVIDIA).",
            "Nvidia.PhysX",
            () => HasUninstallEntry("PhysX")),
    ];

    /// <summary>
    /// Only Detect fills this list, and HasUninstallEntry reads it. Before the first Detect it is
    /// empty, so every uninstall-entry check returns false.
    /// </summary>
    private static List<string> _names = [];

    public static IReadOnlyList<GameComponent> Detect()
    {
        _names = ReadUninstallNames();
        // The Source label depends only on whether WingetId is null. Results follow the order of
        // Defs.
        return Defs.Select(d => new GameComponent(d.Key, d.Name, d.Description,
            SafeCheck(d.IsInstalled), d.WingetId is null ? "Windows" : "winget (Microsoft/NVIDIA)")).ToList();
    }

    public static bool IsKnown(string key) => Defs.Any(d => d.Key == key);

    public static IReadOnlyList<WindowsUpdateInstallItem> Install(IEnumerable<string> keys)
    {
        var items = new List<WindowsUpdateInstallItem>();
        // Filtering Defs instead of iterating keys means results follow catalogue order, a
        // duplicated key yields one item, and unknown keys produce nothing.
        foreach (var d in Defs.Where(x => keys.Contains(x.Key)))
        {
            if (d.WingetId is null)
            {
                // .NET 3.5 es una característica de Windows: se activa con DISM
                int code = Run(Path.Combine(Environment.SystemDirectory, "dism.exe"),
                    ["/Online", "/Enable-Feature", "/FeatureName:NetFx3", "/All", "/NoRestart", "/Quiet"], 30).Code;
                // Exit codes 0 and 3010 both count as success, and 3010 adds the restart notice to
                // the message. Any other code is reported as a number.
                items.Add(new("comp:" + d.Key, d.Name, code is 0 or 3010,
                    code is 0 or 3010 ? "Activado" + (code == 3010 ? " (reinicia para terminar)" : "")
                                      : $"DISM terminó con código {code}"));
                continue;
            }
            // The winget path is looked up again for each component. If it is missing, that
            // component fails with a message instead of throwing.
            var wg = WingetPath();
            if (wg is null)
            {
                items.Add(new("comp:" + d.Key, d.Name, false, "winget (Instalador de aplicación) no está disponible en este Windows."));
                continue;
            }
            var fallos = new List<string>();
            // For example, vc2015 runs two installs, x86 then x64. If only the x64 one fails, the
            // item is unsuccessful and its message names that id, its code and the last output
            // line.
            foreach (var id in d.WingetId.Split(';'))
            {
                var (code, log) = Run(wg,
                    ["install", "--id", id, "--exact", "--source", "winget", "--silent",
                     "--accept-package-agreements", "--accept-source-agreements", "--disable-interactivity"], 15);
                // 0 o 3010 (terminó y pide reiniciar) = bien; los dos códigos negativos
                // son los de winget para «ya instalado» y «nada que actualizar»
                bool bien = code is 0 or 3010 or -1978335189 or -1978335135;
                if (!bien) fallos.Add($"{id}: código {code} {Last(log)}");
            }
            // Failures from several ids are joined into one message with " · ".
            items.Add(new("comp:" + d.Key, d.Name, fallos.Count == 0, fallos.Count == 0 ? "Instalado" : string.Join(" · ", fallos)));
        }
        return items;
    }

    private static string? WingetPath()
    {
        // Only the per-user WindowsApps alias location is checked.
        var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps", "winget.exe");
        return File.Exists(p) ? p : null;
    }

    /// <summary>
    /// The minutes argument is the timeout. On timeout the code is -1, which neither caller treats
    /// as success.
    /// </summary>
    private static (int Code, string Log) Run(string exe, string[] args, int minutes)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stdout and stderr are read while the process runs, so a child that writes a lot does not
        // stall on a full pipe before WaitForExit returns.
        var lectura = p.StandardOutput.ReadToEndAsync();
        _ = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(TimeSpan.FromMinutes(minutes)))
        {
            // Kill(true) ends the whole process tree. InvalidOperationException is ignored in case
            // the process exits between the wait and the kill.
            try { p.Kill(true); } catch (InvalidOperationException) { }
            return (-1, "Tiempo agotado");
        }
        return (p.ExitCode, lectura.Result);
    }

    /// <summary>
    /// Returns the last non-blank line, trimmed, or an empty string when there is none. For
    /// example, "a\n b \n\n" gives "b".
    /// </summary>
    private static string Last(string s) =>
        s.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";

    private static bool SafeCheck(Func<bool> f)
    {
        // Only file, permission and security errors become false. Any other exception propagates
        // out of Detect.
        try { return f(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
    }

    // La prueba son los DLL: los recrean igual reinstalar y reparar (a diferencia
    // del registro, que solo guarda la primera instalación).
    private static bool Sys(string dll) =>
        File.Exists(Path.Combine(Environment.SystemDirectory, dll))
        && (!Environment.Is64BitOperatingSystem || File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), dll)));

    private static int? Reg(string path, string value)
    {
        // Off Windows this returns null, and null == 1 is false, so those checks report not
        // installed.
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.LocalMachine.OpenSubKey(path);
        // The "as int?" cast yields null when the value is missing or is not an int, so a string
        // "1" does not count as installed.
        return key?.GetValue(value) as int?;
    }

    /// <summary>
    /// Either the native or the WOW6432Node registry view having Installed set to 1 is enough.
    /// </summary>
    private static bool VcRuntime(string arch) =>
        Reg(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + arch, "Installed") == 1
        || Reg(@"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\" + arch, "Installed") == 1;

    // El listado de programas instalados (Windows guarda también «la mitad de 32 bits»).
    private static List<string> ReadUninstallNames()
    {
        var n = new List<string>();
        // Off Windows the list is empty, so every HasUninstallEntry check is false.
        if (!OperatingSystem.IsWindows()) return n;
        // Both the 64-bit and the 32-bit uninstall views are read. A program listed in both
        // appears twice, which does not affect the Any lookup.
        foreach (var raiz in new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        })
        {
            using var k = Registry.LocalMachine.OpenSubKey(raiz);
            if (k is null) continue;
            foreach (var sub in k.GetSubKeyNames())
            {
                using var s = k.OpenSubKey(sub);
                // Entries without a string DisplayName are skipped.
                if (s?.GetValue("DisplayName") is string name) n.Add(name);
            }
        }
        return n;
    }

    /// <summary>
    /// Returns true when any recorded name contains any fragment, ignoring case. vc2010 passes two
    /// spellings, so either the double-space form or the single-space form matches.
    /// </summary>
    private static bool HasUninstallEntry(params string[] fragments) =>
        _names.Any(n => fragments.Any(f => n.Contains(f, StringComparison.OrdinalIgnoreCase)));
}
