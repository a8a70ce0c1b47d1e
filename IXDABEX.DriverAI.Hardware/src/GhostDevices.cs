using System.Runtime.InteropServices;

namespace IXDABEX.DriverAI.Hardware;

/// <summary>A device instance that is registered but not currently connected/present.</summary>
public sealed record GhostDevice(string InstanceId, string Name, string ClassName);

/// <summary>
/// Enumerates "phantom"/non-present device instances via the CfgMgr32 API
/// (<c>CM_Get_Device_ID_List</c> over all devices, keeping those that can only be
/// located as phantom) and reads their friendly name and class. Read-only.
/// </summary>
public static class GhostDevices
{
    /// <summary>
    /// These values must match the cfgmgr32 definitions of CR_SUCCESS and the CM_DRP_* property
    /// indices.
    /// </summary>
    private const int CR_SUCCESS = 0;
    private const int CM_DRP_DEVICEDESC = 1;
    private const int CM_DRP_CLASS = 8;
    private const int CM_DRP_FRIENDLYNAME = 13;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Get_Device_ID_List_Size")]
    private static extern int CM_Get_Device_ID_List_Size(out int len, string? filter, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Get_Device_ID_List")]
    private static extern int CM_Get_Device_ID_List(string? filter, [Out] char[] buffer, int len, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Locate_DevNode")]
    private static extern int CM_Locate_DevNode(out int devInst, string deviceId, int flags);

    /// <summary>
    /// The W entry point returns UTF-16 text, which Prop decodes with Encoding.Unicode.
    /// </summary>
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Get_DevNode_Registry_PropertyW")]
    private static extern int CM_Get_DevNode_Registry_Property(int devInst, int property, out int type, byte[] buffer, ref int length, int flags);

    /// <summary>Device classes left out of the list unless explicitly requested.</summary>
    public static readonly HashSet<string> ProtectedClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "", "System", "SoftwareComponent", "SoftwareDevice", "Processor", "Computer",
        "Firmware", "SecurityDevices", "HDC", "SCSIAdapter", "Volume", "VolumeSnapshot",
        "DiskDrive", "Extension", "Battery", "Monitor",
    };

    /// <summary>Lists registered but non-present devices (excludes protected classes by default).</summary>
    public static IReadOnlyList<GhostDevice> List(bool includeProtected = false)
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<GhostDevice>();
        var result = new List<GhostDevice>();
        // len counts chars of a double-null-terminated list. A failed call or an empty list
        // returns an empty result instead of throwing.
        if (CM_Get_Device_ID_List_Size(out int len, null, 0) != CR_SUCCESS || len == 0) return result;
        var buf = new char[len];
        if (CM_Get_Device_ID_List(null, buf, len, 0) != CR_SUCCESS) return result;
        // Each ID ends in '\0' and the list ends in one more. RemoveEmptyEntries drops the blanks
        // this leaves.
        var ids = new string(buf).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        foreach (var id in ids)
        {
            // HTREE\ entries are the device tree root, not a real device.
            if (id.StartsWith(@"HTREE\", StringComparison.OrdinalIgnoreCase)) continue;
            // Present devices can be located normally; only keep the ones found as phantom.
            if (CM_Locate_DevNode(out _, id, 0 /* CM_LOCATE_DEVNODE_NORMAL */) == CR_SUCCESS) continue;
            // An ID that cannot be located even as phantom is skipped.
            if (CM_Locate_DevNode(out int devInst, id, 1 /* CM_LOCATE_DEVNODE_PHANTOM */) != CR_SUCCESS) continue;

            // A missing class becomes "", which ProtectedClasses contains, so devices without a
            // class are hidden by default.
            string cls = Prop(devInst, CM_DRP_CLASS) ?? "";
            if (!includeProtected && ProtectedClasses.Contains(cls)) continue;
            // Falls back from friendly name to description to instance ID. Prop never returns ""
            // and IDs are non-empty, so name is never null or empty.
            string name = Prop(devInst, CM_DRP_FRIENDLYNAME) ?? Prop(devInst, CM_DRP_DEVICEDESC) ?? id;
            // keep only the text after the last ';' (indirect-string prefix)
            int semi = name.LastIndexOf(';');
            // "@x.inf,%k%;USB Disk" becomes "USB Disk". A name without ';' is kept whole.
            if (semi >= 0) name = name[(semi + 1)..];
            result.Add(new GhostDevice(id, name, cls));
        }
        return result;
    }

    private static string? Prop(int dev, int property)
    {
        // 1024 bytes hold 512 UTF-16 chars. Any non-success result, such as a value too large for
        // the buffer, yields null.
        var buf = new byte[1024];
        int len = buf.Length;
        // len is in bytes, so under 2 means not even one character.
        if (CM_Get_DevNode_Registry_Property(dev, property, out _, buf, ref len, 0) != CR_SUCCESS || len < 2) return null;
        // For multi-string values only the first string is kept.
        var s = System.Text.Encoding.Unicode.GetString(buf, 0, len).Split('\0')[0];
        return s.Length > 0 ? s : null;
    }
}
