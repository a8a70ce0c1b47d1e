using System.Collections.ObjectModel;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.NeuralEngine;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>
/// Página "Asistente IA": el panel conversacional completo con el registro
/// de los 8 agentes y el historial de sesiones guardadas.
/// </summary>
public sealed class AssistantPageViewModel : PageViewModel
{
    private readonly AiSessionRepository _sessions;

    public AssistantPageViewModel(AssistantPanelViewModel assistant, AiSessionRepository sessions)
    {
        _sessions = sessions;
        Assistant = assistant;
        Sessions = new ObservableCollection<string>();
    }

    public override string Title => "Asistente IA de IXDABEX Driver";
    public override string Subtitle => "Neural Core · 8 agentes especializados";

    public AssistantPanelViewModel Assistant { get; }
    public ObservableCollection<string> Sessions { get; }

    /// <summary>Registro de agentes.</summary>
    public IReadOnlyList<AgentDefinition> Agents => AgentRegistry.All;

    /// <summary>
    /// The list is cleared first so each visit shows the latest 30 saved sessions instead of
    /// appending duplicates; each entry shows the local time in short format and the title.
    /// </summary>
    public override void OnNavigatedTo(object? parameter)
    {
        Sessions.Clear();
        foreach (var (id, at, title) in _sessions.ListSessions(30))
            Sessions.Add($"{at.LocalDateTime:g} · {title}");
    }
}
