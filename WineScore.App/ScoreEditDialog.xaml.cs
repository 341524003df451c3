/*
 * Edits a score's points and note, formatting and parsing points with the current culture so the
 * shown value reads back the same; Points and Note are set only on a successful OK.
 */
using System.Globalization;
using System.Windows;
using FluentWindow = Wpf.Ui.Controls.FluentWindow;

namespace WineScore.App;

public partial class ScoreEditDialog : FluentWindow
{
    public decimal Points { get; private set; }
    public string? Note { get; private set; }

    public ScoreEditDialog(decimal points, string? note)
    {
        InitializeComponent();
        PointsBox.Text = points.ToString(CultureInfo.CurrentCulture);
        NoteBox.Text = note ?? string.Empty;
        // Selecting all the text lets typing replace the old points at once.
        Loaded += (_, _) => { PointsBox.Focus(); PointsBox.SelectAll(); };
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Unparseable input warns and keeps the dialog open with the previous values unchanged.
        if (!decimal.TryParse(PointsBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var pts))
        {
            MessageBox.Show("Zadejte platnou hodnotu bodů.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Points = pts;
        Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
        DialogResult = true;
    }
}
