/*
 * Turns a bound DateTime into display text for WPF. Null and pre-2000 values show as blank, and
 * the time part is dropped when it is exactly midnight.
 */
namespace Quaratra.Tools
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    [ValueConversion(typeof(DateTime), typeof(string))]
    public class DateTimeToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }
            DateTime d = (DateTime)value;
            // Year 1, which is the DateTime default, also shows as blank.
            if (d.Year < 2000)
            {
                return string.Empty;
            }
            int n = 16;
            // A time of 00:00 gives only the date, while 00:01 keeps the time.
            if ((d.Hour == 0) && (d.Minute == 0))
            {
                n = 10;
            }
            // Uses the current culture's patterns, so 10 selects only the
            // date and 16 selects date plus hours and minutes.
            return d.ToString(n == 10 ? "d" : "g", CultureInfo.CurrentCulture);
        }
        public object ConvertBack(object value, Type targetType, object  parameter, CultureInfo culture)
        {
            // An empty or unparsable string throws FormatException.
            return DateTime.Parse((string)value);
        }
    }
}
