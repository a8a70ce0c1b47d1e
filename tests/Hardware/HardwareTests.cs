/*
 * Pins down how a device's class name, friendly name and hardware IDs map to a category, and how
 * categories and PnP problem codes become Spanish display text. It also checks that the WMI
 * inventory refuses to run off Windows. The rows cover both a known class name and a null class,
 * where only the ID prefix decides. A change to either path therefore shows up as a mismatched
 * row.
 */
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Hardware;

namespace IXDABEX.DriverAI.Tests.Hardware;

public sealed class HardwareTests
{
    /// <summary>
    /// Net splits into Wi-Fi, Ethernet, virtual and Bluetooth by name or ID, DiskDrive into NVMe,
    /// SSD and HDD, and both MEDIA and Media are accepted. A USB-class router with a PCI ID maps to
    /// Thunderbolt. With a null class the ID prefix alone decides (USB, HDAUDIO, ROOT\NET). The
    /// same unrecognised ID gives Unknown under a null class but Other under an unrecognised class
    /// "Foo".
    /// </summary>
    [Theory]
    [InlineData("Display", "NVIDIA GeForce RTX 4070", @"PCI\VEN_10DE&DEV_2786", DeviceCategory.Gpu)]
    [InlineData("Processor", "AMD Ryzen 7 7800X3D", @"ACPI\AuthenticAMD_-_AMD64", DeviceCategory.Cpu)]
    [InlineData("Net", "Intel(R) Wi-Fi 6E AX211 160MHz", @"PCI\VEN_8086&DEV_51F0", DeviceCategory.WiFi)]
    [InlineData("Net", "Realtek PCIe GbE Family Controller", @"PCI\VEN_10EC&DEV_8168", DeviceCategory.Ethernet)]
    [InlineData("Net", "Hyper-V Virtual Ethernet Adapter", @"VMBUS\{f8615163}", DeviceCategory.VirtualAdapter)]
    [InlineData("Net", "Bluetooth Device (Personal Area Network)", @"BTH\MS_BTHPAN", DeviceCategory.Bluetooth)]
    [InlineData("DiskDrive", "Samsung SSD 980 PRO 1TB", @"SCSI\DiskNVMe____Samsung_SSD_980", DeviceCategory.Nvme)]
    [InlineData("DiskDrive", "Crucial MX500 SSD", @"SCSI\DiskCT1000MX500SSD1", DeviceCategory.Ssd)]
    [InlineData("DiskDrive", "WDC WD10EZEX", @"SCSI\DiskWDC_WD10EZEX", DeviceCategory.Hdd)]
    [InlineData("MEDIA", "Microphone Array (Realtek Audio)", @"SWD\MMDEVAPI\{0.0.1}", DeviceCategory.Microphone)]
    [InlineData("Media", "Realtek High Definition Audio", @"HDAUDIO\FUNC_01&VEN_10EC", DeviceCategory.Audio)]
    [InlineData("Mouse", "Synaptics Pointing Device", @"ACPI\SYN1B7F", DeviceCategory.Touchpad)]
    [InlineData("System", "Intel(R) SMBus - 51A3", @"PCI\VEN_8086&DEV_51A3", DeviceCategory.Chipset)]
    [InlineData("System", "ACPI Fixed Feature Button", @"ACPI\FixedButton", DeviceCategory.System)]
    [InlineData("USB", "USB4 Host Router", @"PCI\VEN_8086&DEV_A73E", DeviceCategory.Thunderbolt)]
    [InlineData("Firmware", "System Firmware", @"UEFI\RES_{a1b2}", DeviceCategory.Firmware)]
    [InlineData(null, "USB Receiver", @"USB\VID_046D&PID_C52B", DeviceCategory.Usb)]
    [InlineData(null, "Unknown", @"HDAUDIO\FUNC_01&VEN_8086", DeviceCategory.Audio)]
    [InlineData(null, "Unknown", @"ROOT\NET\0000", DeviceCategory.VirtualAdapter)]
    [InlineData(null, "Unknown", @"PCI\VEN_1B21&DEV_1242", DeviceCategory.Unknown)]
    [InlineData("Foo", "Unknown", @"PCI\VEN_1B21&DEV_1242", DeviceCategory.Other)]
    public void Categorizer_maps_class_name_and_hardware_id(string? cls, string name, string hwid, DeviceCategory expected)
        => Assert.Equal(expected, DeviceCategorizer.Categorize(cls, name, [hwid]));

    [Fact]
    public void Categorizer_with_no_ids_and_display_names()
    {
        // A null class, a null name and no IDs fall through to Unknown, whose display label is
        // "Otro".
        Assert.Equal(DeviceCategory.Unknown, DeviceCategorizer.Categorize(null, null, []));
        Assert.Equal("Wi-Fi", DeviceCategorizer.DisplayName(DeviceCategory.WiFi));
        Assert.Equal("Memoria RAM", DeviceCategorizer.DisplayName(DeviceCategory.Memory));
        Assert.Equal("Otro", DeviceCategorizer.DisplayName(DeviceCategory.Unknown));
    }

    [Theory]
    [InlineData(0, "Funciona correctamente")]
    [InlineData(28, "Código 28: Los controladores no están instalados.")]
    [InlineData(2, "Código 2: problema no documentado en la tabla local.")]
    public void Problem_codes_are_described(int code, string text) => Assert.Equal(text, PnpProblemCodes.Describe(code));

    [Fact]
    public async Task Inventory_refuses_off_windows_as_a_faulted_task()
    {
        if (OperatingSystem.IsWindows()) return; // WMI has no stand-in; this checks the off-Windows refusal
        var inv = new WmiHardwareInventory();
        Assert.False(inv.IsSupported);
        // Both inventory queries must fail with PlatformNotSupportedException, not return empty
        // lists.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => inv.GetComponentsAsync(CancellationToken.None));
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => inv.GetDevicesAsync(CancellationToken.None));
        // Ghost-device listing does not throw off Windows; it returns an empty list.
        Assert.Empty(GhostDevices.List());
    }
}
