/*
 * A score row for one sample in the committee grid. The toolkit generates a Points property from
 * the field below, which raises change notices and may be null.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using WineScore.Data.Entities;

namespace WineScore.App.ViewModels;

[SuppressMessage("Maintainability", "CA1515:Type can be made internal", Justification = "DataGrid template bindings are resolved by reflection.")]
public partial class CommitteeScoreRow : ObservableObject
{
    public required Sample Sample { get; init; }
    [ObservableProperty]
    private decimal? points;
}
