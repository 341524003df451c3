using QuestPDF.Fluent;
using Wpf.Ui.Controls;
using WineScore.App.ViewModels;
using WineScore.App.Views;

namespace WineScore.App;

public partial class MainWindow : FluentWindow
{
    private readonly MainViewModel _viewModel;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Loaded += async (_, _) => await _viewModel.InitializeAsync();
    }

    /// <summary>
    /// Shows a busy dialog while the report renders, then its preview with print, PDF and, when
    /// given, Excel export.
    /// </summary>
    public async Task ShowReportPreviewAsync(Func<Document> build, string title, string defaultFileNameBase, Action<string>? exportExcel)
    {
        var busy = new BusyDialog { Owner = this };
        busy.Show();
        ReportPreviewWindow preview;
        try
        {
            preview = new ReportPreviewWindow(build(), title, defaultFileNameBase, exportExcel) { Owner = this };
            await preview.LoadAsync();
        }
        finally
        {
            busy.Close();
        }

        preview.ShowDialog();
    }
}
