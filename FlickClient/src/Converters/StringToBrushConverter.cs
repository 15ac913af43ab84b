/*
 * Turns a colour string that begins with '#' into a solid brush for WPF bindings. Null, non-string
 * values and text the colour parser rejects all fall back to gray. Converting back always throws.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace FlickClient.Converters;

public class StringToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string hex && hex.StartsWith('#'))
        {
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            }
            catch
            {
            }
        }

        return new SolidColorBrush(Colors.Gray);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
