/*
 * Reports whether Windows has a reboot pending by checking three registry locations in turn and
 * returning true at the first sign found. It returns false when none is found, and null when not
 * running on Windows or when reading the registry throws a SecurityException.
 */
using Microsoft.Win32;

namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>
/// Detecta reinicio pendiente a partir de las claves estándar de Windows (sin PowerShell).
/// </summary>
public static class PendingRebootDetector
{
    public static bool? IsRebootPending()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var cbs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            if (cbs is not null)
            {
                return true;
            }

            using var wu = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            if (wu is not null)
            {
                return true;
            }

            using var sm = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
            // Only a non-empty string array counts here; a missing key, a missing value, another
            // value type or an empty array all give false.
            return sm?.GetValue("PendingFileRenameOperations") is string[] { Length: > 0 } ? true : false;
        }
        catch (System.Security.SecurityException)
        {
            return null;
        }
    }
}
