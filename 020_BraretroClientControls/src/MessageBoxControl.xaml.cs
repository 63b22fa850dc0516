/*
 * Displays message text, turning each space-separated word that starts with http or https and
 * parses as an absolute URI into a hyperlink opened with Process.Start.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;

namespace Braretro.Client.Controls
{
	/// <summary>
	/// Interaction logic for MessageBoxControl.xaml
	/// </summary>
	internal partial class MessageBoxControl : UserControl
	{
		public MessageBoxControl()
		{
			this.InitializeComponent();

			if (!DesignerProperties.GetIsInDesignMode(this))
			{
				this.Background = Brushes.Transparent;
			}
		}

		public MessageBoxControl(string text)
			: this()
		{
			string prefix = string.Empty;
			foreach (string word in text.Split(new char[] { ' ' }))
			{
				bool linked = false;
				if (word.StartsWith("https", StringComparison.OrdinalIgnoreCase) || word.StartsWith("http", StringComparison.OrdinalIgnoreCase))
				{
					Uri uri;
					if (Uri.TryCreate(word, UriKind.Absolute, out uri))
					{
						Hyperlink link = new Hyperlink(new Run(uri.AbsoluteUri))
						{
							NavigateUri = uri
						};

						link.RequestNavigate += Hyperlink_RequestNavigate;

						this.text.Inlines.Add(prefix);
						this.text.Inlines.Add(link);
						linked = true;
					}
				}

				if (!linked)
				{
					this.text.Inlines.Add(prefix + word);
				}

				if (prefix == string.Empty)
				{
					prefix = " ";
				}
			}
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			try
			{
				Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			}
			catch
			{
				// Don't fail if the browser doesn't open
			}
		}
	}
}
