/*
 * Checks driver discovery: the scan engine pairs inventory devices with catalog candidates, and
 * the local, cloud, Microsoft Update and composite catalogs supply them. Fakes stand in for the
 * inventory, a throwing catalog and a progress sink. A Handler's answer function can switch
 * between a response, a connection failure and a timeout, which drives each catalog's cache
 * fallback. Candidates come from the Cloud helper and differ by version, which decides the winner.
 * The Microsoft catalog parses HTML built from one template whose classification column varies.
 */
using System.Net;
using System.Text;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.DriverEngine;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Tests.DriverEngine;

public sealed class CatalogAndScanTests : IDisposable
{
    /// <summary>
    /// Per-test folder for catalog caches; Dispose removes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ixdabex-cat-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The Wi-Fi device's full hardware id, and its shorter chip id, which the device also lists as
    /// its first compatible id.
    /// </summary>
    private const string WifiHwid = @"PCI\VEN_8086&DEV_2725&SUBSYS_00248086";
    private const string WifiChip = @"PCI\VEN_8086&DEV_2725";

    /// <summary>
    /// Every fake inventory reports this profile; its x64 architecture matches the Cloud
    /// candidates' Architectures.
    /// </summary>
    private static readonly SystemProfile Sys = new() { OsBuild = 22631, Architecture = "x64", SystemManufacturer = "Contoso" };

    private static readonly DeviceInfo Wifi = new()
    {
        InstanceId = @"PCI\VEN_8086&DEV_2725&SUBSYS_00248086\3&11583659&0&A3",
        Name = "Intel Wi-Fi 6E AX210",
        ClassName = "Net",
        Category = DeviceCategory.Network,
        HardwareIds = [WifiHwid],
        CompatibleIds = [WifiChip, @"PCI\VEN_8086", @"PCI\CC_028000"],
        Driver = new InstalledDriver { InfName = "oem12.inf", Version = "22.200.0.6", Provider = "Intel", IsSigned = true },
    };

    private static readonly DeviceInfo Mouse = new()
    {
        InstanceId = @"HID\VID_046D&PID_C077\7&1a2b3c&0&0000",
        Name = "USB Mouse",
        ClassName = "Mouse",
        Category = DeviceCategory.Hid,
        HardwareIds = [@"HID\VID_046D&PID_C077&REV_7200"],
        Driver = new InstalledDriver { InfName = "msmouse.inf", Version = "10.0.22621.1", Provider = "Microsoft", IsSigned = true },
    };

    /// <summary>
    /// Candidates for the Wi-Fi hardware id that differ only in id, version and download path, each
    /// with a 64-character hash, the WHQL signer and Validated status.
    /// </summary>
    private static DriverCandidate Cloud(string id, string version) => new()
    {
        Id = id,
        HardwareIds = [WifiHwid],
        DriverClass = "Net",
        Version = version,
        Architectures = ["x64"],
        Signer = CompatibilityGuard.WhqlSigner,
        WhqlSigned = true,
        Validation = ValidationStatus.Validated,
        Source = "IXDABEX Driver Cloud",
        Sha256 = new string('a', 64),
        DownloadUrl = $"https://cdn.ixdabex.example/drivers/{id}.zip",
    };

    /// <summary>
    /// supported sets IsSupported, which makes a scan fail when false; devices are returned as
    /// given, and there are no components.
    /// </summary>
    private sealed class Inventory(bool supported, params DeviceInfo[] devices) : IHardwareInventory
    {
        public bool IsSupported => supported;
        public Task<SystemProfile> GetSystemProfileAsync(CancellationToken ct = default) => Task.FromResult(Sys);
        public Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<DeviceInfo>>(devices);
        public Task<IReadOnlyList<HardwareComponent>> GetComponentsAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<HardwareComponent>>([]);
    }

    /// <summary>
    /// Resolve always throws HttpRequestException "sin red", so the tests can check that scans and
    /// the composite report the failure instead of propagating it.
    /// </summary>
    private sealed class FailingCatalog : IDriverCatalog
    {
        public string Status => "Catálogo de pruebas";
        public bool IsConfigured => true;
        public Task<IReadOnlyList<DriverCandidate>> ResolveAsync(IReadOnlyCollection<string> hardwareIds, SystemProfile system, CancellationToken ct = default)
            => throw new HttpRequestException("sin red");
    }

