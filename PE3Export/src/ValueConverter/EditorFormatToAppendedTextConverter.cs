/*
 * Multi-binding converter that counts how many bound booleans are true and returns that count as a
 * parenthesised suffix, or an empty string when the count is zero or no values are bound.
 */
using System;
using System.Windows.Data;

namespace PE3Export.ValueConverter
{
    class EditorFormatToAppendedTextConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string appendedText = string.Empty;

            // First, check if any of arguments has bad values
            if (values == null || values.Length <= 0)
            {
                return appendedText;
            }

            // Count values that are true
            int count = 0;
            foreach (var element in values)
            {
                // Every bound value must be a bool, and a null or other type throws.
                var checkedElement = (bool)element;
                if (checkedElement)
                {
                    count++;
                }
            }

            // Format the counter result
            if (count > 0)
            {
                // For example, values true, false, true give a count of 2 and the text " (2)",
                // with a leading space.
                appendedText = string.Format(" ({0})", count);
            }

            // Return a final result
            return appendedText;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
