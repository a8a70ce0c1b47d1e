/*
 * Turns a device's class name, friendly name and first hardware id into a DeviceCategory, and
 * turns a category into a Spanish display label. Categorize tries the class name first and refines
 * some classes with case-insensitive keywords from the name or hardware id. It tests prefixes of
 * the first hardware id only when the class is null or matches no case. DisplayName does not
 * depend on Categorize; it maps each category to a fixed label.
 */
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Hardware;

/// <summary>Maps the Device Manager class/name/hardware-id to a high-level category.</summary>
public static class DeviceCategorizer
{
    /// <summary>
    /// The first matching case returns at once, and the class is upper-cased with the invariant
    /// culture, so "Net" and "NET" behave alike. For example, class "DiskDrive" with name "Generic
    /// SSD 1TB" and a first hardware id containing "NVMe" returns Nvme, because the NVMe test runs
    /// before the SSD test.
    /// </summary>
    public static DeviceCategory Categorize(string? className, string? name, IReadOnlyList<string> hardwareIds)
    {
        // A null name becomes empty, so every keyword test on it fails instead of throwing.
        var n = name ?? "";
        // Only the first hardware id is consulted, and an empty list makes every id test fail. The
        // list itself must not be null, because Count is read directly.
        var h = hardwareIds.Count > 0 ? hardwareIds[0] : "";
        // True when the name contains any keyword, ignoring case. Matching is by substring, so
        // "mic " matches only when a space follows it.
        bool NameHas(params string[] k) => k.Any(x => n.Contains(x, StringComparison.OrdinalIgnoreCase));
        // A null class skips every case and goes straight to the hardware-id fallback below the
        // switch.
        switch (className?.ToUpperInvariant())
        {
            case "PROCESSOR": return DeviceCategory.Cpu;
            case "DISPLAY": return DeviceCategory.Gpu;
            case "COMPUTEACCELERATOR": return DeviceCategory.Npu;
            case "MONITOR": return DeviceCategory.Monitor;
            case "MEDIA":
            case "AUDIOENDPOINT":
                // Within these two classes, a name containing "micr", "mic " or "array" makes the
                // device a microphone; anything else is audio.
                return NameHas("micr", "mic ", "array") ? DeviceCategory.Microphone : DeviceCategory.Audio;
            case "NET":
                // Order decides ties: a name matching both the Wi-Fi and the virtual keywords is
                // WiFi. An adapter matching no keyword falls through to Ethernet.
                if (NameHas("wi-fi", "wifi", "wireless", "802.11", "wlan")) return DeviceCategory.WiFi;
                if (NameHas("bluetooth")) return DeviceCategory.Bluetooth;
                if (NameHas("virtual", "hyper-v", "vpn", "tap-", "wan miniport", "loopback", "vmware", "virtualbox")) return DeviceCategory.VirtualAdapter;
                return DeviceCategory.Ethernet;
            case "BLUETOOTH": return DeviceCategory.Bluetooth;
            case "USB":
                // USB-class devices whose name mentions thunderbolt or usb4 are reported as
                // Thunderbolt.
                return NameHas("thunderbolt", "usb4") ? DeviceCategory.Thunderbolt : DeviceCategory.Usb;
            case "THUNDERBOLT": return DeviceCategory.Thunderbolt;
            case "PRINTER":
            case "PRINTQUEUE": return DeviceCategory.Printer;
            case "IMAGE": // camera
            case "CAMERA": return DeviceCategory.Camera;
            case "BATTERY": return DeviceCategory.Battery;
            case "MOUSE":
                // Mouse-class devices matching a touchpad keyword become Touchpad; other pointing
                // devices are Hid.
                return NameHas("touchpad", "precision", "synaptics", "elan") ? DeviceCategory.Touchpad : DeviceCategory.Hid;
            case "HIDCLASS":
            case "KEYBOARD":
                return NameHas("touchpad", "touch pad", "precision") ? DeviceCategory.Touchpad : DeviceCategory.Hid;
            case "DISKDRIVE":
                // NVMe takes priority and is detected from the name or the first hardware id. SSD
                // is detected from the name alone, and a disk matching neither is reported as Hdd.
                if (NameHas("nvme") || h.Contains("NVME", StringComparison.OrdinalIgnoreCase)) return DeviceCategory.Nvme;
                if (NameHas("ssd", "solid")) return DeviceCategory.Ssd;
                return DeviceCategory.Hdd;
            case "HDC": // IDE/ATAPI controller
            case "SCSIADAPTER": // storage controller
                // Controllers become Nvme only through their name; the hardware id is not checked
                // here.
                return NameHas("nvme") ? DeviceCategory.Nvme : DeviceCategory.Storage;
            case "FIRMWARE": return DeviceCategory.Firmware;
            case "SYSTEM": // core system devices (ACPI motherboard, chipset, buses...)
                // SYSTEM devices whose name contains one of these keywords become Chipset; all
                // others are System.
                return NameHas("chipset", "smbus", "lpc", "pci express root", "host bridge", "management engine", "serial io")
                    ? DeviceCategory.Chipset : DeviceCategory.System;
            case "SWDEVICE":
            case "SOFTWAREDEVICE":
                return DeviceCategory.VirtualAdapter;
        }
        // Class may be empty or unrecognised: fall back to hardware-id patterns
        if (h.StartsWith("HDAUDIO", StringComparison.OrdinalIgnoreCase)) return DeviceCategory.Audio;
        // None of these prefixes is a prefix of another, so at most one of them can match.
        if (h.StartsWith("BTH", StringComparison.OrdinalIgnoreCase)) return DeviceCategory.Bluetooth;
        if (h.StartsWith("USB", StringComparison.OrdinalIgnoreCase)) return DeviceCategory.Usb;
        if (h.StartsWith("HID", StringComparison.OrdinalIgnoreCase)) return DeviceCategory.Hid;
        if (h.StartsWith("ROOT", StringComparison.OrdinalIgnoreCase) || h.StartsWith("SWD", StringComparison.OrdinalIgnoreCase)) return DeviceCategory.VirtualAdapter;
        // No pattern matched. A class that was given but not recognised gives Other, and a null
        // class gives Unknown. An empty class string is not null, so it also gives Other.
        return className is not null ? DeviceCategory.Other : DeviceCategory.Unknown;
    }

