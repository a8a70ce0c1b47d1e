/*
 * Hosts the named pipe that the desktop interface talks to and turns each request into a call on
 * CommandHandler. ExecuteAsync waits for one connection at a time and hands each connected stream
 * to ServeAsync without awaiting it, so several clients are served at once while the loop keeps
 * listening. ServeAsync reads framed requests until the client closes the stream and writes one
 * response for each request, passing along the caller's user name. CreatePipe builds each instance
 * and adds an access list on Windows.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using IXDABEX.DriverAI.Core.Ipc;

namespace IXDABEX.DriverAI.WindowsService;

/// <summary>Servidor Named Pipe que atiende los comandos de la interfaz con el protocolo de PipeProtocol.</summary>
public sealed class PipeServer : BackgroundService
{
    private readonly CommandHandler _handler;
    private readonly ILogger<PipeServer> _log;

    public PipeServer(CommandHandler handler, ILogger<PipeServer> log)
    {
        _handler = handler;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The next instance is created before the connected one is served, so the pipe always has a
        // listening instance (on Unix, closing the last one drops connections still being accepted).
        var pipe = CreatePipe();
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // Ownership of the connected stream moves here: ServeAsync disposes it, and the loop
            // keeps only the new listening instance.
            var connected = pipe;
            pipe = CreatePipe();
            _ = ServeAsync(connected, stoppingToken);
        }
        // Only the instance still waiting for a connection is disposed here; streams handed to
        // ServeAsync are disposed when their own loop ends.
        await pipe.DisposeAsync();
    }

    private static NamedPipeServerStream CreatePipe()
    {
        if (OperatingSystem.IsWindows())
        {
            // The desktop runs unelevated and the service as SYSTEM: authenticated users may read and write.
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!,
                PipeAccessRights.FullControl, AccessControlType.Allow));
            // MaxAllowedServerInstances lets listening and connected instances share one name, and
            // the create-before-serve loop depends on that.
            return NamedPipeServerStreamAcl.Create(PipeProtocol.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                0, 0, security);
        }
        return new NamedPipeServerStream(PipeProtocol.PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using var _ = pipe;
        try
        {
            // The caller's name is read once per connection and passed as the actor with every
            // request.
            var actor = pipe.GetImpersonationUserName();
            // A null read ends the loop when the client closes the stream cleanly; a malformed
            // frame throws and lands in the outer handlers.
            while (await PipeProtocol.ReadAsync<PipeRequest>(pipe, ct) is { } req)
            {
                PipeResponse resp;
                // A failing command becomes an error response carrying the exception message, and
                // the connection stays open; during shutdown the exception propagates instead and
                // ends the connection.
                try
                {
                    resp = await _handler.HandleAsync(req, actor, ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    _log.LogError(ex, "Comando {Command} fallido", req.Command);
                    resp = new PipeResponse(req.Id, false, ex.Message, null, "error");
                }
                await PipeProtocol.WriteAsync(pipe, resp, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Conexión del pipe cerrada con error");
        }
    }
}
