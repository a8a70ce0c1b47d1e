/*
 * Holds one listed backup and builds its one-line label from the local short date, the kind, the
 * file count and the size in MiB.
 */
namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>Copia listada para el panel de copias.</summary>
public sealed record BackupView(string Id, DateTimeOffset CreatedAt, string Kind, int Files, long Bytes, string Path, string Device)
{
    public string Label => $"{CreatedAt.LocalDateTime:g} · {(Kind == "drivers" ? "Todos los controladores" : "Dispositivo")} · {Files} archivos · {Bytes / 1048576.0:0.0} MB";
}
