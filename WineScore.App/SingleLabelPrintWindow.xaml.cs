/*
 * Previews one sample's competition-number label and prints it, either on an A4 page placed by top
 * and left offsets or on a chosen label printer whose label size comes from a preset, the text
 * boxes or the printer driver. Every settings change, once Loaded clears _initializing, goes
 * through RegeneratePreviewAsync: it builds a QuestPDF document for the active mode, renders its
 * first page, shrinks the font while layout fails in label mode, saves the settings through the
 * supplied callback and keeps the bitmap in _pageImage. OnPrint reads only _pageImage, so it
 * prints the last preview that rendered; in label mode it rotates that image a quarter turn and
 * sizes the page to the label width.
 */
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps;
using QuestPDF.Drawing.Exceptions;
using QuestPDF.Fluent;
using WineScore.App.Services;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace WineScore.App;

public partial class SingleLabelPrintWindow : FluentWindow
{
    /// <summary>
    /// Order matters: index 0 is the fallback when the saved name matches no preset and when the
    /// combo has no selection. Both sizes null (not custom) means the size is asked of the printer
    /// driver; a width with null height takes its length from the height box; IsCustom reads both
    /// sizes from the text boxes.
    /// </summary>
    private static readonly LabelSizePreset[] LabelSizePresets =
    [
        new("DK-11208 (38 × 90 mm)", 38f, 90f),
        new("Automaticky (z ovladače tiskárny)", null, null),
        new("DK-1201 (29 × 90 mm)", 29f, 90f),
        new("DK-1209 (29 × 62 mm)", 29f, 62f),
        new("DK-1202 (62 × 100 mm)", 62f, 100f),
        new("DK-1240 (51 × 101 mm)", 51f, 101f),
        new("DK-1241 (102 × 152 mm)", 102f, 152f),
        new("DK-1247 (103 × 164 mm)", 103f, 164f),
        new("DK-2210 / DK-2211 (29 mm, nekonečná páska)", 29f, null),
        new("DK-2225 (38 mm, nekonečná páska)", 38f, null),
        new("DK-2223 (50 mm, nekonečná páska)", 50f, null),
        new("DK-2205 / DK-2113 / DK-2212 / DK-2251 (62 mm, nekonečná páska)", 62f, null),
        new("Vlastní rozměr", null, null, IsCustom: true),
    ];

    /// <summary>
    /// ToString returns Name because the combo box holds the record instances themselves and
    /// displays their string form.
    /// </summary>
    private sealed record LabelSizePreset(string Name, float? WidthMm, float? HeightMm, bool IsCustom = false)
    {
        public override string ToString() => Name;
    }

    private readonly string _competitionNumber;
    private readonly Func<SingleLabelSettings, Task> _saveSettings;
    /// <summary>
    /// True until Loaded, so change events raised while the constructor fills the controls neither
    /// render a preview nor save settings.
    /// </summary>
    private bool _initializing = true;
    /// <summary>
    /// Last successfully rendered, frozen preview; while it is null OnPrint does nothing.
    /// </summary>
    private BitmapImage? _pageImage;
    /// <summary>
    /// Set by each label-printer build and read by OnPrint to size the printed page.
    /// </summary>
    private float? _labelWidthMm;

