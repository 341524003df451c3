using System.Windows;

namespace WineScore.CsvImport;

/// <summary>
/// Interakční logika pro App.xaml
/// </summary>
public partial class App : Application
{
}
