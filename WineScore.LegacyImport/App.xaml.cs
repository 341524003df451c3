using System.Windows;

namespace WineScore.LegacyImport
{
    public partial class App : Application
    {
    }
}
