/*
 * Modal message window that shows a title and body text; closing it sets DialogResult to true.
 */
using System.Windows;

namespace IXDABEX.DriverAI.Desktop.Views;

public partial class InfoDialog : Window
{
    public InfoDialog(string title, string text)
    {
        InitializeComponent();
        TitleText.Text = title;
        BodyText.Text = text;
    }

    private void OnClose(object sender, RoutedEventArgs e) => DialogResult = true;
}
