/*
 * Maps a CommitteeRole to its label from CommitteeRoleOption.All. A role missing from that list
 * shows its enum name, and a non-role value shows an empty string.
 */
using System.Globalization;
using System.Windows.Data;
using WineScore.Data.Entities;

namespace WineScore.App;

public class CommitteeRoleToLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not CommitteeRole role)
            return string.Empty;

        return CommitteeRoleOption.All.FirstOrDefault(o => o.Value == role)?.Label ?? role.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
