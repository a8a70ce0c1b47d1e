/*
 * Code-behind for the AI optimization page; it only loads the XAML.
 */
using System.Windows.Controls;

namespace IXDABEX.DriverAI.Desktop.Views.Pages;

public partial class AiOptimizationView : UserControl
{
    public AiOptimizationView() => InitializeComponent();
}
