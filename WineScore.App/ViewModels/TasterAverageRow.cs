/*
 * Row with a fixed name and a notifying, toolkit-generated Points property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WineScore.App.ViewModels;

public partial class TasterAverageRow : ObservableObject
{
    public required string Name { get; init; }
    [ObservableProperty] private decimal? points;
}
