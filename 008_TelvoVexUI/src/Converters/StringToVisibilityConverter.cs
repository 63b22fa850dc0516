/*
 * Value converter that collapses an element when its bound value is null, empty or not a string,
 * and shows it otherwise.
 */
namespace TelvoVex.UI.Converters {
	using System;
	using System.Globalization;
	using System.Linq;
	using System.Windows;
	using System.Windows.Data;

	/// <summary>
	/// Converts from "string" to "Visibility".
	/// </summary>
	public class StringToVisibilityConverter : IValueConverter {
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			// The as cast turns any non-string value into null, so a bound number also collapses.
			var str = value as string;
			return string.IsNullOrEmpty(str) ? Visibility.Collapsed : Visibility.Visible;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			throw new NotImplementedException();
		}
	}
}
