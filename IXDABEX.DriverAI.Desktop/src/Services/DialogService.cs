/*
 * Shows WPF modal windows for approvals, messages and file or folder choices, turning any cancel
 * into false or null. Async approval requests are sent to the UI dispatcher and end in the same
 * Confirm that the convenience overload calls, and custom dialogs are owned by the main window
 * when there is one.
 */
using System.Windows;
using Microsoft.Win32;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Desktop.Views;

namespace IXDABEX.DriverAI.Desktop.Services;

/// <summary>Diálogos modales reales: aprobación humana obligatoria y selección de archivos.</summary>
public sealed class DialogService : IUserApprovalGate
{
    /// <summary>
    /// InvokeAsync runs Confirm on the UI thread, so callers on background threads can await the
    /// user's answer.
    /// </summary>
    public Task<bool> RequestApprovalAsync(ApprovalRequest request, CancellationToken ct)
        => Application.Current.Dispatcher.InvokeAsync(() => Confirm(request)).Task;

    public bool Confirm(ApprovalRequest request)
    {
        var dlg = new ApprovalDialog(request);
        if (Application.Current.MainWindow != null) dlg.Owner = Application.Current.MainWindow;
        // ShowDialog returns a nullable bool, so a closed or cancelled dialog counts as refusal.
        return dlg.ShowDialog() == true;
    }

    /// <summary>
    /// A null effects list becomes an empty array before the request is built.
    /// </summary>
    public bool Confirm(string title, string description, IReadOnlyList<string>? effects = null,
                        RiskLevel risk = RiskLevel.Low, bool requiresAdmin = false)
        => Confirm(new ApprovalRequest(title, description, risk, effects ?? Array.Empty<string>(), requiresAdmin));

    public void Info(string title, string text)
    {
        var dlg = new InfoDialog(title, text);
        if (Application.Current.MainWindow != null) dlg.Owner = Application.Current.MainWindow;
        dlg.ShowDialog();
    }

    public string? PickOpenFile(string filter)
    {
        var dlg = new OpenFileDialog { Filter = filter, CheckFileExists = true };
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    public string? PickSaveFile(string filter, string defaultName)
    {
        // With OverwritePrompt off, picking an existing file returns its path without a warning.
        var dlg = new SaveFileDialog { Filter = filter, FileName = defaultName, OverwritePrompt = false };
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    public string? PickFolder()
    {
        var dlg = new OpenFolderDialog();
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }
}
