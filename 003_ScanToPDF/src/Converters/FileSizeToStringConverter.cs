/*
 * Formats a bound size value with the localized megabyte format string and shows an empty string
 * for null; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ScanToPDF.Converters
{
    public class FileSizeToStringConverter:IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                // The value must be a boxed double; any other type throws InvalidCastException
                // when unboxed.
                return ((double)value).ToString(AppResources.st_mbFormat);
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
