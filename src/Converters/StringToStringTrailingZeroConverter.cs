/*
 * Shows a numeric string with exactly two decimals, parsing and printing with the invariant
 * culture, so "3" becomes "3.00" and "1.5" becomes "1.50". A non-string or non-numeric value makes
 * double.Parse throw, and ConvertBack returns the text as it stands.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RICBox.Product.R_RAA2S425x.Converters
{
    public class StringToStringTrailingZeroConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return double.Parse(value as string, CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.ToString();
        }
    }
}
