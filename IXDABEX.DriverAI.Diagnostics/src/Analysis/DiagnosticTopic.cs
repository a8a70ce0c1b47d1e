/*
 * Names the diagnostic topics as one enum, ending with Other.
 */
namespace IXDABEX.DriverAI.Diagnostics.Analysis;

public enum DiagnosticTopic
{
    General, Audio, Microphone, WiFi, Ethernet, Bluetooth, Usb, Graphics,
    BlueScreen, Storage, Battery, Sleep, Services, DriverConflicts, WindowsUpdate, CpuInstability, Other,
}
