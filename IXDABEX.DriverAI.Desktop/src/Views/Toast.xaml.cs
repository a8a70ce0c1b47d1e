using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Core.Notifications;

namespace IXDABEX.DriverAI.Desktop.Views;

/// <summary>Aviso breve en la esquina de la ventana: muestra una notificación unos segundos y se oculta.</summary>
public partial class Toast : UserControl
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(4) };

    public Toast()
    {
        InitializeComponent();
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            Visibility = Visibility.Collapsed;
        };
    }

    /// <summary>Shows the item; a newer one replaces the current one and restarts the 4 s timer.</summary>
    public void Show(NotificationItem item)
    {
        TitleText.Text = item.Title;
        MessageText.Text = item.Message;
        SeverityBar.Background = (Brush)FindResource(item.Severity switch
        {
            NotificationSeverity.Success => "Ixdabex.Ok",
            NotificationSeverity.Warning => "Ixdabex.Warn",
            NotificationSeverity.Error => "Ixdabex.Error",
            NotificationSeverity.Security => "Ixdabex.Security",
            _ => "Ixdabex.Accent",
        });
        Visibility = Visibility.Visible;
        _timer.Stop();
        _timer.Start();
    }
}
