using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Core.Settings;
using IXDABEX.DriverAI.Gaming;

namespace IXDABEX.DriverAI.Desktop.Services;

/// <summary>
/// Aplica cambios de ajustes: persiste y propaga. Activar las actualizaciones
/// silenciosas pide confirmación expresa; el modo Gaming puede revertirse al
/// plan de energía anterior.
/// </summary>
public sealed class SettingsService
{
    private readonly ISettingsStore store;
    private readonly AppState state;
    private readonly DialogService dialogs;
    private readonly PowerProfileManager power;
    private readonly IAuditLog audit;

    public SettingsService(ISettingsStore store, AppState state, DialogService dialogs,
                           PowerProfileManager power, IAuditLog audit)
    {
        this.store = store;
        this.state = state;
        this.dialogs = dialogs;
        this.power = power;
        this.audit = audit;
    }

    /// <summary>Carga los ajustes persistidos al estado de la aplicación.</summary>
    public void Load() => state.Settings = store.Load();

    /// <summary>Guarda los ajustes y refresca el estado.</summary>
    public void Save(AppSettings s)
    {
        store.Save(s);
        // Stores a clone, so later changes to the caller's object cannot alter the state without a
        // save.
        state.Settings = s.Clone();
    }

    /// <summary>Modifica y guarda una copia de los ajustes actuales.</summary>
    public void Update(Action<AppSettings> change)
    {
        // The change works on a copy. If it throws, nothing is saved and the state stays as it
        // was.
        var next = state.Settings.Clone();
        change(next);
        Save(next);
    }

    /// <summary>
    /// Activa o desactiva el opt-in de actualizaciones silenciosas; activarlo
    /// exige confirmación expresa con descripción completa (Acción = Permiso).
    /// Devuelve false si el usuario cancela.
    /// </summary>
    public bool SetSilentUpdate(bool enabled)
    {
        // Turning the option off needs no confirmation and is not audited. It returns false here
        // too, and the consent timestamp is left as it was.
        if (!enabled)
        {
            Update(s =>
            {
                s.SilentBackgroundUpdate = false;
                s.AutoUpdatesOptIn = false;
            });
            return false;
        }

        // First throws if no description has this key.
        var description = SettingDescriptions.All.First(x => x.Key == "SilentBackgroundUpdate");
        var accepted = dialogs.Confirm(description.Title, description.Scope, new[]
        {
            description.Risks,
            description.Permissions
        }, RiskLevel.Medium, true);
        if (accepted)
        {
            Update(s =>
            {
                s.SilentBackgroundUpdate = true;
                s.AutoUpdatesOptIn = true;
                s.SilentUpdateConsentAt = DateTimeOffset.Now;
            });
        }
        // Both granting and declining are audited.
        audit.WriteAsync(Environment.UserName, "consent.silent-update", "settings", accepted ? "granted" : "declined");
        return accepted;
    }

    /// <summary>
    /// Aplica el perfil de energía de Gaming o restaura el anterior, guarda el
    /// resultado en los ajustes y lo notifica.
    /// </summary>
    public async Task<(bool Ok, string Message)> SetGamingModeAsync(bool enabled)
    {
        (bool Ok, string Message) result;
        try
        {
            result = enabled
                ? await power.ApplyAsync(PowerProfile.Gaming)
                : await power.RestorePreviousAsync(default);
        }
        catch (Exception error) when (error is PlatformNotSupportedException or UnauthorizedAccessException or FileNotFoundException)
        {
            result = (false, error.Message);
        }

        // A failed enable leaves the settings untouched. Disabling always stores false, even when
        // the restore fails.
        if (result.Ok || !enabled)
        {
            Update(s => s.GamingMode = enabled && result.Ok);
        }
        state.Notifications.Post(result.Ok ? NotificationSeverity.Success : NotificationSeverity.Warning,
            "Modo Gaming", result.Message);
        return result;
    }
}
