namespace TelvoVex.UI {
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using System.Xml.XPath;
	using TelvoVex.Common;
	using PelvaZa.Config;
	using Xenocode.Client.Attributes;

	/// <summary>
	/// UI plugin dll interface
	/// </summary>
	[RenameSymbol(false, Inherit = true)]
	public interface IEditorPlugin : IBuildPlugin, IPlugin {
		/// <summary>
		/// Init the Plugin to set reference to the parent
		/// </summary>
		/// <param name="refreshable">
		/// parent UI element
		/// </param>
		void Init(IConfigApp refreshable);

		/// <summary>
		/// Can be invoked by user pressing menu item on editor bar
		/// </summary>
		void Reset();

		/// <summary>
		/// Refresh GUI elements, cause when showing the tab we don't know which element has the focus
		/// </summary>
		void RefreshGui();

		/// <summary>
		/// Returns the button image when displayed in componented layout
		/// </summary>
		ImageSource ButtonImage { get; }

		/// <summary>
		/// Returns the text displayed when buttons are in componented layout
		/// </summary>
		string ButtonText { get; }
		
		/// <summary>
		/// The content panel of the UI
		/// </summary>
		UserControl UserControl { get; }
	}
}
