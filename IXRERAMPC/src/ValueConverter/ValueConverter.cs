/*
 * Converters for XAML bindings: a speed ratio becomes a display label, and Duration and TimeSpan
 * values become milliseconds as a double, and back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace IXRERA.MPC.ValueConverter
{
    public class SpeedRatioToDisplayTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string text = string.Empty;
            double val = (double)value;
            // Exactly 1.0 yields an empty label, so only a changed speed is shown; for example,
            // 2.0 gives "2 x".
            if(val != 1.0)
                text = val.ToString() + " x";
            return text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return new Duration(TimeSpan.FromMilliseconds((double)value));
        }
    }

    public class DurationToMillisecondConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Automatic and Forever durations carry no TimeSpan, so they map to this 1.0 instead.
            double ret = 1.0;
            Duration duration = (Duration)value;
            if (duration.HasTimeSpan)
                ret = duration.TimeSpan.TotalMilliseconds;

            return ret;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return new Duration(TimeSpan.FromMilliseconds((double)value));
        }
    }

    public class TimeSpanToMillisecondConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Going through the string form accepts either a TimeSpan or a string such as
            // "00:00:01.5", which gives 1500.
            return System.TimeSpan.Parse(value.ToString()).TotalMilliseconds;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Expects a double in milliseconds; for example, 1500 becomes a TimeSpan of 1.5
            // seconds.
            return TimeSpan.FromMilliseconds((double)value);
        }
    }
}
