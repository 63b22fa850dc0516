namespace TelvoVex.UI.Converters {
	using System;
	using System.Globalization;
	using System.Linq;
	using System.Windows;
	using System.Windows.Data;

	/// <summary>
	/// Converts from any type to "Visibility" based on a "null" check.
	/// </summary>
	public class NotNullToVisibilityConverter : IValueConverter {
		/// <summary>
		/// The result is the reverse of what the name suggests: the element is visible only when
		/// the value is null.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			return value != null ? Visibility.Collapsed : Visibility.Visible;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			throw new NotImplementedException();
		}
	}
}
