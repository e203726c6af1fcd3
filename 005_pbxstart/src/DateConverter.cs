/*
 * Formats an integer hour count for display in a WPF binding. Zero shows as "--", counts of 24 or
 * more become whole days followed by resource strRemd71, and smaller counts are followed by
 * resource strRemd72. ConvertBack returns null.
 */
using System;
using System.Windows.Data;

namespace pbxstart
{
    public class DateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string str;
            
            // The bound value must be a boxed int; any other type makes this cast throw.
            int hour = (int)value;
            
            if (hour == 0)
            {
                str = "--";
            }
            else if (hour >= 24)
            {
                // Integer division drops leftover hours: 50 gives 2 followed by strRemd71, and 47
                // gives 1.
                str = (hour / 24).ToString() + System.Windows.Application.Current.FindResource("strRemd71").ToString();
            }
            else
                str = value + System.Windows.Application.Current.FindResource("strRemd72").ToString();
            return str;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            return null;
        }
    }
}
