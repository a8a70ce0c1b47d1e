namespace IXDABEX.DriverAI.Tests.DriverEngine;

/// <summary>Puts the repository's stubs/ (the pnputil stand-in) first on this test process's PATH and returns the repository root.</summary>
internal static class PnpStub
{
    public static string OnPath()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d is not null && !File.Exists(Path.Combine(d.FullName, "IXDABEX.DriverAI.sln"))) d = d.Parent;
        var stubs = Path.Combine(d?.FullName ?? throw new DirectoryNotFoundException("IXDABEX.DriverAI.sln"), "stubs");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.Split(Path.PathSeparator).Contains(stubs))
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        return d.FullName;
    }
}
