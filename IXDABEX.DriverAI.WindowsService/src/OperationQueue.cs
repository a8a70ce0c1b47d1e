/*
 * Runs privileged operations one at a time in arrival order. EnqueueAsync records each operation
 * with its own cancellation source in a dictionary and writes it to an unbounded channel. A single
 * background loop reads the channel and drives State from Queued to Running and then to Succeeded,
 * Failed or Canceled. Cancel signals an operation's source, and the loop links that source to
 * service shutdown.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IXDABEX.DriverAI.WindowsService;

/// <summary>Cola serial de operaciones privilegiadas: ejecuta una a la vez, en orden de llegada.</summary>
public sealed class OperationQueue : BackgroundService
{
    private readonly Channel<QueuedOperation> _channel = Channel.CreateUnbounded<QueuedOperation>(
        new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// No code removes entries, so finished operations stay here and in Snapshot.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (QueuedOperation Op, CancellationTokenSource Cts)> _ops = new();
    private readonly ILogger<OperationQueue> _log;

    public OperationQueue(ILogger<OperationQueue> log) => _log = log;

    public IEnumerable<QueuedOperation> Snapshot => _ops.Values.Select(v => v.Op).OrderBy(o => o.QueuedAt).ToList();

    public async Task<Guid> EnqueueAsync(string kind, string actor, Func<CancellationToken, Task<string>> work, CancellationToken ct)
    {
        var op = new QueuedOperation(Guid.NewGuid(), kind, actor, work);
        // The entry is registered before the channel write, so Cancel works at once and the
        // reader's lookup by id always finds it.
        _ops[op.Id] = (op, new CancellationTokenSource());
        await _channel.Writer.WriteAsync(op, ct);
        return op.Id;
    }

    public bool Cancel(Guid id)
    {
        // Returns false for an unknown id or an operation that has already finished.
        if (!_ops.TryGetValue(id, out var entry) || entry.Op.State is not ("Queued" or "Running")) return false;
        entry.Cts.Cancel();
        return true;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var op in _channel.Reader.ReadAllAsync(stoppingToken))
        {
            var cts = _ops[op.Id].Cts;
            // An operation cancelled while waiting is marked Canceled without its work ever
            // running.
            if (cts.IsCancellationRequested)
            {
                op.State = "Canceled";
                continue;
            }
            op.State = "Running";
            // The work stops either when this operation is cancelled or when the service stops.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, stoppingToken);
            try
            {
                // An OperationCanceledException counts as Canceled only if the linked token fired;
                // any other exception, including other cancellations, marks the operation Failed
                // with its message as Result.
                op.Result = await op.Work(linked.Token);
                op.State = "Succeeded";
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested)
            {
                op.State = "Canceled";
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Operación {Kind} {Id} fallida", op.Kind, op.Id);
                op.Result = ex.Message;
                op.State = "Failed";
            }
        }
    }
}
