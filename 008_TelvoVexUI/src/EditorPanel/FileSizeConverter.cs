using System;
using System.Windows.Data;
using System.Globalization;

namespace TelvoVex.UI.EditorPanel
{
    public class FileSizeConverter : IValueConverter
    {
        public object Convert(
           object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return null;

            // value must be a boxed long; unboxing any other numeric type throws.
            long size = (long)value;
            string[] units = new string[] { "KB", "MB", "GB", "TB" };
            string unit = "B";
            // Integer division truncates, so 1536 gives "1KB"; sizes past terabytes stay in TB.
            for (int i = 0; i < units.Length; i++)
            {
                if (size < 1024) break;
                size /= 1024;
                unit = units[i];
            }
            return size.ToString() + unit;
        }

        public object ConvertBack(
           object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
