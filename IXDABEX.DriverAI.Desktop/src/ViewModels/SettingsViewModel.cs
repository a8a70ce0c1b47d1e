/*
 * Backs the settings page. A working copy of the app settings is cloned from shared state and
 * edited through bound properties. Save then validates and persists it, stores any typed-in
 * secrets, and can restart the process when the language changes. Revert and each navigation to
 * the page reload the copy, which discards unsaved edits. Other commands delete the stored API
 * key, query the AI service for its model list, copy the local SQLite database to a chosen folder,
 * or wipe the database and secrets before shutting down.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Core.Settings;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.NeuralEngine;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>Ajustes: idioma, cuenta y licencia, notificaciones, privacidad y copia/borrado de datos.</summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    private readonly SettingsService _settings;
    private readonly AppState _state;
    private readonly SecretStore _secrets;
    private readonly DialogService _dialogs;
    private readonly OpenAiResponsesClient _ai;
    private readonly NavigationService _nav;

    /// <summary>
    /// Edit is a clone, so changes leave _state.Settings untouched until Save. Save relies on this
    /// to compare new values against the old ones.
    /// </summary>
    [ObservableProperty] private AppSettings _edit = new();
    /// <summary>
    /// The secret inputs are write-only. An empty or blank value means the stored secret stays as
    /// it is.
    /// </summary>
    [ObservableProperty] private string _apiKeyInput = "";
    [ObservableProperty] private string _backendTokenInput = "";
    [ObservableProperty] private string _modelsText = "";

    public SettingsViewModel(SettingsService settings, AppState state, SecretStore secrets, DialogService dialogs,
                             OpenAiResponsesClient ai, NavigationService nav)
    {
        _settings = settings; _state = state; _secrets = secrets; _dialogs = dialogs; _ai = ai; _nav = nav;
        Load();
    }

    public override string Title => "Ajustes";
    public override string Subtitle => "Cuenta y licencia, notificaciones, análisis y privacidad";

    [RelayCommand]
    private void Go(Route r) => _nav.Navigate(r, null);

    public IReadOnlyList<LanguageOption> Languages => Loc.Languages;
    /// <summary>
    /// HasApiKey is false when the secret store is unsupported. It is not raised automatically, so
    /// commands that change the key call OnPropertyChanged for it.
    /// </summary>
    public bool HasApiKey => _secrets.IsSupported && _secrets.Exists(AssistantConfigProvider.OpenAiKeyName);
    public string LanguageNote => "El idioma nuevo se aplica al reiniciar IXDABEX DRIVER.";

    private void Load() => Edit = _state.Settings.Clone();

    [RelayCommand]
    private void Save()
    {
        if (!string.IsNullOrWhiteSpace(Edit.BackendBaseUrl) &&
            (!Uri.TryCreate(Edit.BackendBaseUrl, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps))
        { _dialogs.Info("URL no válida", "El backend debe usar HTTPS."); return; }

        // Consent is asked only when the flag goes from off to on. Declining turns the flag back
        // off, but the rest of the save still proceeds.
        if (Edit.SendDiagnosticsToCloudConsent && !_state.Settings.SendDiagnosticsToCloudConsent &&
            !_dialogs.Confirm("Enviar diagnósticos a la nube",
                "El asistente podrá enviar resúmenes de diagnóstico al servicio de IA. Antes se eliminan nombres, rutas privadas, números de serie, correos, IP, MAC y tokens (Privacy Shield).",
                new[] { "Puedes retirar el consentimiento en cualquier momento.", "El diagnóstico local sigue disponible sin conexión." },
                RiskLevel.Medium))
            Edit.SendDiagnosticsToCloudConsent = false;

        // A requested silent update that is not yet effective is saved as false. Enabling it is
        // left to SetSilentUpdate instead of writing the flag directly.
        if (Edit.SilentBackgroundUpdate && !_state.Settings.SilentUpdateEffective)
        {
            Edit.SilentBackgroundUpdate = false;
            _settings.Save(Edit);
            _settings.SetSilentUpdate(true);
        }
        else _settings.Save(Edit);

        // This is computed before Load replaces Edit. It compares against Loc.Current, the
        // language the running process uses.
        var languageChanged = Edit.Language != Loc.Current;

        // When the store is unsupported, the typed key is neither saved nor cleared from the
        // field.
        if (!string.IsNullOrWhiteSpace(ApiKeyInput) && _secrets.IsSupported)
        {
            _secrets.Set(AssistantConfigProvider.OpenAiKeyName, ApiKeyInput.Trim());
            ApiKeyInput = "";
        }
        if (!string.IsNullOrWhiteSpace(BackendTokenInput) && _secrets.IsSupported)
        {
            _secrets.Set(AssistantConfigProvider.BackendTokenName, BackendTokenInput.Trim());
            BackendTokenInput = "";
        }

        // Reloads Edit from _state.Settings so the page shows the state after saving.
        Load();
        OnPropertyChanged(nameof(HasApiKey));
        _state.Notifications.Post(NotificationSeverity.Success, "Ajustes guardados", "La configuración se aplicó correctamente.");

        if (languageChanged && _dialogs.Confirm("Cambiar idioma", "IXDABEX DRIVER se reiniciará para mostrarse en el idioma elegido.",
                new[] { "Tus ajustes ya están guardados." }, RiskLevel.Medium))
        {
            // If the process path is unknown, the app just shuts down without relaunching. The new
            // instance receives "--no-intro".
            var path = Environment.ProcessPath;
            if (path is not null)
                Process.Start(new ProcessStartInfo(path, "--no-intro") { UseShellExecute = true });
            System.Windows.Application.Current.Shutdown();
        }
    }

    [RelayCommand]
    private void Revert() => Load();

    [RelayCommand]
    private void DeleteApiKey()
    {
        if (_secrets.IsSupported && _secrets.Exists(AssistantConfigProvider.OpenAiKeyName)) _secrets.Delete(AssistantConfigProvider.OpenAiKeyName);
        OnPropertyChanged(nameof(HasApiKey));
    }

    [RelayCommand]
    private async Task ListModels()
    {
        // Get yields null when no key is stored, which stops the request before any network call.
        var key = _secrets.Get(AssistantConfigProvider.OpenAiKeyName);
        if (key is null) { ModelsText = "Guarda primero una clave (solo para desarrollo; en producción se usa el backend IXDABEX)."; return; }
        try
        {
            // A trailing slash is trimmed first, so a base ending in "/v1/" becomes "/v1/models".
            // Only HTTP and URI format errors are caught here.
            var models = await _ai.ListModelsAsync(new Uri(Edit.OpenAiBaseUrl.TrimEnd('/') + "/models"), key);
            ModelsText = string.Join(", ", models);
        }
        catch (Exception ex) when (ex is HttpRequestException or UriFormatException) { ModelsText = "No se pudo obtener la lista: " + ex.Message; }
    }

    [RelayCommand]
    private void ExportData()
    {
        var dest = _dialogs.PickFolder();
        if (dest is null) return;
        // The name has minute precision. A second export to the same folder within that minute
        // hits the existing file and returns without any message.
        var file = Path.Combine(dest, $"ixdabex-datos-{DateTime.Now:yyyyMMdd-HHmm}.db");
        if (File.Exists(file)) return;
        // Pooled connections are released first. The copy is made with SQLite's backup, which
        // reads the commits still in the -wal file as well.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // The target has pooling off, so its file handle is released when the connection is
        // disposed.
        using (var source = IxdabexDatabase.ForFile(AppPaths.Database).Open())
        using (var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString()))
            source.BackupDatabase(target);
        _dialogs.Info("Exportar datos", "Base de datos local exportada a " + file + ". No incluye secretos (protegidos con DPAPI).");
    }

    [RelayCommand]
    private void DeleteData()
    {
        if (!_dialogs.Confirm("Eliminar datos locales", "Se eliminarán historial, escaneos, sesiones del asistente, ajustes y secretos de este usuario. Los respaldos de controladores del servicio NO se eliminan.",
            new[] { "La aplicación se cerrará." }, RiskLevel.High)) return;
        try
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // The secrets folder is deleted first, then the database and its -wal and -shm files.
            // If an IOException stops this part-way, the message is shown and the app stays open.
            if (Directory.Exists(AppPaths.Secrets)) Directory.Delete(AppPaths.Secrets, true);
            File.Delete(AppPaths.Database); File.Delete(AppPaths.Database + "-wal"); File.Delete(AppPaths.Database + "-shm");
        }
        catch (IOException ex) { _dialogs.Info("Eliminar datos", "Algunos archivos están en uso: " + ex.Message); return; }
        System.Windows.Application.Current.Shutdown();
    }

    public override void OnNavigatedTo(object? parameter) => Load();
}
