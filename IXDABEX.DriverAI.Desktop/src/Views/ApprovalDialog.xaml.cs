/*
 * Modal confirmation window for an ApprovalRequest. It shows the title, description, a Spanish
 * risk label with a coloured badge, an admin badge and the list of effects. Confirm sets
 * DialogResult to true and cancel sets it to false.
 */
using System.Windows;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Desktop.Views;

public partial class ApprovalDialog : Window
{
    public ApprovalDialog(ApprovalRequest request)
    {
        InitializeComponent();
        TitleText.Text = request.Title;
        DescriptionText.Text = request.Description;
        // Any RiskLevel value outside the five named ones is shown as "desconocido".
        RiskText.Text = "Riesgo: " + request.Risk switch
        {
            RiskLevel.None => "ninguno",
            RiskLevel.Low => "bajo",
            RiskLevel.Medium => "medio",
            RiskLevel.High => "alto",
            RiskLevel.Critical => "crítico",
            _ => "desconocido"
        };
        // None and Low map to the Security brush, Medium to Optimize, and everything else,
        // including High, Critical and unknown values, to Error.
        RiskBadge.Background = (System.Windows.Media.Brush)FindResource(
            request.Risk is RiskLevel.None or RiskLevel.Low ? "Ixdabex.Security"
            : request.Risk == RiskLevel.Medium ? "Ixdabex.Optimize" : "Ixdabex.Error");
        AdminBadge.Visibility = request.RequiresAdmin ? Visibility.Visible : Visibility.Collapsed;
        EffectsList.ItemsSource = request.Effects;
        // The effects header is hidden when the list is empty, leaving no empty heading.
        if (request.Effects.Count == 0) EffectsHeader.Visibility = Visibility.Collapsed;
        // This relies on RiskLevel ordering. For High and above, the button gets explicit wording
        // and is not the default button, so Enter does not confirm; lower risks make it the
        // default.
        if (request.Risk >= RiskLevel.High)
            ConfirmButton.Content = "Entiendo el riesgo, continuar";
        else ConfirmButton.IsDefault = true;
    }

    private void OnConfirm(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
