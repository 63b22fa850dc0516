/*
 * Lists the verbs of one ProgId in a data grid and lets the user add, edit, rename and delete
 * them. RefreshSettings stores the ProgId and rebuilds the rows, and every handler relies on it
 * having run first. Adding and editing go through VerbForm, given either the ProgId or the chosen
 * verb; after OK the panel only rebuilds the rows and refreshes the title. Deletion removes verbs
 * from the ProgId's list here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using PelvaZa.Config;
using TelvoVex.UI.EditorPanel.Desktop.XamlResources;

namespace TelvoVex.UI.EditorPanel.Desktop
{
	public partial class VerbPanelControl : UserControl
	{
		#region Fields

		private IConfigApp _configApp;
		private ProgId _progIdParent;
		private readonly ImageSource _iconNormal;
		private readonly ImageSource _iconDefault;
		 
		#endregion

		 #region Constructors
		 
		public VerbPanelControl(IConfigApp configApp)
		{
			InitializeComponent();
			 _configApp = configApp;
			 // The solid icon marks the default verb, the regular one every other verb.
			 _iconNormal = (ImageSource)Resources["icon-file-regular"];
			 _iconDefault = (ImageSource)Resources["icon-file-solid"];
			 // Edit and Remove stay disabled until a selection enables them; Delete in the grid
			 // runs the same removal as Remove.
			 buttonEdit.IsEnabled = false;
			 buttonRemove.IsEnabled = false;
			 Helper.SetActionButtonImage(this, buttonAdd, "icon-file-add-solid{0}");
			 dataGrid.InputBindings.Add(new KeyBinding(new ActionCommand(_DoDelete), Key.Delete, ModifierKeys.None));
		 }

		 #endregion

		 #region Methods

		 public void RefreshSettings(ProgId progIdParent)
		 {
			 _progIdParent = progIdParent;
			 // The ToList snapshot means rows don't follow changes to Verbs until this runs again.
			 dataGrid.ItemsSource = _progIdParent.Verbs.Select(v => new VerbDataGridItem(_configApp, v, _iconNormal, _iconDefault)).ToList();
		 }

		 #endregion

		 #region Event Handlers

		 private void ButtonAdd_Click(object sender, RoutedEventArgs e)
		 {
			 // The panel doesn't add the verb itself; it only rebuilds rows and selects the last
			 // one after OK.
			 using (var form = new VerbForm(_configApp, _progIdParent))
			 {
				 if (System.Windows.Forms.DialogResult.OK == form.ShowDialog())
				 {
					 this.RefreshSettings(_progIdParent);
					 _configApp.RefreshTitle();
					 dataGrid.SelectedIndex = dataGrid.Items.Count - 1;
				 }
			 }
		 }

		 private void ButtonEdit_Click(object sender, RoutedEventArgs e)
		 {
			 // Does nothing unless exactly one row is selected, the same rule that enables the
			 // button.
			 if (dataGrid.SelectedItems.Count != 1)
				 return;
			 var verb = (dataGrid.SelectedItem as VerbDataGridItem);
			 using (var form = new VerbForm(_configApp, verb.Verb))
			 {
				 if (System.Windows.Forms.DialogResult.OK == form.ShowDialog())
				 {
					 this.RefreshSettings(_progIdParent);
					 _configApp.RefreshTitle();
				 }
			 }
		 }

		 private void ButtonRemove_Click(object sender, RoutedEventArgs e)
		 {
			 _DoDelete();
		 }

		 private void _DoDelete()
		 {
			 // Keeps the first selected position and clamps it to the shorter list: with two verbs
			 // and the second removed the selection moves to row 0; with none left it becomes -1.
			 int newIndex = dataGrid.SelectedIndex;
			 foreach (VerbDataGridItem item in dataGrid.SelectedItems)
			 {
				 this._progIdParent.Verbs.Remove(item.Verb);
			 }
			 this.RefreshSettings(this._progIdParent);
			 _configApp.RefreshTitle();
			 if (newIndex >= dataGrid.Items.Count)
				 newIndex = dataGrid.Items.Count - 1;
			 dataGrid.SelectedIndex = newIndex;
		 }

		 private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
		 {
			 // Editing needs exactly one row; removal takes any number.
			 buttonEdit.IsEnabled = (dataGrid.SelectedItems.Count == 1);
			 buttonRemove.IsEnabled = (dataGrid.SelectedItems.Count > 0);
		 }

		 private void ButtonAdd_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		 {
			 Helper.SetActionButtonImage(this, buttonAdd, "icon-file-add-solid{0}");
		 }

		 private void ButtonEdit_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		 {
			 Helper.SetActionButtonImage(this, buttonEdit, "icon-file-solid{0}");
		 }

		 private void ButtonRemove_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		 {
			 Helper.SetActionButtonImage(this, buttonRemove, "icon-trash-alt-solid{0}");
		 }

		 #endregion

		 #region Private Classes

		 /// <summary>
		 /// Grid row for one Verb. The solid icon marks the default verb.
		 /// </summary>
		 private class VerbDataGridItem
		{
			#region Fields

			private IConfigApp _configApp;
			private readonly ImageSource _iconDefault;
			private readonly ImageSource _iconNormal;

			#endregion

			#region Code

			public Verb Verb { get; private set; }
			public string Name
			{
				get
				{
					return Verb.Name;
				}
				set
				{
					// Verb names are only trimmed, with no character check, and only the title is
					// refreshed.
					if (Verb.Name != value)
					{
						Verb.Name = value.Trim();
						_configApp.RefreshTitle();
					}
				}
			}

			public string Command
			{
				get
				{
					return Verb.CommandName;
				}
			}

			public string Target
			{
				get
				{
					// A null or empty target is shown as the inherit text from resources.
					if (String.IsNullOrEmpty(Verb.Target))
						return TelvoVex.UI.Resources.MsiVerbInherit;
					return Verb.Target;
				}
			}

			public string Parameters
			{
				get
				{
					return Verb.Arguments;
				}
			}
			
			public ImageSource IconSource
			{
				get
				{
					if (Verb.Default)
						return _iconDefault;
					return _iconNormal;
				}
			}
			#endregion

			#region Constructors

			public VerbDataGridItem(IConfigApp configApp, Verb verb, ImageSource iconNormal, ImageSource iconDefault)
			{
				_configApp = configApp;
				Verb = verb;
				_iconNormal = iconNormal;
				_iconDefault = iconDefault;
			}

			#endregion
		}
		
		#endregion
	}
}