    public SingleLabelPrintWindow(
        string competitionNumber,
        SingleLabelSettings initial,
        Func<SingleLabelSettings, Task> saveSettings)
    {
        InitializeComponent();
        _competitionNumber = competitionNumber;
        _saveSettings = saveSettings;
        CompetitionNumberText.Text = "Vzorek č. " + competitionNumber;
        // "0.#" keeps at most one decimal, e.g. 12.0 shows as "12" and 4.5 as "4.5".
        OffsetTopBox.Text = initial.OffsetTopMm.ToString("0.#");
        OffsetLeftBox.Text = initial.OffsetLeftMm.ToString("0.#");
        FontSizeBox.Text = initial.FontSize.ToString();
        // The 20 mm and 38 mm defaults match the fallbacks DetectLabelSize uses when a box does
        // not parse.
        LabelHeightBox.Text = initial.LabelPrinterHeightMm?.ToString("0.#") ?? "20";
        LabelWidthBox.Text = initial.LabelPrinterWidthMm?.ToString("0.#") ?? "38";
        foreach (var preset in LabelSizePresets)
            LabelSizeCombo.Items.Add(preset);
        // Presets are matched by display name; an unknown or null saved name selects the first
        // preset.
        LabelSizeCombo.SelectedItem = LabelSizePresets.FirstOrDefault(p => p.Name == initial.LabelPrinterSizePresetName)
            ?? LabelSizePresets[0];
        var printers = LabelPrinterService.GetInstalledPrinterNames();
        foreach (var printer in printers)
            PrinterCombo.Items.Add(printer);
        // The saved printer is restored only if it is still listed; otherwise the first printer is
        // chosen, and with none the combo stays empty and label mode asks the user to pick a
        // printer.
        if (initial.LabelPrinterName != null && printers.Contains(initial.LabelPrinterName))
            PrinterCombo.SelectedItem = initial.LabelPrinterName;
        else if (printers.Count > 0)
            PrinterCombo.SelectedIndex = 0;
        UseLabelPrinterCheckBox.IsChecked = initial.UseLabelPrinter;
        // Replaces the saved font size with an estimate for the detected label before Loaded, so
        // the first preview already uses it.
        if (initial.UseLabelPrinter && PrinterCombo.SelectedItem is string selectedPrinter)
            SeedEstimatedFontSize(selectedPrinter);
        Loaded += async (_, _) =>
        {
            _initializing = false;
            await RegeneratePreviewAsync();
        };
    }

