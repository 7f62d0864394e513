/*
 * Binding converter that shows a DateTime as its abbreviated weekday name, one way only.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace ElveNia.Pages
{
    class Date2WeekConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Formats with the current culture, not the culture argument, so the output is "Mon"
            // under English.
            return ((DateTime)value).ToString("ddd");
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
