using System.IO.Compression;
using System.Text;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Tests.Security;

public sealed class SecurityToolsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ixdabex-sec-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData(@"PCI\VEN_8086&DEV_2725&SUBSYS_00248086\3&11583659&0&A3", true)]
    [InlineData(@"SWD\MMDEVAPI\{0.0.0.00000000}.{8a6f}", true)]
    [InlineData(@"PCI\..\..\Windows", false)]
    [InlineData(@"USB\VID_1;calc", false)]
    [InlineData(null, false)]
    public void Device_instance_ids_are_validated(string? id, bool ok) => Assert.Equal(ok, InputValidation.IsDeviceInstanceId(id));

    [Theory]
    [InlineData("oem12.inf", true)]
    [InlineData("netwtw08.INF", true)]
    [InlineData(@"..\oem1.inf", false)]
    public void Inf_names_are_bare_inf_files(string name, bool ok) => Assert.Equal(ok, InputValidation.IsInfName(name));

    [Theory]
    [InlineData("cache/pkg/a.inf", true)]
    [InlineData("cache", false)]
    [InlineData("cache2/a.inf", false)]
    [InlineData("", false)]
    public void Paths_must_stay_strictly_under_the_root(string relative, bool ok)
    {
        var path = relative.Length == 0 ? "" : Path.Combine(_dir, relative);
        Assert.Equal(ok, InputValidation.IsPathUnder(path, Path.Combine(_dir, "cache")));
    }

    [Fact]
    public async Task HashGuard_verifies_a_file_in_constant_time_and_any_case()
    {
        var file = Path.Combine(_dir, "pkg.zip");
        await File.WriteAllTextAsync(file, "hello");
        const string sha = "2cf24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b9824";

        Assert.Equal(sha, await HashGuard.ComputeSha256Async(file));
        Assert.True(await HashGuard.VerifyFileAsync(file, sha.ToUpperInvariant()));
        Assert.False(await HashGuard.VerifyFileAsync(file, new string('0', 64)));
        Assert.False(await HashGuard.VerifyFileAsync(file, sha[..63]));
        Assert.False(HashGuard.FixedTimeEqualsHex(null, sha));
    }

    private string Zip(params (string Name, byte[] Data)[] entries)
    {
        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in entries)
        {
            using var s = zip.CreateEntry(name).Open();
            s.Write(data);
        }
        return path;
    }

    private static readonly ExtractionLimits Loose = new(10, 1 << 20, 1 << 20, 1e9);

    [Fact]
    public void Extract_writes_the_archive_tree_under_the_destination()
    {
        var zip = Zip(("drv/net.inf", "[Version]"u8.ToArray()), ("drv/net.cat", [1, 2, 3]), ("drv/sub/", []));
        var dest = Path.Combine(_dir, "out");
        SafeArchiveExtractor.Extract(zip, dest, Loose);
        Assert.Equal("[Version]", File.ReadAllText(Path.Combine(dest, "drv", "net.inf")));
        Assert.Equal(3, new FileInfo(Path.Combine(dest, "drv", "net.cat")).Length);
        Assert.True(Directory.Exists(Path.Combine(dest, "drv", "sub")));
    }

    [Fact]
    public void Extract_refuses_an_entry_that_climbs_out_before_writing_anything()
    {
        var zip = Zip(("ok.txt", "a"u8.ToArray()), ("../evil.txt", "x"u8.ToArray()));
        var dest = Path.Combine(_dir, "out");
        Assert.Throws<InvalidDataException>(() => SafeArchiveExtractor.Extract(zip, dest, Loose));
        Assert.False(File.Exists(Path.Combine(_dir, "evil.txt")));
        Assert.False(Directory.Exists(dest));
    }

    [Theory]
    [InlineData("entries")]
    [InlineData("entry-size")]
    [InlineData("total-size")]
    [InlineData("ratio")]
    public void Extract_refuses_an_archive_past_a_limit(string limit)
    {
        var zip = Zip(("a.txt", "0123456789"u8.ToArray()), ("b.bin", new byte[100_000]));
        var limits = limit switch
        {
            "entries" => Loose with { MaxEntries = 1 },
            "entry-size" => Loose with { MaxEntryBytes = 50_000 },
            "total-size" => Loose with { MaxTotalBytes = 100_005 },
            _ => Loose with { MaxCompressionRatio = 200 },
        };
        var dest = Path.Combine(_dir, "out");
        Assert.Throws<InvalidDataException>(() => SafeArchiveExtractor.Extract(zip, dest, limits));
        Assert.False(Directory.Exists(dest));
    }

    [Theory]
    [InlineData("a/../b.inf", true)]
    [InlineData("../b.inf", false)]
    [InlineData("/etc/passwd", false)]
    public void ResolveSafePath_keeps_manifest_paths_inside_the_root(string relative, bool ok)
    {
        var root = Path.Combine(_dir, "root") + Path.DirectorySeparatorChar;
        if (ok) Assert.StartsWith(root, SafeArchiveExtractor.ResolveSafePath(root, relative));
        else Assert.Throws<InvalidDataException>(() => SafeArchiveExtractor.ResolveSafePath(root, relative));
    }

    [Fact]
    public async Task Runner_passes_each_argument_verbatim_and_captures_both_streams()
    {
        if (OperatingSystem.IsWindows()) return; // the bare tools below are looked up on PATH off Windows
        var runner = new SafeProcessRunner();
        var r = await runner.RunAsync("sh", ["-c", "printf '%s|' \"$@\"; printf err >&2; exit 3", "sh", "a b", "$(id);&"], TimeSpan.FromSeconds(20));
        Assert.Equal(new ProcessResult(3, "a b|$(id);&|", "err", false), r);
    }

    [Fact]
    public async Task Runner_kills_at_the_timeout_honours_cancellation_and_reports_a_missing_tool()
    {
        if (OperatingSystem.IsWindows()) return;
        var runner = new SafeProcessRunner();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var r = await runner.RunAsync("sh", ["-c", "sleep 30 & sleep 30"], TimeSpan.FromMilliseconds(300));
        Assert.True(r.TimedOut);
        Assert.Equal(-1, r.ExitCode);
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(15));

        using var cts = new CancellationTokenSource(300);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => runner.RunAsync("sleep", ["30"], TimeSpan.FromMinutes(1), cts.Token));
        await Assert.ThrowsAsync<FileNotFoundException>(() => runner.RunAsync("ixdabex-no-such-tool.exe", [], TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void Signatures_and_secrets_follow_the_platform()
    {
        var file = Path.Combine(_dir, "net.cat");
        File.WriteAllBytes(file, [1, 2, 3]);
        var store = new SecretStore(Path.Combine(_dir, "secrets"));
        Assert.Throws<ArgumentException>(() => store.Exists("../settings"));
        if (OperatingSystem.IsWindows())
        {
            Assert.Equal(SignatureState.Unsigned, SignatureVerifier.Verify(file).State);
            store.Set("openai-api-key", "sk-test");
            Assert.NotEqual("sk-test"u8.ToArray(), File.ReadAllBytes(Directory.GetFiles(Path.Combine(_dir, "secrets")).Single()));
            Assert.Equal("sk-test", store.Get("openai-api-key"));
            store.Delete("openai-api-key");
            Assert.False(store.Exists("openai-api-key"));
        }
        else
        {
            Assert.Equal(SignatureState.NotSupportedOnPlatform, SignatureVerifier.Verify(file).State);
            Assert.False(store.IsSupported);
            Assert.Null(store.Get("openai-api-key"));
            Assert.Throws<PlatformNotSupportedException>(() => store.Set("openai-api-key", "sk-test"));
        }
    }
}
