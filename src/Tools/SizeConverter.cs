namespace Quaratra.Tools
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    [ValueConversion(typeof(double), typeof(double))]
    public class SizeConverter : IValueConverter
    {
        /// <summary>
        ///     Конвертер для размеров в окнах
        /// </summary>
        /// <param name="value">Исходный размер</param>
        /// <param name="parameter">Величина, на которую уменьшается размер</param>
        /// <returns>Конечное значение для привязки</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // With no margin or no size the bound value falls back to 100.
            if (parameter == null || value == null) return 100;

            // The margin must be a string that parses as a number; any other parameter type makes
            // Parse fail.
            double dPar = double.Parse(parameter as string);
            var dValue = (double)value;
            // The result is not clamped, so a margin larger than the size gives a negative value.
            double dRez = dValue - dPar;
            return dRez;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
