/*
 * Window that shows a progress message as both its title-bar text and its body text.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace WineScore.App;

public partial class BusyDialog : FluentWindow
{
    public BusyDialog(string message = "Generuji sestavu…")
    {
        InitializeComponent();
        TitleBarElement.Title = message;
        MessageText.Text = message;
    }
}
