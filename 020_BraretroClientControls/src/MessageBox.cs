using System;
using System.Windows;
using Braretro.Client.Controls.Properties;

namespace Braretro.Client.Controls
{
	/// <summary>
	/// Branded dialog with a required action button and an optional cancel button.
	/// </summary>
	public class MessageBox : BrandedDialog
	{
		private MessageBox(IntPtr hwndParentWindow, string text, string actionText, string cancelText, bool defaultActionButton)
			: base(hwndParentWindow)
		{
			this.SetPanelControl(new MessageBoxControl(text));

			// A null or empty cancel text hides the cancel button, as Show does.
			if (!string.IsNullOrEmpty(cancelText))
			{
				this.SetCancelButtonText(cancelText);
			}
			else
			{
				this.ShowCancelButton(false);
			}

			if (!string.IsNullOrEmpty(actionText))
			{
				this.SetActionButtonText(actionText);
			}
			else
			{
				// A box needs an action button, because it is the only way to return true.
				throw new ArgumentNullException("Action text must be specified");
			}

			// Prompt passes false, so focus starts on the cancel ("No") button instead of the
			// action button.
			if (!defaultActionButton)
			{
				this.Loaded += (sender, e) =>
				{
					cancel.Focus();
				};
			}

			// Only the action button sets DialogResult to true.
			this.SetActionButtonHandler((sender, e) =>
			{
				this.DialogResult = true;
			});
		}

		/// <summary>
		///   Creates, shows and destroys a message box, on an arbitrary thread
		/// </summary>
		/// <param name="hwndParent">The HWND to provide the owner window</param>
		/// <param name="text">The message text</param>
		/// <returns>The dialog result</returns>
		public static Nullable<Boolean> Show(IntPtr hwndParent, string text)
		{
			bool? ret = null;

			Util.EnsureOnSTAThread(() =>
			{
				MessageBox dlg = new MessageBox(hwndParent, text, Properties.Resources.MessageBox_Ok, null, true);
				ret = dlg.ShowDialog();
			});

			return ret;
		}

		/// <summary>
		///   Creates, shows and destroys a message box, on an arbitrary thread
		/// </summary>
		/// <param name="hwndParent">The HWND to provide the owner window</param>
		/// <param name="text">The message text</param>
		/// <returns>The dialog result</returns>
		public static Nullable<Boolean> Prompt(IntPtr hwndParent, string text)
		{
			bool? ret = null;

			Util.EnsureOnSTAThread(() =>
			{
				MessageBox dlg = new MessageBox(hwndParent, text, "Yes", "No", false);
				ret = dlg.ShowDialog();
			});

			return ret;
		}
	}
}
