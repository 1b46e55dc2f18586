/*
 * One-way converter that negates a boolean binding; converting back is unsupported.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace PE3Export.ValueConverter
{
    [ValueConversion(typeof(bool), typeof(bool))]
	public class InverseBooleanConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The target must be exactly bool, so even a nullable bool target throws here.
			if (targetType != typeof(bool))
				throw new InvalidOperationException("The target must be a boolean");

			// For example, true becomes false.
			return !(bool)value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
