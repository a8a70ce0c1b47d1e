/*
 * A WPF page control whose constructor loads its paired XAML layout through InitializeComponent.
 */
using System.Windows.Controls;

namespace IXDABEX.DriverAI.Desktop.Views.Pages;

public partial class BackupRestoreView : UserControl
{
    public BackupRestoreView() => InitializeComponent();
}
