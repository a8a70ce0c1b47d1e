using System.IO.Compression;

namespace IXDABEX.DriverAI.Security;

/// <summary>
/// Extracción de ZIP contra path-traversal y zip-bombs: todas las entradas se comprueban antes de
/// escribir nada, y la copia se corta si una entrada descomprime más de lo que declara.
/// </summary>
public static class SafeArchiveExtractor
{
    public static void Extract(string zipPath, string destinationDir, ExtractionLimits limits)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        if (zip.Entries.Count > limits.MaxEntries)
            throw new InvalidDataException($"El archivo tiene más de {limits.MaxEntries} entradas.");

        var targets = new List<(ZipArchiveEntry Entry, string Path)>();
        long total = 0;
        foreach (var e in zip.Entries)
        {
            var target = ResolveSafePath(destinationDir, e.FullName);
            if (e.Length > limits.MaxEntryBytes)
                throw new InvalidDataException($"La entrada {e.FullName} supera el tamaño máximo.");
            total += e.Length;
            if (total > limits.MaxTotalBytes)
                throw new InvalidDataException("El contenido descomprimido supera el tamaño máximo.");
            // A non-empty entry with no compressed bytes has an unbounded ratio.
            if (e.Length > 0 && (e.CompressedLength == 0 || (double)e.Length / e.CompressedLength > limits.MaxCompressionRatio))
                throw new InvalidDataException($"La entrada {e.FullName} supera la tasa de compresión permitida.");
            targets.Add((e, target));
        }

        Directory.CreateDirectory(destinationDir);
        foreach (var (e, target) in targets)
        {
            if (e.FullName.EndsWith('/') || e.FullName.EndsWith('\\')) { Directory.CreateDirectory(target); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var src = e.Open();
            using var dst = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
            var buffer = new byte[81920];
            long written = 0;
            int n;
            while ((n = src.Read(buffer)) > 0)
            {
                written += n;
                if (written > e.Length)
                    throw new InvalidDataException($"La entrada {e.FullName} descomprime más de lo declarado.");
                dst.Write(buffer, 0, n);
            }
        }
    }

    /// <summary>
    /// Resolves a relative path of an archive or manifest inside root. Throws InvalidDataException
    /// for an absolute path or one that leaves root.
    /// </summary>
    public static string ResolveSafePath(string root, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            throw new InvalidDataException($"Ruta no válida: {relativePath}");
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        if (!InputValidation.IsPathUnder(full, root))
            throw new InvalidDataException($"La ruta sale de la carpeta de destino: {relativePath}");
        return full;
    }
}
