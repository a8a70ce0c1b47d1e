/*
 * Drives the assistant side panel. User text from the input box or from a quick prompt is logged
 * in the session repository and sent to the neural core on a background task. The reply is then
 * shown along with up to four suggested repair actions. The status text and colour are recomputed
 * from the shared app state, the core's status events and the assistant configuration. A health
 * summary may be posted for each scan id not yet advised. Running a suggested action first asks
 * for confirmation, then runs user-context steps locally, redirects to the repair center, or
 * submits the procedure to the privileged service.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core;
using IXDABEX.DriverAI.Core.Ipc;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.Diagnostics.Repair;
using IXDABEX.DriverAI.NeuralEngine;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>
/// Immutable item shown in the Actions list; Risk holds the catalog procedure's risk value
/// converted to text.
/// </summary>
public sealed record SuggestedAction(string ProcedureId, string Title, string Risk);

/// <summary>Panel lateral del asistente: burbuja, campo, cola de confirmaciones.</summary>
public sealed partial class AssistantPanelViewModel : ObservableObject
{
    private readonly NeuralCore _core;
    private readonly AppState _state;
    private readonly Core.Data.AiSessionRepository _sessions;
    private readonly DialogService _dialogs;
    private readonly PrivilegedOperations _priv;
    private readonly AssistantConfigProvider _config;
    /// <summary>
    /// Cancellation source for the request in flight; it is non-null only while AskAsync runs, so
    /// Cancel does nothing when it is null.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Keys every message and approval written to the session repository; NewConversation replaces
    /// it so later entries go to a fresh session.
    /// </summary>
    private Guid _sessionId = Guid.NewGuid();
    /// <summary>
    /// Scan id last passed to Advise, compared against new LastScan notifications so the same scan
    /// is not advised twice.
    /// </summary>
    private Guid _lastAdvisedScan;

    public AssistantPanelViewModel(NeuralCore core, AppState state, Core.Data.AiSessionRepository sessions, DialogService dialogs, PrivilegedOperations priv, AssistantConfigProvider config, NavigationService nav)
    {
        _core = core;
        _state = state;
        _sessions = sessions;
        _dialogs = dialogs;
        _priv = priv;
        _config = config;
        Nav = nav;

        // Status events may arrive off the UI thread, so the write to shared state and the
        // property notifications are marshalled to the dispatcher; with no current Application the
        // event is dropped.
        core.StatusChanged += (_, s) => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            state.AssistantStatus = s;
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(StatusBrush));
        });
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AppState.Settings) or nameof(AppState.AssistantStatus))
            {
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(StatusBrush));
            }
            // Advice runs only when the scan id differs from the last advised one, so re-raising
            // LastScan with the same scan posts nothing.
            if (e.PropertyName == nameof(AppState.LastScan) && state.LastScan is { } s && s.ScanId != _lastAdvisedScan)
                Advise(s);
        };
        // A scan already present at construction gets no change notification, so it is advised
        // here directly.
        if (state.LastScan is { } initialScan)
            Advise(initialScan);
    }

    /// <summary>Tras cada escaneo, si hay troubleshooting pendiente, el asistente abre la conversación diciéndotelo.</summary>
    private void Advise(ScanResult scan)
    {
        _lastAdvisedScan = scan.ScanId;
        var advice = PcHealthAdvisor.Analyze(scan);
        // If every advice item is at Ok level or lower and the chat already has messages, nothing
        // is posted; an empty chat always receives the summary, even when all is fine.
        if (advice.All(a => a.Level <= AdviceLevel.Ok) && Messages.Count > 0) return;

        // Posting through the dispatcher keeps the ObservableCollection change on the UI thread,
        // since Advise can be reached from a PropertyChanged handler raised on any thread.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            Messages.Add(new ChatMessage("assistant", PcHealthAdvisor.Format(advice) + "\n\nPregúntame por cualquiera de estos puntos o abre el Actualizador de drivers para solucionarlos.", DateTimeOffset.Now, "Neural Update · revisión automática"));
        });
    }

    public ObservableCollection<ChatMessage> Messages { get; } = new();
    public ObservableCollection<SuggestedAction> Actions { get; } = new();
    public NavigationService Nav { get; }
    /// <summary>Preguntas frecuentes en español para la solapa Asistente.</summary>
    public IReadOnlyList<string> QuickPrompts { get; } = new[]
    {
        "¿Me falta algún driver?",
        "Revisa el estado de mis drivers",
        "¿Qué drivers debo actualizar?",
        "¿Qué driver causa este fallo?",
        "¿Es compatible este hardware?",
        "Soluciona un error de driver",
        "Mi computadora no tiene sonido",
        "Mi Wi-Fi se desconecta",
        "Mi computadora presenta una pantalla azul",
    };
    /// <summary>La barra superior muestra sólo 4 accesos rápidos.</summary>
    public IReadOnlyList<string> CompactPrompts => QuickPrompts.Take(4).ToList();

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _input = "";
    /// <summary>
    /// Toggling this flag re-evaluates Send and Cancel availability and refreshes both status
    /// properties, so the panel shows the processing text and warning brush during a request.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand), nameof(CancelCommand))]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusBrush))]
    private bool _isProcessing;

    /// <summary>
    /// Cases are checked in order: processing first, then Offline or QuotaExhausted, then missing
    /// configuration, then missing cloud consent. For example, a configured service without consent
    /// yields the local-mode text.
    /// </summary>
    public string StatusText => IsProcessing ? "Procesando"
        : _state.AssistantStatus switch
        {
            AssistantStatus.Offline => "Sin conexión (motor local activo)",
            AssistantStatus.QuotaExhausted => "Cuota agotada (motor local activo)",
            _ when _config.ConfiguredStatus() == AssistantStatus.NotConfigured => "Servicio no configurado · motor local disponible",
            _ when !_state.Settings.SendDiagnosticsToCloudConsent => "Disponible · modo local (sin consentimiento de nube)",
            _ => "Disponible",
        };
    /// <summary>
    /// Follows the same order as StatusText, except that missing consent has no case of its own and
    /// falls through to the Ok brush.
    /// </summary>
    public Brush StatusBrush => IsProcessing ? DashboardViewModel.Res("Ixdabex.Warn")
        : _state.AssistantStatus is AssistantStatus.Offline or AssistantStatus.QuotaExhausted ? DashboardViewModel.Res("Ixdabex.Error")
        : _config.ConfiguredStatus() == AssistantStatus.NotConfigured ? DashboardViewModel.Res("Ixdabex.Warn") : DashboardViewModel.Res("Ixdabex.Ok");

    private bool CanSend() => !string.IsNullOrWhiteSpace(Input) && !IsProcessing;

    [RelayCommand(CanExecute = nameof(CanSend))]
    private Task Send() => AskAsync(Input);

    [RelayCommand]
    private Task Quick(string prompt) => AskAsync(prompt);

    /// <summary>
    /// Enabled only while a request runs; it signals the token handed to the core, which ends
    /// AskAsync through OperationCanceledException.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsProcessing))]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void NewConversation()
    {
        Messages.Clear();
        Actions.Clear();
        // The core's own conversation context is reset as well, so the next question starts
        // without earlier turns.
        _core.ResetConversation();
        _sessionId = Guid.NewGuid();
    }

    [RelayCommand]
    private void Expand() => Nav.Navigate(Route.Assistant);

    public bool VoiceAvailable => false;
    public string VoiceTooltip => "Entrada por voz: pendiente de implementación (Windows.Media.SpeechRecognition).";

    private async Task AskAsync(string text)
    {
        text = text.Trim();
        // Quick prompts bypass CanSend, so this guard drops whitespace-only text and any second
        // request while one is running.
        if (text.Length == 0 || IsProcessing) return;
        Input = "";
        Messages.Add(new ChatMessage("user", text, DateTimeOffset.Now));
        // The session title is the first 60 characters of the question; a 75-character question is
        // stored cut to 60.
        _sessions.EnsureSession(_sessionId, "NeuralCore", text.Length > 60 ? text[..60] : text);
        _sessions.AddAction(_sessionId, "user", "message", text, null);

        IsProcessing = true;
        _cts = new CancellationTokenSource();
        try
        {
            // Task.Run keeps the core call off the UI thread; the await resumes on the calling
            // context, so the collection updates below stay where the command was invoked.
            var reply = await Task.Run(() => _core.SendAsync(text, _cts.Token));
            var agentName = AgentRegistry.Get(reply.Agent).Name + (reply.FromLocalEngine ? " · motor local" : "");
            Messages.Add(new ChatMessage("assistant", reply.Text, DateTimeOffset.Now, agentName));
            _sessions.AddAction(_sessionId, "assistant", "message", reply.Text, null);
            Actions.Clear();
            // Duplicate ids are removed before taking four, and ids unknown to the catalog are
            // skipped, so fewer than four buttons may appear.
            foreach (var id in reply.SuggestedRepairIds.Distinct().Take(4))
            {
                var repair = RepairCatalog.Find(id);
                if (repair is not null)
                    Actions.Add(new SuggestedAction(repair.Id, repair.Title, repair.Risk.ToString()));
            }
        }
        catch (OperationCanceledException) { Messages.Add(new ChatMessage("assistant", "Respuesta cancelada.", DateTimeOffset.Now)); }
        finally { IsProcessing = false; _cts.Dispose(); _cts = null; }
    }

    [RelayCommand]
    private async Task RunAction(SuggestedAction action)
    {
        // The procedure is looked up again by id; an id no longer in the catalog ends the action
        // silently.
        var p = RepairCatalog.Find(action.ProcedureId);
        if (p is null) return;
        // The dialog lists the procedure's risks plus its verification step; declining returns
        // before any approval is recorded.
        if (!_dialogs.Confirm(p.Title, p.Description + "\n\n" + p.Confirmation,
            p.Risks.Concat(new[] { "Comprobación: " + p.Verification }).ToArray(), p.Risk, p.RequiresAdmin)) return;
        _sessions.AddAction(_sessionId, "user", "approval", p.Id, true);

        // Las operaciones del propio proceso (abrir Configuración de Windows, informar) no necesitan el servicio privilegiado.
        if (p.Operations.All(o => o.RunsInUserContext))
        {
            // OpenSettings opens only URIs found in the catalog's allowed list, through the shell;
            // GuidanceOnly posts its text; any other kind is skipped.
            foreach (var op in p.Operations)
            {
                if (op.Kind == RepairOpKind.OpenSettings && op.Argument is { } uri && RepairCatalog.AllowedSettingsUris.Contains(uri))
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                else if (op.Kind == RepairOpKind.GuidanceOnly)
                    Messages.Add(new ChatMessage("assistant", op.Argument ?? "", DateTimeOffset.Now, "Neural Repair"));
            }
            // User-context procedures finish here without contacting the privileged service.
            return;
        }

        // Procedures that need a device or backup chosen are not run from the panel; the user is
        // routed to the repair view with the procedure id. Any parameter other than instanceId is
        // described as a backup.
        if (p.RequiredParameter is not null)
        {
            Messages.Add(new ChatMessage("assistant", $"«{p.Title}» necesita seleccionar un {(p.RequiredParameter == "instanceId" ? "dispositivo" : "respaldo")}. Ábrelo desde el Centro de reparación.", DateTimeOffset.Now, "Neural Repair"));
            Nav.Navigate(Route.Repair, p.Id);
            return;
        }
        // The message shown reflects only whether the service accepted the request, not the repair
        // outcome.
        var response = await _priv.SendAsync("repair.run", new JsonObject { ["procedureId"] = p.Id });
        Messages.Add(new ChatMessage("assistant", response.Success ? $"Reparación «{p.Title}» enviada al servicio IXDABEX. Te informaré del resultado verificado en Notificaciones e Historial." : "No se pudo ejecutar: " + response.Message, DateTimeOffset.Now, "Neural Pilot"));
    }
}
