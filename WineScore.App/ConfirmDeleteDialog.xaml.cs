/*
 * Confirmation dialog whose action button is enabled only while the checkbox is checked; pressing
 * it sets DialogResult to true, which closes the window.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace WineScore.App;

public partial class ConfirmDeleteDialog : FluentWindow
{
    public ConfirmDeleteDialog(string message, string checkboxLabel = "Určitě chci smazat výstavu",
        string confirmButtonLabel = "Smazat")
    {
        InitializeComponent();
        MessageText.Text = message;
        ConfirmCheckBox.Content = checkboxLabel;
        DeleteButton.Content = confirmButtonLabel;
    }

    private void OnConfirmChanged(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so an indeterminate state counts as unchecked.
        DeleteButton.IsEnabled = ConfirmCheckBox.IsChecked == true;
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
