using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using IXDABEX.DriverAI.Core.Data;

namespace IXDABEX.DriverAI.Core.Ipc;

/// <summary>Resultado normalizado de una invocación al servicio.</summary>
public sealed record PipeResponse(
    Guid Id,
    bool Success,
    string Message,
    JsonNode? Data = null,
    string? Code = null);

/// <summary>
/// Protocolo de trama para el canal UI↔Servicio: cada mensaje se
/// serializa a UTF-8 JSON y se envía precedido de 4 bytes little-endian con
/// su longitud. Esto delimita correctamente los mensajes en una conexión
/// persistente (con ReadLine un cliente podría percibir recepción parcial
/// o concatenada).
/// </summary>
public static class PipeProtocol
{
    public const string PipeName = "IXDABEX.DriverAI.Service.v1";
    public const int MaxMessageBytes = 1024 * 1024; // 1 MB

    public static async Task WriteAsync<T>(Stream s, T message, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, Json.Options);
        // Checked before anything is written, so an oversize message leaves the stream untouched;
        // ReadAsync would reject the same length anyway.
        if (bytes.Length > MaxMessageBytes) throw new InvalidDataException("Mensaje demasiado grande.");
        var header = new byte[4];
        // The header counts UTF-8 bytes, not characters. For example, a 300-byte payload gives the
        // header 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
        await s.WriteAsync(header, ct).ConfigureAwait(false);
        await s.WriteAsync(bytes, ct).ConfigureAwait(false);
        // Flush so the whole frame is sent before the caller waits for a reply on the same pipe.
        await s.FlushAsync(ct).ConfigureAwait(false);
    }

    public static async Task<T?> ReadAsync<T>(Stream s, CancellationToken ct)
    {
        var header = new byte[4];
        // False means the peer closed before any header byte arrived. The caller then gets
        // default, which SendAsync turns into a "closed" response.
        if (!await ReadExactAsync(s, header, ct).ConfigureAwait(false)) return default;
        var len = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Zero and negative lengths are rejected, and the 1 MB cap is enforced before the buffer
        // is allocated.
        if (len <= 0 || len > MaxMessageBytes) throw new InvalidDataException("Longitud de mensaje no válida.");
        var buf = new byte[len];
        // The stream ended inside a payload, so the frame is truncated; this throws rather than
        // returning default.
        if (!await ReadExactAsync(s, buf, ct).ConfigureAwait(false)) throw new EndOfStreamException();
        return JsonSerializer.Deserialize<T>(buf, Json.Options);
    }

    private static async Task<bool> ReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        int read = 0;
        while (read < buf.Length)
        {
            var n = await s.ReadAsync(buf.AsMemory(read), ct).ConfigureAwait(false);
            // Zero bytes at the start is a clean close (false); zero bytes after some data is a
            // truncated read and throws.
            if (n == 0) return read != 0 ? throw new EndOfStreamException() : false;
            read += n;
        }
        return true;
    }
}

/// <summary>Cliente IPC que se conecta a Named Pipe con protocolo JSON en trama.</summary>
public sealed class IxdabexServiceClient
{
    /// <summary>Envía un comando permitido y devuelve la respuesta del servicio.
    /// El servicio es opcional: si no está instalado, esta llamada devuelve un
    /// fallo controlado y la app continúa con los componentes propios (Core/Data).</summary>
    public async Task<PipeResponse> SendAsync(string command, JsonObject? parameters,
        CancellationToken ct, TimeSpan? connectTimeout = null)
    {
        // Only allow-listed commands reach the pipe; anything else fails without connecting.
        if (!ServiceCommands.All.Contains(command))
            return new PipeResponse(Guid.Empty, false, "Comando no permitido.", null, "forbidden");

        try
        {
#pragma warning disable CA1416 // Named Pipes solo Windows (servicio Windows-only)
            // With Identification level the server can identify the client but cannot impersonate
            // it.
            await using var pipe = new NamedPipeClientStream(
                ".", PipeProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
                System.Security.Principal.TokenImpersonationLevel.Identification);
#pragma warning restore CA1416
            // Defaults to 3 s. A connect timeout is reported as the service not running, and
            // cancellation is not caught here.
            await pipe.ConnectAsync(
                (int)(connectTimeout ?? TimeSpan.FromSeconds(3)).TotalMilliseconds, ct)
                .ConfigureAwait(false);

            var req = new PipeRequest(Guid.NewGuid(), command, parameters, null);
            await PipeProtocol.WriteAsync(pipe, req, ct).ConfigureAwait(false);
            var resp = await PipeProtocol.ReadAsync<PipeResponse>(pipe, ct).ConfigureAwait(false);
            return resp ?? new PipeResponse(req.Id, false, "El servicio cerró la conexión.", null, "closed");
        }
        catch (TimeoutException)
        {
            return new PipeResponse(Guid.Empty, false, "El servicio IXDABEX no está en ejecución.", null, "service_unavailable");
        }
        catch (IOException ex)
        {
            return new PipeResponse(Guid.Empty, false, "Error de comunicación con el servicio: " + ex.Message, null, "io");
        }
        catch (UnauthorizedAccessException)
        {
            return new PipeResponse(Guid.Empty, false, "Acceso denegado al servicio IXDABEX.", null, "access_denied");
        }
        catch (PlatformNotSupportedException)
        {
            return new PipeResponse(Guid.Empty, false, "El servicio IXDABEX solo existe en Windows.", null, "platform");
        }
    }

    /// <summary>Comprueba si el servicio está operativo (ping).</summary>
    public async Task<bool> IsAvailableAsync(CancellationToken ct = default)
    {
        // A short timeout keeps the probe quick. "ping" must be in ServiceCommands.All, otherwise
        // this always returns false.
        var r = await SendAsync(ServiceCommands.Ping, null, ct, TimeSpan.FromMilliseconds(800)).ConfigureAwait(false);
        return r.Success;
    }
}
