/*
 * Asks for a single non-empty line of text. OnOk stores the trimmed text in InputText and closes
 * with DialogResult true.
 */
using System.Windows;

namespace WineScore.App;

public partial class InputDialog : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Stays empty unless OK passes validation, so callers should check ShowDialog first.
    /// </summary>
    public string InputText { get; private set; } = string.Empty;

    public InputDialog(string title, string prompt, string defaultText)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        // On load the default text is focused and fully selected, so typing replaces it.
        NameBox.Text = defaultText;
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    void OnOk(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            MessageBox.Show("Zadejte název.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        InputText = NameBox.Text.Trim();
        DialogResult = true;
    }
}
