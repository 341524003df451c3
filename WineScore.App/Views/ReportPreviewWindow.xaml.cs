/*
 * Shows a report document as page bitmaps in a zoomable preview, and lets the user print it, save
 * it as PDF or run an optional Excel export. Pages appear only after LoadAsync runs. LoadAsync
 * renders every page to image bytes on a worker thread, then decodes and freezes them and keeps
 * them for printing, so printing needs no second render. Saving regenerates the PDF from the held
 * document. Both file exports run through ExportGuard, and a success message appears only when it
 * reports success. Zoom is one clamped factor applied to a single scale transform.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Wpf.Ui.Controls;
using WineScore.App.Services;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace WineScore.App.Views;

/// <summary>Preview of a report PDF — renders the document into bitmaps and offers Print, Save and Excel export.</summary>
public partial class ReportPreviewWindow : FluentWindow
{
    /// <summary>
    /// These are scale factors: 50% to 250%, changed in 10% steps.
    /// </summary>
    private const double MinZoom = 0.5;
    private const double MaxZoom = 2.5;
    private const double ZoomStep = 0.1;

    private readonly Document _document;
    private readonly string _defaultFileNameBase;
    /// <summary>
    /// This receives the chosen file path. When it is null, the Excel button is collapsed and the
    /// handler returns early.
    /// </summary>
    private readonly Action<string>? _exportExcel;
    /// <summary>
    /// Decoded page bitmaps in page order, filled by LoadAsync and read by OnPrint.
    /// </summary>
    private readonly List<BitmapImage> _pageImages = [];
    private double _zoom = 1.0;

    public ReportPreviewWindow(Document document, string title, string defaultFileNameBase, Action<string>? exportExcel = null)
    {
        InitializeComponent();
        _document = document;
        _defaultFileNameBase = defaultFileNameBase;
        _exportExcel = exportExcel;
        Title = title;
        ExportExcelButton.Visibility = exportExcel is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Renders the document off the UI thread, then builds the page panels.</summary>
    public async Task LoadAsync()
    {
        // ToList forces every page to render on the thread-pool thread, rather than lazily while
        // the UI thread enumerates.
        var pageBytes = await Task.Run(() => _document.GenerateImages(ImageGenerationSettings.Default).ToList());

        foreach (var bytes in pageBytes)
        {
            var image = new BitmapImage();
            using (var stream = new MemoryStream(bytes))
            {
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image survives the
                // MemoryStream being disposed at the end of the using block.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }

            // A frozen bitmap is immutable, so the same instance can back both the preview and the
            // printed pages.
            image.Freeze();
            _pageImages.Add(image);

            PagesPanel.Children.Add(new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = System.Windows.Media.Brushes.Gray,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 16),
                Child = new Image { Source = image, Stretch = System.Windows.Media.Stretch.Uniform, MaxWidth = 650 },
            });
        }
    }

    private void OnSavePdf(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { FileName = _defaultFileNameBase + ".pdf", Filter = "PDF soubory (*.pdf)|*.pdf" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // TryRun returns true only when the export succeeds, which gates the confirmation message.
        if (ExportGuard.TryRun(this, () => _document.GeneratePdf(dialog.FileName)))
        {
            MessageBox.Show("PDF uloženo.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OnExportExcel(object sender, RoutedEventArgs e)
    {
        // The button is collapsed when there is no callback, but the handler still checks before
        // invoking it.
        if (_exportExcel is null)
        {
            return;
        }

        var dialog = new SaveFileDialog { FileName = _defaultFileNameBase + ".xlsx", Filter = "Excel soubory (*.xlsx)|*.xlsx" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (ExportGuard.TryRun(this, () => _exportExcel(dialog.FileName)))
        {
            MessageBox.Show("Export dokončen.", "WineScore", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OnPrint(object sender, RoutedEventArgs e)
    {
        var printDialog = new PrintDialog();
        if (printDialog.ShowDialog() != true)
        {
            return;
        }

        var fixedDocument = new FixedDocument();
        foreach (var image in _pageImages)
        {
            // Each page fills the printable width and keeps the bitmap's aspect ratio; for
            // example, a 1240×1754 bitmap on a 793.7-wide area gets a height of 1754 × 793.7 /
            // 1240 ≈ 1122.7.
            var width = printDialog.PrintableAreaWidth;
            var height = image.PixelHeight * width / image.PixelWidth;
            var page = new FixedPage { Width = width, Height = height };
            page.Children.Add(new Image { Source = image, Width = width, Height = height, Stretch = System.Windows.Media.Stretch.Uniform });

            // PageContent takes its FixedPage through IAddChild rather than through a settable
            // property.
            var pageContent = new PageContent();
            ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
            fixedDocument.Pages.Add(pageContent);
        }

        // The window title names the print job.
        printDialog.PrintDocument(fixedDocument.DocumentPaginator, Title);
    }

    private void OnZoomIn(object sender, RoutedEventArgs e) => SetZoom(_zoom + ZoomStep);

    private void OnZoomOut(object sender, RoutedEventArgs e) => SetZoom(_zoom - ZoomStep);

    private void OnZoomReset(object sender, RoutedEventArgs e) => SetZoom(1.0);

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl+wheel zooms; a plain wheel or any other modifier combination passes through
        // untouched.
        if (Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }

        SetZoom(_zoom + (e.Delta > 0 ? ZoomStep : -ZoomStep));
        // Marking the event handled keeps the same wheel notch from being processed further, for
        // example as scrolling.
        e.Handled = true;
    }

    private void SetZoom(double zoom)
    {
        // Clamping makes steps past a bound stick there; for example, zooming in at 2.5 stays at
        // 2.5.
        _zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        ZoomTransform.ScaleX = _zoom;
        ZoomTransform.ScaleY = _zoom;
        // P0 shows a whole percentage in the current culture, so 1.5 displays as 150 percent.
        ZoomLabel.Text = $"{_zoom:P0}";
    }
}
