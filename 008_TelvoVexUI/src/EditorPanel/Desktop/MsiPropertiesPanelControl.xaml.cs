/*
 * Copies seven MSI summary fields from the config into text boxes and writes each edit straight
 * back, refreshing the window title each time. There is no refresh guard, so assignments made in
 * RefreshSettings can run these handlers, which store the same values again.
 */
using System.Windows;
using System.Windows.Controls;
using PelvaZa.Config;

namespace TelvoVex.UI.EditorPanel.Desktop
{
	public partial class MsiPropertiesPanelControl : UserControl
	{
		private IConfigApp _configApp;

		public MsiPropertiesPanelControl(IConfigApp configApp)
		{
			InitializeComponent();
			_configApp = configApp;
		}

		/// <summary>
		/// Must be called to load the current config values, since the constructor fills nothing.
		/// </summary>
		public void RefreshSettings()
		{
			author.Text = _configApp.Config.Msi.Author;
			// The box named company holds the manufacturer URL, not the manufacturer name.
			company.Text = _configApp.Config.Msi.ManufacturerUrl;
			description.Text = _configApp.Config.Msi.Description;
			keywords.Text = _configApp.Config.Msi.Keywords;
			language.Text = _configApp.Config.Msi.ProductLanguage;
			subject.Text = _configApp.Config.Msi.Subject;
			title.Text = _configApp.Config.Msi.Title;
		}

		/// <summary>
		/// Each handler copies the box text unchanged, with no trimming or validation.
		/// </summary>
		private void Title_TextChanged(object sender, TextChangedEventArgs e)
		{
			_configApp.Config.Msi.Title = title.Text;
			_configApp.RefreshTitle();
		}

		private void Subject_TextChanged(object sender, TextChangedEventArgs e)
		{
			_configApp.Config.Msi.Subject = subject.Text;
			_configApp.RefreshTitle();
		}

		private void Keywords_TextChanged(object sender, TextChangedEventArgs e)
		{
			_configApp.Config.Msi.Keywords = keywords.Text;
			_configApp.RefreshTitle();
		}

		private void Language_TextChanged(object sender, TextChangedEventArgs e)
		{
			_configApp.Config.Msi.ProductLanguage = language.Text;
			_configApp.RefreshTitle();
		}

		private void Author_TextChanged(object sender, TextChangedEventArgs e)
		{
			_configApp.Config.Msi.Author = author.Text;
			_configApp.RefreshTitle();
		}

		private void Description_TextChanged(object sender, TextChangedEventArgs e)
		{
			_configApp.Config.Msi.Description = description.Text;
			_configApp.RefreshTitle();
		}

		private void Company_TextChanged(object sender, TextChangedEventArgs e)
		{
			_configApp.Config.Msi.ManufacturerUrl = company.Text;
			_configApp.RefreshTitle();
		}

	}
}
