namespace TelvoVex.UI.Converters {
	using System;
	using System.Globalization;
	using System.Windows;
	using System.Windows.Data;

	/// <summary>
	/// Converts a string to upper or lower case.
	/// </summary>
	public class CaseConverter : IValueConverter {
		/// <summary>
		/// Normal passes the string through unchanged.
		/// </summary>
		public enum CharacterCasing {
			/// <summary>
			/// Keeps the string as is.
			/// </summary>
			Normal,

			/// <summary>
			/// Forces the string to uppercase.
			/// </summary>
			Upper,

			/// <summary>
			/// Forces the string to lowercase.
			/// </summary>
			Lower
		}

		/// <summary>
		/// Gets or sets the <see cref="CharacterCasing"/>.
		/// </summary>
		public CharacterCasing Case {
			get; set;
		}

		/// <summary>
		/// Upper is the default, not Normal.
		/// </summary>
		public CaseConverter() {
			this.Case = CharacterCasing.Upper;
		}

		/// <summary>
		/// Casing follows the current culture, not the culture argument, and a null or non-string
		/// value gives an empty string.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			var str = value as string;
			if(str != null) {
				switch(this.Case) {
					case CharacterCasing.Lower:
						return str.ToLower();

					case CharacterCasing.Normal:
						return str;

					case CharacterCasing.Upper:
						return str.ToUpper();

					default:
						return str;
				}
			}
			return string.Empty;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			throw new NotImplementedException();
		}
	}
}
