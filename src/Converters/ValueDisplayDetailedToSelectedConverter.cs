/*
 * Returns the text between the first '(' and the first ')', so "Fast (2)" gives "2". With no '('
 * the start is 0, and converting back always throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RICBox.Product.R_RAA2S425x.Converters
{
    public class ValueDisplayDetailedToSelectedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as string).Substring((value as string).IndexOf('(') + 1, (value as string).IndexOf(')') - ((value as string).IndexOf('(') + 1));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new Exception("Cannot convert back");
        }
    }
}
