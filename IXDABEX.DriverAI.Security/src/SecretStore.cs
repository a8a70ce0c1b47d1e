using System.Security.Cryptography;
using System.Text;

namespace IXDABEX.DriverAI.Security;

/// <summary>
/// Secretos por usuario (clave de API, token del backend) cifrados con DPAPI, un archivo por nombre.
/// Solo Windows: fuera de Windows IsSupported es false y Get devuelve null.
/// </summary>
public sealed class SecretStore
{
    private readonly string _folder;

    public SecretStore(string folder) => _folder = folder;

    public bool IsSupported => OperatingSystem.IsWindows();

    public string? Get(string name)
    {
        var file = FileFor(name);
        if (!OperatingSystem.IsWindows() || !File.Exists(file)) return null;
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser));
    }

    public void Set(string name, string value)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("El almacén de secretos (DPAPI) requiere Windows.");
        Directory.CreateDirectory(_folder);
        File.WriteAllBytes(FileFor(name), ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }

    public bool Exists(string name) => File.Exists(FileFor(name));

    public void Delete(string name)
    {
        var file = FileFor(name);
        if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>Names are plain identifiers ("openai-api-key"), so no name can leave the folder.</summary>
    private string FileFor(string name) => InputValidation.IsIdentifier(name)
        ? Path.Combine(_folder, name + ".secret")
        : throw new ArgumentException("Nombre de secreto no válido.", nameof(name));
}
