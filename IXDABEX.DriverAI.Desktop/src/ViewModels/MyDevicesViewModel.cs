using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.Licensing;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>
/// "Mis dispositivos": lista los equipos ligados a la cuenta IXDABEX objetivo usando la API
/// oficial del backend (GET /api/v1/devices), con el token del backend guardado en el almacén seguro.
/// </summary>
public sealed partial class MyDevicesViewModel : PageViewModel
{
    private const string BackendTokenKey = "ixdabex-backend-token";
    private readonly AppState state;
    private readonly SecretStore secrets;

    public MyDevicesViewModel(AppState state, SecretStore secrets)
    {
        this.state = state;
        this.secrets = secrets;
        Devices = new ObservableCollection<AccountDevice>();
    }

    public override string Title => "Mis dispositivos";
    public override string Subtitle => "Multi-PC Manager · equipos vinculados a tu cuenta IXDABEX";

    public ObservableCollection<AccountDevice> Devices { get; }

    /// <summary>
    /// The range needs a device hash of at least 12 characters.
    /// </summary>
    public string ThisDevice =>
        "Este equipo · identificador anónimo " +
        LicenseService.DeviceHash()[..12] + "… · " +
        (state.License?.DisplayName ?? "IXDABEX DRIVER FREE");

    [RelayCommand]
    private async Task Refresh()
    {
        // Cleared first, so an early return or a failed request never leaves a previous refresh's
        // list on screen.
        Devices.Clear();
        // Only an absolute https address passes, so the bearer token is never sent in clear text.
        if (!Uri.TryCreate(state.Settings.BackendBaseUrl, UriKind.Absolute, out var baseUrl) ||
            baseUrl.Scheme != Uri.UriSchemeHttps)
        {
            StatusMessage = "Configura el backend IXDABEX Driver Cloud en Ajustes para ver tus equipos.";
            return;
        }

        var token = secrets.Get(BackendTokenKey);
        if (token is null)
        {
            StatusMessage = "Inicia sesión en tu cuenta IXDABEX (Cuenta y licencia) para ver tus equipos.";
            return;
        }

        try
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var devices = await http.GetFromJsonAsync<List<AccountDevice>>(
                new Uri(baseUrl.AbsoluteUri.TrimEnd('/') + "/api/v1/devices"), Json.Options);
            foreach (var d in devices ?? [])
                Devices.Add(d);
            StatusMessage = $"{Devices.Count} equipos vinculados.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            StatusMessage = $"No se pudo contactar con el backend: {ex.Message}";
        }
    }

    /// <summary>
    /// Runs through the command, so navigation does not wait for the list to load and no second
    /// refresh starts while one still runs.
    /// </summary>
    public override void OnNavigatedTo(object? parameter) { if (!RefreshCommand.IsRunning) RefreshCommand.Execute(null); }
}
