/*
 * Binds the MSI summary fields (title, subject, keywords, language, author, description,
 * manufacturer URL) to text boxes. Each edit is written straight into Config.Msi and refreshes the
 * title.
 */
using System.Windows;
using System.Windows.Controls;
using TelvoVex.Common;

namespace TelvoVex.UI.EditorPanel.Desktop {
	/// <summary>
	/// Interaction logic for MsiPropertiesPanelControl.xaml
	/// </summary>
	public partial class MsiPropertiesPanelControl : UserControl {
		private IConfigApp _configApp;

		public MsiPropertiesPanelControl(IConfigApp configApp) {
			InitializeComponent();

			_configApp = configApp;
		}

		/// <summary>
		/// There is no refresh guard here, so setting each box raises its TextChanged handler,
		/// which writes the same value back and calls RefreshTitle.
		/// </summary>
		public void RefreshSettings() {
			author.Text = _configApp.Config.Msi.Author;
			company.Text = _configApp.Config.Msi.ManufacturerUrl;
			description.Text = _configApp.Config.Msi.Description;
			keywords.Text = _configApp.Config.Msi.Keywords;
			language.Text = _configApp.Config.Msi.ProductLanguage;
			subject.Text = _configApp.Config.Msi.Subject;
			title.Text = _configApp.Config.Msi.Title;
		}

		private void Title_TextChanged(object sender, TextChangedEventArgs e) {
			_configApp.Config.Msi.Title = title.Text;
			_configApp.RefreshTitle();
		}

		private void Subject_TextChanged(object sender, TextChangedEventArgs e) {
			_configApp.Config.Msi.Subject = subject.Text;
			_configApp.RefreshTitle();
		}

		private void Keywords_TextChanged(object sender, TextChangedEventArgs e) {
			_configApp.Config.Msi.Keywords = keywords.Text;
			_configApp.RefreshTitle();
		}

		private void Language_TextChanged(object sender, TextChangedEventArgs e) {
			_configApp.Config.Msi.ProductLanguage = language.Text;
			_configApp.RefreshTitle();
		}

		private void Author_TextChanged(object sender, TextChangedEventArgs e) {
			_configApp.Config.Msi.Author = author.Text;
			_configApp.RefreshTitle();
		}

		private void Description_TextChanged(object sender, TextChangedEventArgs e) {
			_configApp.Config.Msi.Description = description.Text;
			_configApp.RefreshTitle();
		}

		/// <summary>
		/// The box named company holds ManufacturerUrl, not the manufacturer name.
		/// </summary>
		private void Company_TextChanged(object sender, TextChangedEventArgs e) {
			_configApp.Config.Msi.ManufacturerUrl = company.Text;
			_configApp.RefreshTitle();
		}
	}
}
