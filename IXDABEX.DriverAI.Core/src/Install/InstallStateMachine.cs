namespace IXDABEX.DriverAI.Core.Install;

/// <summary>Registro de una transición.</summary>
public sealed record InstallTransition(
    InstallState From, InstallState To, DateTimeOffset At, string? Reason);

/// <summary>
/// Máquina de estados de instalación. Es una máquina de
/// estados <b>pura</b>: no ejecuta nada sobre el sistema, solo verifica el
/// avance. Las transiciones ilegales no se permiten.
/// </summary>
public sealed class InstallStateMachine
{
    // Transiciones permitidas; todo cambio de estado pasa por esta tabla.
    static readonly Dictionary<InstallState, InstallState[]> Allowed = new()
    {
        [InstallState.Pending] = new[]
        { InstallState.AwaitingApproval, InstallState.Cancelled },

        [InstallState.AwaitingApproval] = new[]
        { InstallState.Validating, InstallState.Cancelled },

        [InstallState.Validating] = new[]
        { InstallState.Downloading, InstallState.BackingUp, InstallState.Failed, InstallState.Cancelled },

        [InstallState.Downloading] = new[]
        { InstallState.Verifying, InstallState.Failed, InstallState.Cancelled },

        [InstallState.Verifying] = new[]
        { InstallState.BackingUp, InstallState.Failed, InstallState.Cancelled },

        [InstallState.BackingUp] = new[]
        { InstallState.Installing, InstallState.Failed, InstallState.Cancelled },

        [InstallState.Installing] = new[]
        { InstallState.VerifyingDevice, InstallState.Failed, InstallState.RollbackRequired },

        [InstallState.VerifyingDevice] = new[]
        { InstallState.Completed, InstallState.AwaitingRestart, InstallState.RollbackRequired, InstallState.Failed },

        [InstallState.AwaitingRestart] = new[] { InstallState.VerifyingDevice, InstallState.Completed, InstallState.RollbackRequired },

        [InstallState.RollbackRequired] = new[] { InstallState.RolledBack, InstallState.Failed },

        [InstallState.Completed] = Array.Empty<InstallState>(),
        [InstallState.Failed] = new[] { InstallState.RollbackRequired },
        [InstallState.Cancelled] = Array.Empty<InstallState>(),
        [InstallState.RolledBack] = Array.Empty<InstallState>(),
    };

    /// <summary>
    /// Injectable so tests can get fixed timestamps in History.
    /// </summary>
    readonly Func<DateTimeOffset> _clock;
    readonly List<InstallTransition> _history = new();

    public InstallStateMachine(Func<DateTimeOffset>? clock = null)
        => _clock = clock ?? (() => DateTimeOffset.UtcNow);

    public InstallState State { get; private set; } = InstallState.Pending;
    public IReadOnlyList<InstallTransition> History => _history;
    /// <summary>
    /// Terminal states are those with no outgoing transitions. Failed is not terminal because it
    /// can still move to RollbackRequired.
    /// </summary>
    public bool IsTerminal => Allowed[State] is []; // estado final

    /// <summary>
    /// Every state needs an entry in Allowed, even an empty one, or this lookup throws.
    /// </summary>
    public static bool CanTransition(InstallState from, InstallState to)
        => Allowed[from].Contains(to);

    /// <summary>Mueve a un estado solo si la transición es legal; registra el avance.</summary>
    public void MoveTo(InstallState next, string? reason = null)
    {
        // An illegal move throws and leaves State and History unchanged.
        if (!CanTransition(State, next))
            throw new InvalidOperationException($"Transición no permitida: {State} → {next}");
        // Recorded before State changes, so From is the state being left.
        _history.Add(new InstallTransition(State, next, _clock(), reason));
        State = next;
    }

    /// <summary>Versión sin excepciones útil para flujos automáticos.</summary>
    public bool TryMoveTo(InstallState next, string? reason = null)
    {
        // Checked first so an illegal transition returns false instead of throwing.
        if (!CanTransition(State, next)) return false;
        MoveTo(next, reason);
        return true;
    }
}
