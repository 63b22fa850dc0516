/*
 * Edits an XLayers object's search pattern and its list of required layer names in a dialog. On
 * load the pattern and each name, wrapped in a NameWrapper, are copied into the binding source
 * behind the grid. Add and Remove change only these copies, so the XLayers object is changed only
 * when OK is clicked.
 */
using System;
using System.Windows.Forms;

using PelvaZa.Config;
using TelvoVex.Common;

namespace TelvoVex.UI
{
	public partial class FormXLayers : Form
	{
		private XLayers _xlayers;

		public FormXLayers(XLayers xlayers)
		{
			InitializeComponent();
			_xlayers = xlayers;
			Text = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator + "Patches";
		}

		private void FormXLayers_Load(object sender, EventArgs e)
		{
			textBoxSvmSearchPattern.Text = _xlayers.XLayerSearchPattern;
			foreach (string str in _xlayers.RequiredXLayers)
				xlayersBindingSource.Add(new NameWrapper(str));
		}

		/// <summary>
		/// The list is cleared and rebuilt from the grid rows in their current order. Rows whose
		/// name is null or empty, such as added rows never filled in, are skipped.
		/// </summary>
		private void buttonXOK_Click(object sender, EventArgs e)
		{
			_xlayers.ClearRequiredXLayers();
			foreach (DataGridViewRow row in dataGridView.Rows)
			{
				string name = ((NameWrapper)row.DataBoundItem).Name;
				if (!string.IsNullOrEmpty(name))
					_xlayers.AddRequiredXLayer(name);
			}
			_xlayers.XLayerSearchPattern = textBoxSvmSearchPattern.Text;
		}

		private void buttonAdd_Click(object sender, EventArgs e)
		{
			xlayersBindingSource.Add(new NameWrapper());
			dataGridView.Update();
			dataGridView.Select();
		}

		private void buttonRemove_Click(object sender, EventArgs e)
		{
			foreach (DataGridViewRow selectedRow in dataGridView.SelectedRows)
				xlayersBindingSource.Remove(selectedRow.DataBoundItem);
		}
	}
}
