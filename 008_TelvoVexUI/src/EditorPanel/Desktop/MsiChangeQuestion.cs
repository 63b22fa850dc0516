/*
 * Asks a Yes/No question in a message box and returns true only for Yes; the object overload
 * passes no owner when its argument isn't an IWin32Window.
 */
using System.Windows.Forms;

namespace TelvoVex.UI.EditorPanel.Desktop
{
	public class MsiChangeQuestion
	{
		#region Constructors

		private MsiChangeQuestion()
		{
			// prevent instantation
		}

		#endregion

		#region Methods

		public static bool Ask(object o)
		{
			return Ask(o as IWin32Window);
		}

		public static bool Ask(IWin32Window owner)
		{
			var result = MessageBox.Show(owner, Messages.StartupFileChangeQuestion, TelvoVex.Common.CommonSettings.ProductNameFlavored, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

			return DialogResult.Yes == result;
		}

		#endregion
	}
}
