/*
 * Classifies hardware devices by kind; Unknown is first, so it is the default category.
 */
namespace IXDABEX.DriverAI.Core.Models;

/// <summary>Categoría de un dispositivo de hardware.</summary>
public enum DeviceCategory
{
    Unknown,
    Cpu,
    Gpu,
    Npu,
    Motherboard,
    Chipset,
    Memory,
    Ssd,
    Hdd,
    Nvme,
    Storage,
    Audio,
    WiFi,
    Ethernet,
    Bluetooth,
    Usb,
    Thunderbolt,
    Display,
    Monitor,
    Printer,
    Camera,
    Microphone,
    Battery,
    Touchpad,
    Hid,
    VirtualAdapter,
    System,
    Firmware,
    Other,
    /// <summary>
    /// Network sits after Other, so inserting members earlier changes its underlying value.
    /// </summary>
    Network,
}