    /// <summary>
    /// Report takes a lock because progress may arrive from other threads.
    /// </summary>
    private sealed class Stages : IProgress<ScanProgress>
    {
        public List<ScanStage> Seen { get; } = [];
        public void Report(ScanProgress value) { lock (Seen) Seen.Add(value.Stage); }
    }

    /// <summary>Answers each request with the function's response, or throws when it returns null.</summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage?> answer) : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];
        /// <summary>
        /// The request is recorded before answer runs, so requests that end in an exception are
        /// still counted.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            lock (Requests) Requests.Add($"{request.Method} {request.RequestUri}");
            return Task.FromResult(answer(request) ?? throw new HttpRequestException("sin conexión"));
        }
    }

    /// <summary>
    /// Only inventory and catalog vary; the guard uses the default trusted-source registry and the
    /// real clock.
    /// </summary>
    private static NeuralScanEngine Engine(IHardwareInventory inv, IDriverCatalog catalog)
        => new(inv, catalog, new CompatibilityGuard(TrustedSourceRegistry.Default()), new SystemClock());

    [Fact]
    public async Task Scan_finds_the_best_local_candidate_and_a_verdict_per_device()
    {
        var local = new LocalDriverCatalog();
        local.Load([Cloud("ax210-23.40", "23.40.0.4"), Cloud("ax210-23.60", "23.60.0.10"), Cloud("ax210-old", "21.0.0.1")]);
        var stages = new Stages();

        var r = await Engine(new Inventory(true, Wifi, Mouse), local).ScanAsync(stages, new HashSet<string>(), true, default);

        Assert.Equal(ScanOutcome.CompletedWithWarnings, r.Outcome);
        Assert.Equal("Catálogo local con 3 paquetes", r.CatalogStatus);
        var wifi = Assert.Single(r.Items, i => i.Device == Wifi);
        Assert.Equal("ax210-23.60", wifi.BestCandidate!.Id);
        Assert.Equal(CompatibilityClass.Recommended, wifi.Compatibility!.Classification);
        Assert.True(wifi.IsOutdated);
        var mouse = Assert.Single(r.Items, i => i.Device == Mouse);
        Assert.Null(mouse.BestCandidate);
        Assert.Equal(1, r.OutdatedCount);
        Assert.Equal(ScanStage.Completed, stages.Seen[^1]);
    }

    [Fact]
    public async Task Scan_reports_unsupported_inventory_failing_catalog_exclusions_problems_and_cancel()
    {
        var local = new LocalDriverCatalog();
        local.Load([Cloud("ax210-23.60", "23.60.0.10")]);

        var unsupported = await Engine(new Inventory(false, Wifi), local).ScanAsync(new Stages(), new HashSet<string>(), true, default);
        Assert.Equal(ScanOutcome.Failed, unsupported.Outcome);
        Assert.Contains("Windows", unsupported.Error);

        // A throwing catalog does not fail the scan: its message goes into CatalogStatus, the
        // device gets no candidate, and the scan completes clean.
        var offline = await Engine(new Inventory(true, Wifi), new FailingCatalog()).ScanAsync(new Stages(), new HashSet<string>(), true, default);
        Assert.Equal("Catálogo no disponible: sin red", offline.CatalogStatus);
        Assert.Null(Assert.Single(offline.Items).BestCandidate);
        Assert.Equal(ScanOutcome.CompletedClean, offline.Outcome);

        // An excluded device keeps its candidate but is not counted as outdated.
        var excluded = await Engine(new Inventory(true, Wifi), local).ScanAsync(new Stages(), new HashSet<string> { Wifi.InstanceId }, true, default);
        Assert.True(Assert.Single(excluded.Items).Excluded);
        Assert.Equal(0, excluded.OutdatedCount);

        // The same devices with the mouse at problem code 43 end in CompletedWithRisks.
        var broken = await Engine(new Inventory(true, Wifi, Mouse with { ProblemCode = 43 }), local).ScanAsync(new Stages(), new HashSet<string>(), true, default);
        Assert.Equal("CompletedWithRisks", broken.Outcome.ToString());

        // A token cancelled before the call gives the Cancelled outcome rather than an exception.
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        var cancelled = await Engine(new Inventory(true, Wifi), local).ScanAsync(new Stages(), new HashSet<string>(), true, cts.Token);
        Assert.Equal(ScanOutcome.Cancelled, cancelled.Outcome);
    }

    [Fact]
    public async Task Cloud_catalog_answers_over_http_then_from_its_cache_when_the_request_fails()
    {
        var online = true;
        var timedOut = false;
        // The two flags switch the answer between a timeout-style TaskCanceledException, a null
        // that Handler turns into a connection error, and a JSON array with one candidate.
        var handler = new Handler(req => timedOut ? throw new TaskCanceledException("timeout", new TimeoutException())
            : !online ? null : new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(new[] { Cloud("ax210-23.60", "23.60.0.10") },
                Json.Options), Encoding.UTF8, "application/json"),
        });
        var catalog = new CloudDriverCatalog(new HttpClient(handler), () => "https://cloud.ixdabex.example", Path.Combine(_dir, "cache"));

        // The resolve path is appended to the configured base, and a base that already has a path
        // keeps it in front.
        var live = await catalog.ResolveAsync([WifiHwid, WifiChip], Sys, default);
        Assert.Equal("ax210-23.60", Assert.Single(live).Id);
        Assert.Equal("POST https://cloud.ixdabex.example/api/v1/catalog/resolve", handler.Requests[0]);
        await new CloudDriverCatalog(new HttpClient(handler), () => "https://cloud.ixdabex.example/driver", Path.Combine(_dir, "cache"))
            .ResolveAsync([WifiHwid], Sys, default);
        Assert.Equal("POST https://cloud.ixdabex.example/driver/api/v1/catalog/resolve", handler.Requests[1]);

        // Offline and then timed out, the catalog answers from the cache the live calls filled; a
        // hardware id never resolved returns empty rather than throwing.
        online = false;
        Assert.Single(await catalog.ResolveAsync([WifiHwid], Sys, default));
        timedOut = true;
        Assert.Single(await catalog.ResolveAsync([WifiHwid], Sys, default));
        timedOut = false;
        Assert.Empty(await catalog.ResolveAsync([@"USB\VID_0000&PID_0000"], Sys, default));

        // With an empty cache folder there is nothing to fall back on, so the connection failure
        // propagates.
        var noCache = new CloudDriverCatalog(new HttpClient(handler), () => "https://cloud.ixdabex.example", Path.Combine(_dir, "empty"));
        await Assert.ThrowsAsync<HttpRequestException>(() => noCache.ResolveAsync([WifiChip], Sys, default));
    }

    [Theory]
    [InlineData("https://cloud.ixdabex.example", true)]
    [InlineData("http://cloud.ixdabex.example", false)]
    [InlineData("cloud.ixdabex.example", false)]
    public void Cloud_catalog_is_configured_only_with_an_absolute_https_url(string url, bool configured)
        => Assert.Equal(configured, new CloudDriverCatalog(new HttpClient(), () => url, _dir).IsConfigured);

    [Fact]
    public async Task Composite_catalog_survives_a_failing_member_and_merges_the_others()
    {
        var a = new LocalDriverCatalog();
        a.Load([Cloud("ax210-23.60", "23.60.0.10")]);
        var b = new LocalDriverCatalog();
        b.Load([Cloud("ax210-23.60", "23.60.0.10"), Cloud("ax210-23.40", "23.40.0.4")]);
        // Throws on any request; Requests staying empty proves the disabled catalog never sent
        // one.
        var neverAsked = new Handler(_ => throw new InvalidOperationException("a disabled catalog must not be asked"));
        var disabled = new MicrosoftUpdateCatalog(new HttpClient(neverAsked), () => false, Path.Combine(_dir, "ms.json"));
        var composite = new CompositeDriverCatalog([a, new FailingCatalog(), b, disabled]);

        var found = await composite.ResolveAsync([WifiHwid], Sys, default);

        // The failing and disabled members add nothing, and the 23.60 candidate found in both a
        // and b appears once.
        Assert.Equal(["ax210-23.60", "ax210-23.40"], found.Select(c => c.Id));
        Assert.True(composite.IsConfigured);
        Assert.Contains("Catálogo de pruebas (sin respuesta: sin red)", composite.Status);
        Assert.Contains("desactivado", composite.Status);
        Assert.Empty(neverAsked.Requests);
        // An empty local catalog plus a disabled Microsoft catalog leave the composite
        // unconfigured.
        Assert.False(new CompositeDriverCatalog([new LocalDriverCatalog(), disabled]).IsConfigured);
    }

    /// <summary>
    /// Repeated in every row's element ids; the parsed candidate id is "cat:" plus this value.
    /// </summary>
    private const string UpdateId = "3b9f1c52-7d4e-4a61-9c0d-2e8f5a7b6c41";

    /// <summary>
    /// One results row in the shape the parser reads: title with manufacturer, class and version,
    /// then products, classification, date, version and size. The hidden originalSize span holds
    /// the exact byte count.
    /// </summary>
    private static string CatalogPage(string classification) => $"""
        <table id="ctl00_catalogBody_updateMatches">
          <tr id="headerRow"><td></td><td>Title</td><td>Products</td><td>Classification</td><td>Last Updated</td><td>Version</td><td>Size</td><td></td></tr>
          <tr id="{UpdateId}_R0">
            <td class="resultsbottomBorder"></td>
            <td id="{UpdateId}_C1_R0"><a href="javascript:void(0);" onclick='goToDetails("{UpdateId}");'>
                Intel Corporation - Net - 23.60.0.10
            </a></td>
            <td id="{UpdateId}_C2_R0">Windows 11 Client, version 22H2 and later, Servicing Drivers</td>
            <td id="{UpdateId}_C3_R0">{classification}</td>
            <td id="{UpdateId}_C4_R0">5/18/2024</td>
            <td id="{UpdateId}_C5_R0">23.60.0.10</td>
            <td id="{UpdateId}_C6_R0"><span id="{UpdateId}_size">39.5 MB</span> <span id="{UpdateId}_originalSize" style="display:none">41420800</span></td>
            <td><input id="{UpdateId}" class="flatBlueButtonDownload" type="button" value="Download" /></td>
          </tr>
        </table>
        """;

    [Fact]
    public async Task Microsoft_catalog_turns_driver_rows_into_catalog_candidates_and_falls_back_to_its_cache()
    {
        var online = true;
        var timedOut = false;
        // Same switching as the cloud test: timeout, connection failure through null, or the page
        // with a driver classification.
        var handler = new Handler(_ => timedOut ? throw new TaskCanceledException("timeout", new TimeoutException())
            : online ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(CatalogPage("Drivers (Networking)")) } : null);
        var catalog = new MicrosoftUpdateCatalog(new HttpClient(handler), () => true, Path.Combine(_dir, "ms", "ms-catalog.json"));

        var found = await catalog.ResolveAsync([WifiHwid, .. Wifi.CompatibleIds, @"ROOT\IXDABEX"], Sys, default);

        // Only the chip id is searched: not the vendor, the class or non-PCI/USB/HID ids.
        Assert.Equal("GET " + WindowsUpdateInfo.CatalogSearchUrl(WifiChip), Assert.Single(handler.Requests));
        var c = Assert.Single(found);
        // Each field comes from the row: the id from the update id, the date from Last Updated and
        // the size from the hidden byte count. The manufacturer is the title text before the first
        // dash, and the searched chip id is the only hardware id.
        Assert.Equal("cat:" + UpdateId, c.Id);
        Assert.Equal(MicrosoftUpdateCatalog.SourceName, c.Source);
        Assert.True(CompatibilityGuard.IsMicrosoftCatalog(c));
        Assert.Equal("23.60.0.10", c.Version);
        Assert.Equal(new DateTimeOffset(2024, 5, 18, 0, 0, 0, TimeSpan.Zero), c.Date);
        Assert.Equal(41420800, c.SizeBytes);
        Assert.Equal("Intel Corporation", c.Manufacturer);
        Assert.Equal([WifiChip], c.HardwareIds);
        Assert.Equal(1000, CompatibilityGuard.MatchRank(Wifi, c));

        // After a successful fetch the cache answers while offline, and Status notes the missing
        // response; a timeout also falls back to the cache.
        online = false;
        Assert.Equal(c.Id, Assert.Single(await catalog.ResolveAsync([WifiChip], Sys, default)).Id);
        Assert.Contains("sin respuesta", catalog.Status);
        timedOut = true;
        Assert.Single(await catalog.ResolveAsync([WifiChip], Sys, default));
    }

    [Fact]
    public async Task Microsoft_catalog_skips_rows_that_are_not_drivers()
    {
        // A row classified Updates rather than as a driver yields no candidates.
        var handler = new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(CatalogPage("Updates")) });
        var catalog = new MicrosoftUpdateCatalog(new HttpClient(handler), () => true, Path.Combine(_dir, "ms.json"));
        Assert.Empty(await catalog.ResolveAsync([WifiHwid], Sys, default));
    }
}