    private async void OnSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_initializing)
            return;
        await RegeneratePreviewAsync();
    }

    /// <summary>
    /// Enter applies a typed value at once; the key event args are passed through as the routed
    /// args.
    /// </summary>
    private void OnEnterTriggersSettingChanged(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
            OnSettingChanged(sender, e);
    }

    /// <summary>
    /// Same as above but through the label handler, which also re-estimates the font size from the
    /// label size boxes.
    /// </summary>
    private void OnEnterTriggersLabelSettingChanged(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
            OnUseLabelPrinterOrPrinterChanged(sender, e);
    }

    /// <summary>
    /// Re-estimating here means switching mode, printer or preset in label mode discards a manually
    /// typed font size.
    /// </summary>
    private async void OnUseLabelPrinterOrPrinterChanged(object sender, RoutedEventArgs e)
    {
        if (_initializing)
            return;
        if (UseLabelPrinterCheckBox.IsChecked == true && PrinterCombo.SelectedItem is string printerName)
            SeedEstimatedFontSize(printerName);
        await RegeneratePreviewAsync();
    }

    private void SeedEstimatedFontSize(string printerName)
    {
        var (widthMm, heightMm, _) = DetectLabelSize(printerName);
        var estimatedFontSize = EstimateFittingFontSize(_competitionNumber, widthMm, heightMm);
        FontSizeBox.Text = estimatedFontSize.ToString();
    }

    /// <summary>
    /// Converts millimetres to points (72 per 25.4 mm), lets the font take 85 % of the inner height
    /// and assumes each character is 0.62 of the font size wide. Example: "123" on 38 × 90 mm gives
    /// an inner width of 34 mm = 96.4 pt / 1.86 = 51.8 and an inner height of 86 mm = 243.8 pt ×
    /// 0.85 = 207.2, so the result is 51. Empty text uses only the height fit; the result is
    /// clamped to 8–200.
    /// </summary>
    private static int EstimateFittingFontSize(string text, float widthMm, float heightMm, float marginMm = 2f)
    {
        var innerHeightPoints = (heightMm - 2 * marginMm) * 72.0 / 25.4;
        var innerWidthPoints = (widthMm - 2 * marginMm) * 72.0 / 25.4;
        var heightFit = innerHeightPoints * 0.85;
        var widthFit = text.Length > 0 ? innerWidthPoints / (text.Length * 0.62) : heightFit;
        return Math.Clamp((int)Math.Floor(Math.Min(heightFit, widthFit)), 8, 200);
    }

    private async Task RegeneratePreviewAsync()
    {
        UpdateModeVisibility();
        // Each builder validates the input and shows its own message; a null document means
        // validation failed, so nothing is rendered or saved.
        var (document, settingsToSave) = UseLabelPrinterCheckBox.IsChecked == true
            ? BuildLabelPrinterDocument()
            : BuildOffsetDocument();
        if (document == null)
            return;
        var imageBytes = await TryRenderAsync(document);
        // In label mode a layout failure retries at 85 % of the size, never below 8, e.g. 40 → 34
        // → 28 → 23, writing each size into the box so the display and the saved settings agree.
        // Offset mode gets no retry.
        while (imageBytes == null
            && UseLabelPrinterCheckBox.IsChecked == true
            && int.TryParse(FontSizeBox.Text, out var currentFontSize)
            && currentFontSize > 8)
        {
            FontSizeBox.Text = Math.Max(8, (int)(currentFontSize * 0.85)).ToString();
            (document, settingsToSave) = BuildLabelPrinterDocument();
            if (document == null)
                return;
            imageBytes = await TryRenderAsync(document);
        }
        if (imageBytes == null)
        {
            MessageBox.Show(
                "Text se na štítek nevejde ani při nejmenší velikosti písma. Zkuste kratší text nebo jinou tiskárnu.",
                "WineScore",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        // Saving happens only after a successful render, so sizes that cannot be laid out are
        // never stored; settingsToSave is non-null whenever a document was built.
        await _saveSettings(settingsToSave!);
        var bitmap = new BitmapImage();
        using (var stream = new System.IO.MemoryStream(imageBytes))
        {
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the bitmap stays valid after the
            // using block disposes the stream.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
        }
        bitmap.Freeze();
        _pageImage = bitmap;
        PreviewImage.Source = bitmap;
    }

    private void UpdateModeVisibility()
    {
        var useLabelPrinter = UseLabelPrinterCheckBox.IsChecked == true;
        OffsetTopPanel.Visibility = useLabelPrinter ? Visibility.Collapsed : Visibility.Visible;
        OffsetLeftPanel.Visibility = useLabelPrinter ? Visibility.Collapsed : Visibility.Visible;
        PrinterCombo.IsEnabled = useLabelPrinter;
        LabelSizePanel.Visibility = useLabelPrinter ? Visibility.Visible : Visibility.Collapsed;
        LabelWidthPanel.Visibility = useLabelPrinter && SelectedLabelSizePreset().IsCustom
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private LabelSizePreset SelectedLabelSizePreset() =>
        LabelSizeCombo.SelectedItem as LabelSizePreset ?? LabelSizePresets[0];

    /// <summary>
    /// Rendering runs on a thread-pool thread to keep the window responsive, and only the first
    /// page is kept. A DocumentLayoutException (content does not fit) becomes null, which the
    /// caller treats as "too large"; any other exception propagates.
    /// </summary>
    private static async Task<byte[]?> TryRenderAsync(QuestPDF.Fluent.Document document)
    {
        try
        {
            return await Task.Run(() => document.GenerateImages(QuestPDF.Infrastructure.ImageGenerationSettings.Default).First());
        }
        catch (DocumentLayoutException)
        {
            return null;
        }
    }

    /// <summary>
    /// A4 portrait mode; offsets must be non-negative numbers. The saved settings clear the label
    /// height, width and preset but keep the selected printer name.
    /// </summary>
    private (QuestPDF.Fluent.Document? Document, SingleLabelSettings? SettingsToSave) BuildOffsetDocument()
    {
        DetectedSizeText.Visibility = Visibility.Visible;
        DetectedSizeText.Text = "Stránka: A4 na výšku (210 × 297 mm)";
        LabelHeightPanel.Visibility = Visibility.Collapsed;
        if (!TryReadFontSize(out var fontSize))
            return (null, null);
        if (!float.TryParse(OffsetTopBox.Text, out var offsetTopMm) || offsetTopMm < 0)
        {
            MessageBox.Show("Zadejte platný odstup shora (mm).", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return (null, null);
        }
        if (!float.TryParse(OffsetLeftBox.Text, out var offsetLeftMm) || offsetLeftMm < 0)
        {
            MessageBox.Show("Zadejte platný odstup zleva (mm).", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return (null, null);
        }
        var document = SingleLabelExporter.BuildPdfDocument(_competitionNumber, offsetTopMm, offsetLeftMm, fontSize);
        var settingsToSave = new SingleLabelSettings(
            offsetTopMm, offsetLeftMm, fontSize, false, PrinterCombo.SelectedItem as string,
            null, null, null);
        return (document, settingsToSave);
    }

    /// <summary>
    /// Checks run in this order: font size, printer, custom width, then height when the detected
    /// flag is false. The custom width is checked here only to show a message; the width actually
    /// used is read again by DetectLabelSize.
    /// </summary>
    private (QuestPDF.Fluent.Document? Document, SingleLabelSettings? SettingsToSave) BuildLabelPrinterDocument()
    {
        if (!TryReadFontSize(out var fontSize))
            return (null, null);
        if (PrinterCombo.SelectedItem is not string printerName)
        {
            MessageBox.Show("Vyberte tiskárnu.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return (null, null);
        }
        var selectedPreset = SelectedLabelSizePreset();
        if (selectedPreset.IsCustom)
        {
            if (!float.TryParse(LabelWidthBox.Text, out var customWidthMm) || customWidthMm <= 0)
            {
                MessageBox.Show("Zadejte platnou šířku štítku (mm).", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
                DetectedSizeText.Visibility = Visibility.Collapsed;
                return (null, null);
            }
        }
        var (widthMm, heightMm, isInfiniteTape) = DetectLabelSize(printerName);
        // When the flag is false, the height box overrides the detected height and must be
        // positive; when true, the detected height is used and the box is hidden.
        if (!isInfiniteTape)
        {
            if (!float.TryParse(LabelHeightBox.Text, out heightMm) || heightMm <= 0)
            {
                MessageBox.Show("Zadejte platnou délku štítku (mm).", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
                DetectedSizeText.Visibility = Visibility.Collapsed;
                return (null, null);
            }
        }
        LabelHeightPanel.Visibility = isInfiniteTape ? Visibility.Collapsed : Visibility.Visible;
        DetectedSizeText.Visibility = Visibility.Visible;
        var selectedSource = selectedPreset.IsCustom
            ? "zadán ručně"
            : (selectedPreset.WidthMm is > 0 ? selectedPreset.Name : "z ovladače tiskárny");
        DetectedSizeText.Text = $"Rozměr štítku: {widthMm:0.#}×{heightMm:0.#} mm ({selectedSource})";
        // Offsets are hidden in this mode, so unparsable values are stored as 0 instead of being
        // rejected.
        var offsetTopMm = float.TryParse(OffsetTopBox.Text, out var parsedOffsetTop) ? parsedOffsetTop : 0f;
        var offsetLeftMm = float.TryParse(OffsetLeftBox.Text, out var parsedOffsetLeft) ? parsedOffsetLeft : 0f;
        // Height is stored only when it came from the box, and width only for the custom preset;
        // other presets are restored by name.
        var settingsToSave = new SingleLabelSettings(
            offsetTopMm, offsetLeftMm, fontSize, true, printerName,
            isInfiniteTape ? null : heightMm,
            selectedPreset.IsCustom ? widthMm : null,
            selectedPreset.Name);
        _labelWidthMm = widthMm;
        var document = SingleLabelExporter.BuildDocumentForLabelPrinter(_competitionNumber, heightMm, widthMm, fontSize);
        return (document, settingsToSave);
    }

    /// <summary>
    /// Precedence: the custom preset reads both boxes (defaults 38 × 20, flag false); a preset with
    /// both sizes returns them with the flag true; a width-only preset takes the height box
    /// (default 20). Otherwise the driver is asked, with 62 mm when no width is reported and the
    /// flag true only for a driver height in (0, 300] mm; e.g. a reported 500 mm height falls back
    /// to the height box.
    /// </summary>
    private (float WidthMm, float HeightMm, bool IsInfiniteTape) DetectLabelSize(string printerName)
    {
        var selectedPreset = SelectedLabelSizePreset();
        if (selectedPreset.IsCustom)
        {
            var customWidthMm = float.TryParse(LabelWidthBox.Text, out var cw) && cw > 0 ? cw : 38f;
            var customHeightMm = float.TryParse(LabelHeightBox.Text, out var ch) && ch > 0 ? ch : 20f;
            return (customWidthMm, customHeightMm, false);
        }
        if (selectedPreset.WidthMm is > 0 && selectedPreset.HeightMm is > 0)
            return (selectedPreset.WidthMm.Value, selectedPreset.HeightMm.Value, true);
        if (selectedPreset.WidthMm is > 0)
        {
            var fixedMediaHeight = float.TryParse(LabelHeightBox.Text, out var hb) && hb > 0 ? hb : 20f;
            return (selectedPreset.WidthMm.Value, fixedMediaHeight, false);
        }
        var (mediaWidth, mediaHeight) = LabelPrinterService.TryGetMediaSize(printerName);
        var widthMm = mediaWidth is > 0 ? mediaWidth.Value : 62f;
        var isInfiniteTape = mediaHeight is > 0 and <= 300;
        var heightMm = isInfiniteTape
            ? mediaHeight!.Value
            : (float.TryParse(LabelHeightBox.Text, out var heightBox) && heightBox > 0 ? heightBox : 20f);
        return (widthMm, heightMm, isInfiniteTape);
    }

    /// <summary>
    /// A RotateTransform of 90 turns the preview a quarter turn clockwise for label output;
    /// freezing makes the result immutable.
    /// </summary>
    private BitmapSource? BuildRotatedPrintImage()
    {
        if (_pageImage == null)
            return null;
        var rotated = new TransformedBitmap(_pageImage, new RotateTransform(90));
        rotated.Freeze();
        return rotated;
    }

    /// <summary>
    /// The 8–200 range matches the clamp in EstimateFittingFontSize; on failure fontSize is set to
    /// 0.
    /// </summary>
    private bool TryReadFontSize(out int fontSize)
    {
        if (!int.TryParse(FontSizeBox.Text, out fontSize) || fontSize is < 8 or > 200)
        {
            MessageBox.Show("Zadejte velikost písma mezi 8 a 200.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Warning);
            fontSize = 0;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Label mode prints straight to the chosen queue with its default ticket and shows no dialog;
    /// the other mode shows the system print dialog. Width is in 1/96-inch units: a 38 mm label
    /// gives 38 × 96 / 25.4 ≈ 143.6.
    /// </summary>
    private void OnPrint(object sender, RoutedEventArgs e)
    {
        if (_pageImage == null)
            return;
        PrintDialog dialog;
        PrintTicket? selectedLabelTicket = null;
        double printWidth;
        if (UseLabelPrinterCheckBox.IsChecked == true && PrinterCombo.SelectedItem is string selectedPrinterName)
        {
            try
            {
                // Opening the queue can throw for an unknown or unreachable printer; any exception
                // is shown and printing is abandoned.
                var queue = new LocalPrintServer().GetPrintQueue(selectedPrinterName);
                selectedLabelTicket = queue.DefaultPrintTicket;
                dialog = new PrintDialog { PrintQueue = queue, PrintTicket = selectedLabelTicket };
                printWidth = _labelWidthMm is > 0
                    ? (_labelWidthMm.Value * 96 / 25.4)
                    : dialog.PrintableAreaWidth;
            }
            catch (Exception exception)
            {
                MessageBox.Show($"Tiskárnu \"{selectedPrinterName}\" se nepodařilo otevřít: {exception.Message}", "WineScore", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }
        else
        {
            dialog = new PrintDialog();
            if (dialog.ShowDialog() != true)
                return;
            printWidth = dialog.PrintableAreaWidth;
            if (dialog.PrintTicket != null && dialog.PrintQueue != null)
            {
                // Portrait is set before asking for capabilities so the imageable width matches
                // the portrait page; if none is reported, PrintableAreaWidth stays.
                dialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
                var capabilities = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket);
                if (capabilities.PageImageableArea?.ExtentWidth is > 0)
                    printWidth = capabilities.PageImageableArea.ExtentWidth;
            }
        }
        BitmapSource sourceImage = _pageImage;
        if (selectedLabelTicket != null)
            sourceImage = BuildRotatedPrintImage() ?? _pageImage;
        // Keeps the image aspect ratio, e.g. a 300 × 900 px rotated image at width 143.6 gives a
        // height of about 430.9.
        var printHeight = sourceImage.PixelHeight * printWidth / sourceImage.PixelWidth;
        if (selectedLabelTicket != null)
        {
            // The media size is set to the exact image size so the printed page matches the label
            // content.
            selectedLabelTicket.PageMediaSize = new PageMediaSize(printWidth, printHeight);
            selectedLabelTicket.PageOrientation = PageOrientation.Portrait;
            dialog.PrintTicket = selectedLabelTicket;
        }
        // A single-page FixedDocument holds the image; the window Title is passed as the print job
        // description.
        var page = new FixedPage { Width = printWidth, Height = printHeight };
        var image = new System.Windows.Controls.Image { Source = sourceImage, Width = printWidth, Height = printHeight, Stretch = Stretch.Uniform };
        page.Children.Add(image);
        var fixedDocument = new FixedDocument();
        var content = new PageContent();
        ((IAddChild)content).AddChild(page);
        fixedDocument.Pages.Add(content);
        dialog.PrintDocument(fixedDocument.DocumentPaginator, Title);
    }
}
