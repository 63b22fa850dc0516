using System;
using System.Globalization;
using System.Windows.Data;

namespace TelvoVex.UI.EditorPanel
{
	public class FileSizeConverter : IValueConverter
	{
		#region Public methods

		public object Convert(
			object value,
			Type targetType,
			object parameter,
			CultureInfo culture)
		{
			if(value == null)
				return null;

			// The cast throws InvalidCastException when the bound value is not a boxed long, such
			// as an int.
			long size = (long)value;
			var postFixes = new [] { "KB", "MB", "GB", "TB" };
			string postFix = "B";

			for(int i=0; i<postFixes.Length; i++)
			{
				if(size < 1024)
					break;

				// Integer division truncates at each step, so 1536 bytes shows as 1KB; the loop
				// stops at TB, so larger sizes show as many TB.
				size = size / 1024;
				postFix = postFixes[i];
			}

			return size + postFix;
		}

		public object ConvertBack(
			object value,
			Type targetType,
			object parameter,
			CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		#endregion
	}
}
