/*
 * A WPF page control whose constructor builds its XAML-defined visual tree via
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace IXDABEX.DriverAI.Desktop.Views.Pages;

public partial class HistoryView : UserControl
{
    public HistoryView() => InitializeComponent();
}
