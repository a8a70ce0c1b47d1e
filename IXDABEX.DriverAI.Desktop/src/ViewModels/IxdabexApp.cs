using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>
/// Un programa que se instala desde el catálogo «Más de IXDABEX».
/// </summary>
public sealed partial class IxdabexApp(
    string slug, string name, string tagline, string category, string priceLabel,
    string image, string url, string? download, string? sha256 = null) : ObservableObject
{
    /// <summary>
    /// Catalog fields are fixed at construction. Only the install state further down changes and
    /// raises notifications.
    /// </summary>
    public string Slug { get; } = slug;
    public string Name { get; } = name;
    public string Tagline { get; } = tagline;
    public string Category { get; } = category;
    public string PriceLabel { get; } = priceLabel;
    public string Image { get; } = image;

    /// <summary>Página web del programa, a la que se va si el programa aún no se ha publicado.</summary>
    public string Url { get; } = url;

    /// <summary>URL del instalador; <c>null</c> mientras no esté publicado.</summary>
    public string? Download { get; } = download;

    /// <summary>Huella SHA-256 del instalador.</summary>
    public string? Sha256 { get; } = sha256;

    /// <summary>Inicial que se muestra sobre la tarjeta.</summary>
    public string Initial => Name.Replace("IXDABEX", "", StringComparison.OrdinalIgnoreCase)
        .Trim(' ', '-').FirstOrDefault() is var c && c != default ? c.ToString().ToUpperInvariant() : "U";

    /// <summary>Etiqueta del botón de instalar/reinstalar (la consume la plantilla XAML).</summary>
    public string ButtonText => !Installed ? (Download is not null ? "Instalar" : "Ver en jalvitix.com") : "Reinstalar";

    /// <summary>Lo ha descargado y ejecutado el instalador en este PC.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ButtonText))]
    private bool _installed;

    /// <summary>
    /// These notify only for themselves. ButtonText depends only on Installed and Download, so
    /// progress updates never change the button label.
    /// </summary>
    [ObservableProperty] private bool _isWorking;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string? _status;
}
