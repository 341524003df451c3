using System.Windows;
using System.Windows.Threading;

namespace WineScore.App;

/// <summary>
/// Shows the general message „operaci nelze dokončit" for an exception that nothing else caught on
/// the UI thread (an async handler's among them), instead of letting it close the program.
/// </summary>
public static class GlobalExceptionHandler
{
    public static void Register(Application application) =>
        application.DispatcherUnhandledException += OnDispatcherUnhandledException;

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // The innermost message names the cause, such as a UNIQUE constraint that a save broke.
        MessageBox.Show(
            "Operaci nelze dokončit.\n\n(" + e.Exception.GetBaseException().Message + ")",
            "WineScore",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        e.Handled = true;
    }
}
