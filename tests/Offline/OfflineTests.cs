/*
 * Covers the offline workflow: exporting a device inventory beside a .sha256 file and importing it
 * with integrity and content checks, then building a driver bundle zip whose manifest declares
 * candidates and files, and validating it on extraction. Each test works in its own temporary
 * directory, which Dispose deletes. Failures come back as error strings from import and validate,
 * but as exceptions from bundle creation.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Offline;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Tests.Offline;

public sealed class OfflineTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ixdabex-off-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static readonly SystemProfile Sys = new() { OsBuild = 22631, Architecture = "x64", SystemManufacturer = "Contoso" };

    /// <summary>
    /// The second device has no hardware or compatible ids, and the import drops it, so only the
    /// first device comes back.
    /// </summary>
    private static readonly DeviceInfo[] Devices =
    [
        new()
        {
            // The category does not match the device name. The round trip shows that the category
            // exported is the stored Category value, 'Bluetooth', not one inferred from the name.
            InstanceId = @"PCI\VEN_8086&DEV_2725\3&1&0&A3", Name = "Intel Wi-Fi 6E AX210", Category = DeviceCategory.Bluetooth,
            HardwareIds = [@"PCI\VEN_8086&DEV_2725&SUBSYS_00248086"], CompatibleIds = [@"PCI\VEN_8086&DEV_2725"],
            Driver = new InstalledDriver { InfName = "oem12.inf", Version = "22.200.0.6", Provider = "Intel" },
        },
        new() { InstanceId = @"ROOT\LEGACY\0000", Name = "Sin identificadores", ProblemCode = 28 },
    ];

    /// <summary>
    /// A synchronous wrapper, because the arms of the switch expression below cannot await.
    /// </summary>
    private string Export(OfflineInventory inv, string name = "inv.json")
    {
        var path = Path.Combine(_dir, name);
        inv.ExportAsync(path, default).GetAwaiter().GetResult();
        return path;
    }

    [Fact]
    public async Task Inventory_export_then_import_keeps_the_devices_with_hardware_ids()
    {
        var inv = OfflineInventory.From(Sys, Devices);
        var path = Path.Combine(_dir, "inv.json");

        // The returned hash equals both the sidecar file's text and a fresh hash of the exported
        // file.
        var hash = await inv.ExportAsync(path, default);
        var (back, error) = await OfflineInventory.ImportAsync(path, default);

        Assert.Null(error);
        Assert.Equal(hash, await File.ReadAllTextAsync(path + ".sha256"));
        Assert.Equal(hash, await HashGuard.ComputeSha256Async(path));
        Assert.Equal((inv.InventoryId, 22631, "x64"), (back!.InventoryId, back.OsBuild, back.Architecture));
        var d = Assert.Single(back.Devices);
        Assert.Equal(("Intel Wi-Fi 6E AX210", "Bluetooth", "22.200.0.6"), (d.Name, d.Category, d.InstalledVersion));
        Assert.Equal(Devices[0].HardwareIds, d.HardwareIds);
    }

    [Theory]
    [InlineData("tampered", "El hash no coincide")]
    [InlineData("no-sha", "Falta el archivo .sha256")]
    [InlineData("missing", "Archivo no encontrado")]
    [InlineData("arch", "Arquitectura no válida")]
    [InlineData("build", "Compilación de Windows no válida")]
    [InlineData("schema", "Versión de esquema no admitida")]
    [InlineData("bad-id", "Identificador no válido")]
    [InlineData("not-json", "JSON no válido")]
    public async Task Inventory_import_refuses_altered_or_invalid_files(string kind, string message)
    {
        var inv = OfflineInventory.From(Sys, Devices);
        // These variants are altered before export, so their hash sidecar is valid and the content
        // checks must reject them.
        var path = kind switch
        {
            "arch" => Export(inv with { Architecture = "mips" }),
            "build" => Export(inv with { OsBuild = 9600 }),
            "schema" => Export(inv with { SchemaVersion = 2 }),
            "bad-id" => Export(inv with { Devices = [inv.Devices[0] with { HardwareIds = ["PCI\\VEN_8086\"<x>"] }] }),
            _ => Export(inv),
        };
        // These variants are altered after export, so the hash or file checks must reject them.
        switch (kind)
        {
            // A single appended space is enough to change the file hash.
            case "tampered": await File.AppendAllTextAsync(path, " "); break;
            case "no-sha": File.Delete(path + ".sha256"); break;
            case "missing": File.Delete(path); break;
            case "not-json":
                await File.WriteAllTextAsync(path, "{ not json");
                // The sidecar matches the broken content and ends with a newline, so the hash
                // check passes and only JSON parsing fails.
                await File.WriteAllTextAsync(path + ".sha256", HashGuard.ComputeSha256(Encoding.UTF8.GetBytes("{ not json")) + "\n");
                break;
        }

        var (back, error) = await OfflineInventory.ImportAsync(path, default);

        Assert.Null(back);
        Assert.StartsWith(message, error);
    }

    /// <summary>
    /// Writes a fake package and describes it with its real hash, so bundle creation accepts it
    /// unless a test alters the candidate.
    /// </summary>
    private async Task<(DriverCandidate Candidate, string File)> Package(string id, string content)
    {
        var file = Path.Combine(_dir, id + ".zip");
        await File.WriteAllTextAsync(file, content);
        return (new DriverCandidate { Id = id, Version = "1.0.0.0", Sha256 = await HashGuard.ComputeSha256Async(file) }, file);
    }

    [Fact]
    public async Task Bundle_is_created_then_validated_and_a_tampered_bundle_is_refused()
    {
        var packages = new[] { await Package("ax210-23.60", "driver one"), await Package("rtk-audio", "driver two") };
        var zip = Path.Combine(_dir, "bundle.zip");

        var bundleId = await OfflineBundle.CreateAsync("inv-1", packages, zip, default);
        // Validation extracts into the work directory and returns that directory along with the
        // manifest. Packages land under packages/ named by candidate id.
        var (manifest, dir, error) = await OfflineBundle.ValidateAsync(zip, Path.Combine(_dir, "work"), default);

        Assert.Null(error);
        Assert.Equal((bundleId, "inv-1", 2), (manifest!.BundleId, manifest.ForInventoryId, manifest.Files.Count));
        Assert.Equal("driver two", await File.ReadAllTextAsync(Path.Combine(dir, "packages", "rtk-audio.zip")));

        // The entry is replaced because a zip entry cannot be rewritten in place. 'driver two' and
        // 'driver 2!!' both have 10 characters, so only the hash differs.
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            z.GetEntry("packages/rtk-audio.zip")!.Delete();
            using var w = new StreamWriter(z.CreateEntry("packages/rtk-audio.zip").Open());
            w.Write("driver 2!!");
        }
        // A refused bundle returns null for both the manifest and the directory, with the first
        // mismatching path in the reason.
        var (refused, refusedDir, reason) = await OfflineBundle.ValidateAsync(zip, Path.Combine(_dir, "work"), default);
        Assert.Null(refused);
        Assert.Null(refusedDir);
        Assert.Equal("Hash distinto: packages/rtk-audio.zip", reason);
    }

    [Theory]
    [InlineData("stray", "Archivo no declarado en el paquete: notes.txt")]
    [InlineData("undeclared-candidate", "no corresponde a un candidato declarado")]
    [InlineData("traversal", "Ruta no válida: ../escape.zip")]
    [InlineData("no-manifest", "Falta el manifiesto del paquete.")]
    [InlineData("schema", "Versión de manifiesto no admitida.")]
    public async Task Bundle_validation_refuses_files_outside_the_manifest_contract(string kind, string message)
    {
        var (candidate, file) = await Package("ax210-23.60", "driver one");
        var zip = Path.Combine(_dir, "bundle.zip");
        await OfflineBundle.CreateAsync("inv-1", [(candidate, file)], zip, default);
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            // The manifest is read from the zip, altered in one way, and written back, so each
            // case breaks exactly one rule.
            OfflineBundleManifest m;
            using (var s = z.GetEntry(OfflineBundleManifest.FileName)!.Open())
                m = JsonSerializer.Deserialize<OfflineBundleManifest>(s, Json.Options)!;
            m = kind switch
            {
                "undeclared-candidate" => m with { Candidates = [candidate with { Sha256 = new string('b', 64) }] },
                "traversal" => m with { Files = [m.Files[0] with { Path = "../escape.zip" }] },
                "schema" => m with { SchemaVersion = 2 },
                _ => m,
            };
            // The old manifest entry is deleted first, because CreateEntry would otherwise add a
            // second entry with the same name.
            z.GetEntry(OfflineBundleManifest.FileName)!.Delete();
            if (kind != "no-manifest")
                using (var w = new StreamWriter(z.CreateEntry(OfflineBundleManifest.FileName).Open()))
                    w.Write(JsonSerializer.Serialize(m, Json.Options));
            if (kind == "stray")
                using (var w = new StreamWriter(z.CreateEntry("notes.txt").Open()))
                    w.Write("extra");
        }

        var (manifest, _, error) = await OfflineBundle.ValidateAsync(zip, Path.Combine(_dir, "work"), default);

        Assert.Null(manifest);
        Assert.Contains(message, error);
    }

    [Fact]
    public async Task Bundle_creation_refuses_a_package_that_does_not_match_its_hash_or_an_existing_output()
    {
        var (candidate, file) = await Package("ax210-23.60", "driver one");
        var zip = Path.Combine(_dir, "bundle.zip");

        // A candidate whose hash does not match the file, or whose id would escape the packages
        // folder, is refused before the zip is created.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            OfflineBundle.CreateAsync("inv-1", [(candidate with { Sha256 = new string('0', 64) }, file)], zip, default));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            OfflineBundle.CreateAsync("inv-1", [(candidate with { Id = "../x" }, file)], zip, default));
        Assert.False(File.Exists(zip));

        // An existing output is left untouched: creation throws instead of overwriting it.
        await File.WriteAllTextAsync(zip, "already here");
        await Assert.ThrowsAsync<IOException>(() => OfflineBundle.CreateAsync("inv-1", [(candidate, file)], zip, default));
        Assert.Equal("already here", await File.ReadAllTextAsync(zip));
    }
}
