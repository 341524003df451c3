using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using WineScore.Data.Entities;

namespace WineScore.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Wine-type names that belong to the "bílé" side (whites and orange).
    /// </summary>
    private static readonly HashSet<string> WhiteLeaningWineTypeNames = new()
    {
        "Bílé", "Oranžové"
    };

    /// <summary>Names that belong to the "červené" side (reds, rosés and klaret).</summary>
    private static readonly HashSet<string> RedLeaningWineTypeNames = new()
    {
        "Červené", "Rosé", "Klaret"
    };

    /// <summary>
    /// Union of the white-leaning and red-leaning wine-type names.
    /// </summary>
    public static readonly HashSet<string> LockedWineTypeNames = new(
        WhiteLeaningWineTypeNames.Concat(RedLeaningWineTypeNames));

    /// <summary>True if the given exhibition year is the one last opened
    /// according to the application settings.</summary>
    private bool IsLastOpenedExhibitionYear(ExhibitionYear y) =>
        y.Id == _appSettingsService.Current.LastOpenedExhibitionYearId;
}
