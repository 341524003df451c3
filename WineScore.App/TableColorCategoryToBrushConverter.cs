/*
 * Maps a table colour category to one of three shared brushes for a table label. White and Red
 * each get their own brush. Any other category, or a value that is not a category, gets the empty
 * brush. Converting back is not supported.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using WineScore.Data.Entities;

namespace WineScore.App;

/// <summary>Převod barevné kategorie stolu na barvu popisku stolu – bílý, červený, volný.</summary>
public class TableColorCategoryToBrushConverter : IValueConverter
{
    /// <summary>
    /// Freezing makes the brush read-only, so one static instance can be shared by every binding
    /// that uses this converter.
    /// </summary>
    private static Brush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static readonly Brush WhiteBrush = Freeze(Color.FromRgb(0xC9, 0xA0, 0x4E));
    private static readonly Brush RedBrush = Freeze(Color.FromRgb(0xA0, 0x1F, 0x24));
    private static readonly Brush EmptyBrush = Freeze(Color.FromRgb(0xD9, 0xD9, 0xD9));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is TableColorCategory cc
            ? cc switch
            {
                TableColorCategory.White => WhiteBrush,
                TableColorCategory.Red => RedBrush,
                _ => EmptyBrush
            }
            : EmptyBrush;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
