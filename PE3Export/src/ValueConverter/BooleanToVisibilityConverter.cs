/*
 * One-way binding converter that turns true into Visible and false into Collapsed; converting back
 * is unsupported.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Globalization;

namespace PE3Export.ValueConverter
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value throws here, and Collapsed means a false value also frees
            // its layout space.
            bool bvalue = (bool)value;
            if (bvalue)
                return Visibility.Visible;
            else
                return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
