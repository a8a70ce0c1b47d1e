namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>One detected problem in the IA Cockpit, with its origin, what it affects and the action to resolve it.</summary>
public sealed record IssueRow(string IconKey, int Count, string Title, string Detail, string ActionText, string? Badge, Func<Task> Run)
{
    /// <summary>
    /// A zero or negative Count means no issue and uses the Ok brush.
    /// </summary>
    public bool HasIssue => Count > 0;
    public string CountText => Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
    public System.Windows.Media.Brush Brush => Count > 0 ? DashboardViewModel.Res("Ixdabex.Warn") : DashboardViewModel.Res("Ixdabex.Ok");
}

/// <summary>Traffic-light health line shown on the dashboard.</summary>
public sealed record HealthLine(string Text, bool? Ok)
{
    /// <summary>
    /// A null Ok means the state is unknown and gets its own brush.
    /// </summary>
    public System.Windows.Media.Brush Brush => Ok switch { true => DashboardViewModel.Res("Ixdabex.Ok"), false => DashboardViewModel.Res("Ixdabex.Warn"), _ => DashboardViewModel.Res("Ixdabex.Unknown") };
}

/// <summary>One pending component update for the dashboard health card.</summary>
public sealed record UpdateLine(string Name, string Installed, string Candidate, string Source);
