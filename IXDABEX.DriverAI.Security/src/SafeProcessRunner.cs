using System.Diagnostics;

namespace IXDABEX.DriverAI.Security;

/// <summary>Resultado de una herramienta del sistema. ExitCode es -1 cuando se agotó el tiempo.</summary>
public sealed record ProcessResult(int ExitCode, string StdOut, string StdErr, bool TimedOut);

/// <summary>
/// Ejecuta herramientas de Windows (pnputil, ipconfig, netsh, sfc, dism, powercfg, w32tm) sin shell:
/// cada argumento va por separado en ArgumentList, se capturan stdout y stderr y al agotar el tiempo
/// se termina todo el árbol de procesos.
/// </summary>
public sealed class SafeProcessRunner
{
    public async Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> args, TimeSpan timeout, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(Locate(fileName)) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Both pipes are read while the process runs, so a child that writes a lot does not stall.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try
        {
            await p.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kill(true) also ends child processes. The process may exit between the timeout and
            // the kill, which throws InvalidOperationException and is ignored.
            try { p.Kill(true); } catch (InvalidOperationException) { }
            ct.ThrowIfCancellationRequested();
            p.WaitForExit(TimeSpan.FromSeconds(5));
            return new ProcessResult(-1, stdout.IsCompletedSuccessfully ? stdout.Result : "",
                "Tiempo agotado", true);
        }
        return new ProcessResult(p.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false), false);
    }

    /// <summary>
    /// The tool is taken from the Windows system folder. Off Windows that folder is empty and the
    /// bare name is looked up on PATH.
    /// </summary>
    private static string Locate(string fileName)
    {
        var dirs = OperatingSystem.IsWindows() ? [Environment.SystemDirectory]
            : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        foreach (var d in dirs)
        {
            var path = Path.Combine(d, fileName);
            if (File.Exists(path)) return path;
        }
        throw new FileNotFoundException($"No se encontró la herramienta del sistema {fileName}.", fileName);
    }
}
