/*
 * Checks a file's Authenticode signature through WinVerifyTrust and turns the result into a
 * SignatureReport. Verify first rules out other platforms and missing files. It then gets the raw
 * HRESULT from WinVerify, reads the signer subject from the file's certificate as a separate step,
 * and maps the pair onto a SignatureState. WinVerify builds the native WINTRUST structures in
 * unmanaged memory, makes a verify call and then a close call on the same data, and frees the
 * memory in finally.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Security;

/// <summary>
/// Subject is null whenever no signer certificate was read or the file is reported unsigned.
/// </summary>
public sealed record SignatureReport(SignatureState State, string Detail, string? Subject);

/// <summary>Verificación Authenticode (WinVerifyTrust) de archivos firmados: .cat, .sys, .exe, .dll, .msi.</summary>
public static class SignatureVerifier
{
    public static SignatureReport Verify(string path)
    {
        if (!OperatingSystem.IsWindows())
            return new(SignatureState.NotSupportedOnPlatform, "La verificación de firmas Authenticode solo está disponible en Windows.", null);
        if (!File.Exists(path)) return new(SignatureState.Unknown, "El archivo no existe.", null);

        int hr = WinVerify(Path.GetFullPath(path));
        string? subject = null;
        try
        {
#pragma warning disable SYSLIB0057
            // A file without an embedded certificate throws CryptographicException here, which
            // leaves subject null; a zero HRESULT then cannot match the WHQL case and yields plain
            // Valid.
            subject = X509Certificate.CreateFromSignedFile(path).Subject;
#pragma warning restore SYSLIB0057
        }
        catch (CryptographicException) { }

        // WinVerifyTrust returns a signed int, and casting it to uint lets negative HRESULTs match
        // the uint constants below. Any code not listed falls to Invalid, with the code shown in
        // hex.
        return unchecked((uint)hr) switch
        {
            0 when subject?.Contains(CompatibilityGuard.WhqlSigner, StringComparison.OrdinalIgnoreCase) == true
                => new(SignatureState.ValidWhql, "Firma válida de Windows Hardware Compatibility Publisher (WHQL).", subject),
            0 => new(SignatureState.Valid, "Firma Authenticode válida.", subject),
            TrustENoSignature or TrustESubjectFormUnknown or TrustEProviderUnknown
                => new(SignatureState.Unsigned, "El archivo no está firmado.", null),
            CertERevoked => new(SignatureState.Revoked, "El certificado del firmante está revocado.", subject),
            _ => new(SignatureState.Invalid, $"Firma no válida (0x{hr:X8}).", subject),
        };
    }

    private const uint TrustENoSignature = 0x800B0100;
    private const uint TrustESubjectFormUnknown = 0x800B0003;
    private const uint TrustEProviderUnknown = 0x800B0001;
    private const uint CertERevoked = 0x800B010C;

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [SupportedOSPlatform("windows")]
    private static int WinVerify(string path)
    {
        // WintrustData holds only a pointer to this struct, so the path string and the struct
        // itself are copied to unmanaged memory, and both blocks are freed in finally.
        var file = new WintrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(), pcwszFilePath = Marshal.StringToHGlobalUni(path) };
        var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(file, pFile, false);
            var data = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = 2,              // WTD_UI_NONE
                fdwRevocationChecks = 1,     // WTD_REVOKE_WHOLECHAIN
                dwUnionChoice = 1,           // WTD_CHOICE_FILE
                pFile = pFile,
                dwStateAction = 1,           // WTD_STATEACTION_VERIFY
                dwProvFlags = 0x80,          // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            var action = GenericVerifyV2;
            // data is passed by ref so the verify call can fill hWVTStateData, which the close
            // call needs to release the state it allocated; only the first call's result is
            // returned.
            int hr = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            data.dwStateAction = 2;          // WTD_STATEACTION_CLOSE
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return hr;
        }
        finally
        {
            Marshal.FreeHGlobal(pFile);
            Marshal.FreeHGlobal(file.pcwszFilePath);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WintrustData pWVTData);

    /// <summary>
    /// Fields are in native order with sequential layout, and cbStruct comes from Marshal.SizeOf,
    /// so adding, removing or reordering a field changes what the native side reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
