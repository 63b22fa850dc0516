/*
 * Shows a modal dialog that asks for a username, password and domain and returns them as one
 * NetworkCredential.
 */
using System.Net;
using System.Windows.Forms;
using Braretro.Common.Utility;

namespace TelvoVex.UI
{
	public partial class FormProxyLogin : Form
	{
		public string Username
		{
			get { return textBoxXUsername.Text; }
		}

		public string Password
		{
			get { return textBoxXPassword.Text; }
		}

		public string Domain
		{
			get { return textBoxXDomain.Text; }
		}

		public FormProxyLogin()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The form is disposed on every path, and any result other than OK throws
		/// UserCancelledException instead of returning null.
		/// </summary>
		public static NetworkCredential Show(IWin32Window owner)
		{
			using (FormProxyLogin form = new FormProxyLogin())
				if (DialogResult.OK == form.ShowDialog(owner))
					return new NetworkCredential(form.Username, form.Password, form.Domain);
				else
					throw new UserCancelledException();
		}
	}
}
