/*
 * Turns a background brush into a text colour string for bindings: fixed white or black in two
 * modes, otherwise the brush's RGB inverse.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Converters
{
    /// <summary>
    /// The text colour "#AARRGGBB" for a background brush: white (parameter 1), black (2), else the
    /// brush's negative colour.
    /// </summary>
    public class BrushNegativeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed int parameter selects a mode; any other parameter, a string included,
            // falls through to the negative colour.
            if (parameter is int mode && mode == 1) return "#FFFFFFFF";
            if (parameter is int mode2 && mode2 == 2) return "#FF000000";
            var c = (value as SolidColorBrush)?.Color ?? Colors.White;
            // Each channel is subtracted from 255 and alpha is forced opaque, so #FF336699 gives
            // #FFCC9966. A value that is not a SolidColorBrush counts as white and gives
            // #FF000000.
            return Color.FromRgb((byte)(255 - c.R), (byte)(255 - c.G), (byte)(255 - c.B)).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}

namespace Quaratra.Converters
{
    public class BrushNegativeConverter : global::Converters.BrushNegativeConverter { }
}
