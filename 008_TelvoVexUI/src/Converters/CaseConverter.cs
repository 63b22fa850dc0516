/*
 * Turns a bound string into upper case, lower case or unchanged text for display, picking the form
 * from the Case property, which starts as Upper. Any non-string value, null included, comes out as
 * an empty string, and binding back is not supported.
 */
using System.Windows.Data;
using System;
using System.Globalization;

namespace TelvoVex.UI.Converters
{
    public class CaseConverter : IValueConverter
    {
        public CharacterCasing Case { get; set; }

        public CaseConverter()
        {
            Case = CharacterCasing.Upper;
        }
        
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string stringValue = value as string;
            if (stringValue != null)
            {
                switch (Case)
                {
                case CharacterCasing.Lower:
                    // ToLower and ToUpper here use the current thread culture, not the culture
                    // argument the binding passes in.
                    return stringValue.ToLower();

                case CharacterCasing.Normal:
                    return stringValue;

                case CharacterCasing.Upper:
                    return stringValue.ToUpper();

                default:
                    return stringValue;
                }
            }
            else
            {
                return string.Empty;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public enum CharacterCasing
        {
            Normal = 0,
            Upper = 1,
            Lower = 2
        }
    }
}
