/*
 * Holds the fixed list of taster preferences paired with their Czech labels, and a converter that
 * looks up a preference's label in that list. It falls back to the enum name for a preference
 * missing from the list, and to an empty string for any other value.
 */
using System.Globalization;
using System.Windows.Data;
using WineScore.Data.Entities;

namespace WineScore.App;

public record TasterPreferenceOption(TasterPreference Value, string Label)
{
    public static readonly IReadOnlyList<TasterPreferenceOption> All =
    [
        new(TasterPreference.None, "Bez preference"),
        new(TasterPreference.White, "Bílé"),
        new(TasterPreference.Red, "Červené")
    ];
}

public class TasterPreferenceToLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not TasterPreference p)
        {
            return string.Empty;
        }

        return TasterPreferenceOption.All.FirstOrDefault(o => o.Value == p)?.Label ?? p.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