    /// <summary>
    /// Unknown, Other and any category without its own arm fall back to "Otro".
    /// </summary>
    public static string DisplayName(DeviceCategory c) => c switch
    {
        DeviceCategory.Cpu => "Procesador",
        DeviceCategory.Gpu => "Gráficos",
        DeviceCategory.Npu => "NPU",
        DeviceCategory.Motherboard => "Placa base",
        DeviceCategory.Chipset => "Chipset",
        DeviceCategory.Memory => "Memoria RAM",
        DeviceCategory.Ssd => "SSD",
        DeviceCategory.Hdd => "HDD",
        DeviceCategory.Nvme => "NVMe",
        DeviceCategory.Storage => "Controladora de almacenamiento",
        DeviceCategory.Audio => "Audio",
        DeviceCategory.WiFi => "Wi-Fi",
        DeviceCategory.Ethernet => "Ethernet",
        DeviceCategory.Bluetooth => "Bluetooth",
        DeviceCategory.Usb => "USB",
        DeviceCategory.Thunderbolt => "Thunderbolt",
        DeviceCategory.Display => "Pantalla",
        DeviceCategory.Monitor => "Monitor",
        DeviceCategory.Printer => "Impresora",
        DeviceCategory.Camera => "Cámara",
        DeviceCategory.Microphone => "Micrófono",
        DeviceCategory.Battery => "Batería",
        DeviceCategory.Touchpad => "Touchpad",
        DeviceCategory.Hid => "Dispositivo HID",
        DeviceCategory.VirtualAdapter => "Adaptador virtual",
        DeviceCategory.System => "Dispositivo del sistema",
        DeviceCategory.Firmware => "Firmware",
        _ => "Otro",
    };
}
