using System.IO;
using System.Windows;

namespace WineScore.App.Services;

/// <summary>
/// Obal kolem exportních metod (CSV/PDF/XLSX): `StreamWriter`/`XLWorkbook.SaveAs`/`GeneratePdf`
/// hodí výjimku, když je cíl otevřený jinde nebo k němu chybí oprávnění — bez obalu by ji
/// zachytil `GlobalExceptionHandler` a zobrazil obecnou chybu „operaci nelze dokončit" místo
/// srozumitelné hlášky „zavřete soubor a zkuste to znovu".
/// </summary>
public static class ExportGuard
{
    /// <returns>true, pokud export doběhl bez chyby</returns>
    public static bool TryRun(Window owner, Action export)
    {
        // Only IOException and UnauthorizedAccessException are caught here. Any other exception
        // passes on to the caller unchanged.
        try
        {
            export();
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // The exception message is appended so the exact cause, such as a locked file or
            // denied access, still reaches the user.
            MessageBox.Show(
                owner,
                "Soubor se nepodařilo uložit - je pravděpodobně otevřený v jiném programu (např. Excel nebo prohlížeč PDF), nebo k němu chybí oprávnění k zápisu.\n\nZavřete soubor a zkuste to znovu, případně zvolte jiné umístění.\n\n(" + ex.Message + ")",
                "WineScore",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // False tells the caller the file was not written, so it should skip any follow-up
            // like opening the file.
            return false;
        }
    }
}
