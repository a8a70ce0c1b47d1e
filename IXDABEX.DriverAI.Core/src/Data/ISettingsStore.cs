using IXDABEX.DriverAI.Core.Settings;

namespace IXDABEX.DriverAI.Core.Data;

/// <summary>
/// Preferencias de la aplicación (<see cref="AppSettings"/>).
/// <see cref="Changed"/> se emite cuando cambian.
/// </summary>
public interface ISettingsStore
{
    AppSettings Load();
    void Save(AppSettings settings);
    /// <summary>
    /// Handlers receive the new settings object and need not reload.
    /// </summary>
    event EventHandler<AppSettings>? Changed;
}
