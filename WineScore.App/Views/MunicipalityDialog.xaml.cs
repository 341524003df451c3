/*
 * Edits a municipality in a modal window. The constructor fills the text boxes from the given
 * entity or a new one, and OK writes trimmed values back into that same object and closes with a
 * true result.
 */
using System.Windows;
using Wpf.Ui.Controls;
using WineScore.Data.Entities;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace WineScore.App.Views;

public partial class MunicipalityDialog : FluentWindow
{
    /// <summary>The edited entity.</summary>
    public Municipality Result { get; }

    public MunicipalityDialog(Municipality? existing)
    {
        InitializeComponent();
        // When an entity is passed in, Result is that same object, so confirming mutates the
        // caller's instance in place.
        Result = existing ?? new Municipality();
        Title = existing is null ? "Nová obec" : "Upravit obec";

        NameBox.Text = Result.Name;
        PostalCodeBox.Text = Result.PostalCode ?? string.Empty;

        Loaded += (_, _) => NameBox.Focus();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Whitespace-only names are rejected, and the dialog stays open.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            MessageBox.Show("Vyplňte název obce.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Result.Name = NameBox.Text.Trim();
        // A blank postal code is stored as null rather than as an empty string.
        Result.PostalCode = string.IsNullOrWhiteSpace(PostalCodeBox.Text) ? null : PostalCodeBox.Text.Trim();

        DialogResult = true;
    }
}
