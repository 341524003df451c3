using System.Printing;

namespace WineScore.App;

/// <summary>
/// Lists the installed printers and reads a printer's default media size through System.Printing.
/// </summary>
public static class LabelPrinterService
{
    /// <summary>
    /// Local and connected print queues by full name; none when the print system cannot be reached.
    /// </summary>
    public static IReadOnlyList<string> GetInstalledPrinterNames()
    {
        try
        {
            using var server = new LocalPrintServer();
            return server.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections])
                .Select(q => q.FullName)
                .ToList();
        }
        catch (PrintSystemException)
        {
            return [];
        }
    }

    /// <summary>
    /// The media size of the printer's default print ticket in millimetres; a side the driver does
    /// not report, or a printer that cannot be opened, gives null.
    /// </summary>
    public static (float? WidthMm, float? HeightMm) TryGetMediaSize(string printerName)
    {
        try
        {
            using var server = new LocalPrintServer();
            var size = server.GetPrintQueue(printerName).DefaultPrintTicket.PageMediaSize;
            // PageMediaSize is in device-independent units of 1/96 inch.
            static float? ToMm(double? units) => units is > 0 ? (float)(units.Value * 25.4 / 96) : null;
            return (ToMm(size?.Width), ToMm(size?.Height));
        }
        catch (PrintSystemException)
        {
            return (null, null);
        }
    }
}
