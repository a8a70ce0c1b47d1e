using System.Runtime.Versioning;

namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>El COM de Windows Update (Microsoft.Update.Session) exige un hilo con apartamento STA — en un hilo MTA cuelga o falla.
/// Se corre en un hilo STA dedicado CON TIMEOUT (sin él, una ventana de WUA pidiendo confirmación dejaría el motor colgado).</summary>
public static class StaThread
{
    public static Task<T> RunAsync<T>(Func<T> work, TimeSpan timeout, CancellationToken ct)
    {
        // Continuations run off the STA thread, so awaiting code never runs on it.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var t = new Thread(() => { try { tcs.TrySetResult(work()); } catch (Exception ex) { tcs.TrySetException(ex); } }) { IsBackground = true, Name = "IXDABEX-WindowsUpdate" };
        if (OperatingSystem.IsWindows()) t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // A timeout or cancellation ends only the wait. The work keeps running, and being a
        // background thread, it won't hold the process open.
        return tcs.Task.WaitAsync(timeout, ct);
    }
}
