/*
 * Multi-binding converter that enables media-file options only when the editor option is off and
 * audio or video saving is on.
 */
using System;
using System.Windows.Data;

namespace PE3Export.ValueConverter
{
    public class MediaFilesEnabledConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(values == null || values.Length <= 0)
            {
                return false;
            }

            // At least three bool values are expected, in this order, and fewer than three throws.
            bool editorOption = (bool)values[0];
            bool saveAudio = (bool)values[1];
            bool saveVideo = (bool)values[2];

            // For example, false, true, false gives true, while a true editor option always gives
            // false.
            return (!editorOption && (saveAudio || saveVideo));
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
