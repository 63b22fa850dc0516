/*
 * Value converter that negates a bound boolean. The value must be a boxed bool, because it is
 * unboxed directly with no type check.
 */
namespace TelvoVex.UI.Converters {
	using System;
	using System.Globalization;
	using System.Linq;
	using System.Windows;
	using System.Windows.Data;

	/// <summary>
	/// Converts from "bool" to "not bool".
	/// </summary>
	public class InverseBoolConverter : IValueConverter {
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			return !((bool)value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			throw new NotImplementedException();
		}
	}
}
