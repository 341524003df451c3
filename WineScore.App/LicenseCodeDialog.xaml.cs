/*
 * Collects a license code: the text box gets focus when the window loads, and OK accepts only
 * non-blank input, which it stores trimmed in LicenseCode before closing with DialogResult true.
 */
using System.Windows;

namespace WineScore.App;

public partial class LicenseCodeDialog : Wpf.Ui.Controls.FluentWindow
{
    public string LicenseCode { get; private set; } = string.Empty;

    public LicenseCodeDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => CodeBox.Focus();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(CodeBox.Text))
        {
            MessageBox.Show("Vložte licenční kód.", "WineScore", MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        LicenseCode = CodeBox.Text.Trim();
        DialogResult = true;
    }
}
