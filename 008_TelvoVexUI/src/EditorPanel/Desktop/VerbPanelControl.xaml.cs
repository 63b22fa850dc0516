/*
 * Lists the verbs of one ProgId in a data grid and lets the user add, edit, rename and delete
 * them. RefreshSettings stores the ProgId and rebuilds the grid from fresh VerbDataGridItem
 * wrappers. The handlers read _progIdParent, which is null until RefreshSettings runs. Each button
 * action that changes the Verbs list or a Verb rebuilds the grid and calls RefreshTitle on the
 * shared IConfigApp. A cancelled dialog changes nothing.
 */
namespace TelvoVex.UI.EditorPanel.Desktop {
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media;

	using TelvoVex.Common;
	using TelvoVex.UI.EditorPanel.Desktop;
	using TelvoVex.UI.Wizard.Steps;
	using PelvaZa.Config;

	/// <summary>
	/// Interaction logic for VerbPanelControl.xaml
	/// </summary>
	public partial class VerbPanelControl : UserControl {
		private IConfigApp _configApp = null;
		private ProgId     _progIdParent = null;
		private readonly ImageSource _iconNormal;
		private readonly ImageSource _iconDefault;

		public VerbPanelControl(IConfigApp configApp) {
			InitializeComponent();

			_configApp   = configApp;
			// The solid icon marks the default verb and the regular one marks the others, as
			// chosen in IconSource.
			_iconNormal  = (ImageSource)this.Resources["icon-file-regular"];
			_iconDefault = (ImageSource)this.Resources["icon-file-solid"];
			this.buttonEdit.IsEnabled   = false;
			this.buttonRemove.IsEnabled = false;
			
			Helper.SetActionButtonImage(this, this.buttonAdd, "icon-file-add-solid{0}");

			this.dataGrid.InputBindings.Add(new KeyBinding(new ActionCommand(_DoDelete), Key.Delete, ModifierKeys.None));
		}

		public void RefreshSettings(PelvaZa.Config.ProgId progIdParent) {
			this._progIdParent = progIdParent;
			this.dataGrid.ItemsSource = _progIdParent.Verbs.Select(v => new VerbDataGridItem(_configApp, v, _iconNormal, _iconDefault)).ToList();
		}

		private class VerbDataGridItem {
			private IConfigApp         _configApp;
			private readonly ImageSource _iconDefault;
			private readonly ImageSource _iconNormal;

			public Verb Verb {
				get; private set;
			}

			public string Name {
				get {
					return Verb.Name;
				}
				// Stores the trimmed name and refreshes the title. Unlike shortcut names, no
				// character check is made.
				set {
					if(this.Verb.Name != value) {
						this.Verb.Name = value.Trim();
						_configApp.RefreshTitle();
					}
				}
			}

			public string Command {
				get {
					return Verb.CommandName;
				}
			}

			public string Target {
				get {
					// A null or empty Target shows the VerbInherit resource text instead.
					if(string.IsNullOrEmpty(Verb.Target)) {
						return TelvoVex.UI.Resources.VerbInherit;
					}
					return Verb.Target;
				}
			}

			public string Arguments {
				get {
					return Verb.Arguments;
				}
			}

			public ImageSource IconSource {
				get {
					if(Verb.Default) {
						return _iconDefault;
					}
					return _iconNormal;
				}
			}

			public VerbDataGridItem(IConfigApp configApp, Verb verb, ImageSource iconNormal, ImageSource iconDefault) {
				_configApp   = configApp;
				this.Verb    = verb;
				_iconNormal  = iconNormal;
				_iconDefault = iconDefault;
			}
		}

		private void ButtonAdd_Click(object sender, RoutedEventArgs e) {
			// The new Verb is built on the app's ActiveLayer. Only when the dialog confirms is it
			// appended, shown and selected as the last row, so cancelling discards it.
			var vNew = new Verb(_configApp.ActiveLayer, _progIdParent);
			if(VerbWindow.ShowDialog(Application.Current.MainWindow, _configApp, vNew)) {
				this._progIdParent.Verbs.Add(vNew);
				this.RefreshSettings(this._progIdParent);
				_configApp.RefreshTitle();
				this.dataGrid.SelectedIndex = this.dataGrid.Items.Count - 1;
			}
		}

		private void ButtonEdit_Click(object sender, RoutedEventArgs e) {
			if(this.dataGrid.SelectedItems.Count != 1) {
				return;
			}
			var viewItem = this.dataGrid.SelectedItem as VerbDataGridItem;
			// The Verb is edited in place, and a confirmed edit rebuilds the grid so the rows show
			// the new values.
			if(VerbWindow.ShowDialog(Application.Current.MainWindow, _configApp, viewItem.Verb)) {
				this.RefreshSettings(this._progIdParent);
				_configApp.RefreshTitle();
			}
		}

		private void ButtonRemove_Click(object sender, RoutedEventArgs e) {
			this._DoDelete();
		}

		/// <summary>
		/// Removes the selected verbs and clamps the old selected index to the new row count. For
		/// example, with three rows and the last one removed, index 2 clamps to 1, and an emptied
		/// grid gets -1.
		/// </summary>
		private void _DoDelete() {
			int selectedIndex = this.dataGrid.SelectedIndex;

			foreach(VerbDataGridItem item in this.dataGrid.SelectedItems) {
				_progIdParent.Verbs.Remove(item.Verb);
			}
			this.RefreshSettings(_progIdParent);
			_configApp.RefreshTitle();

			if(selectedIndex >= this.dataGrid.Items.Count) {
				selectedIndex = this.dataGrid.Items.Count - 1;
			}
			this.dataGrid.SelectedIndex = selectedIndex;
		}

		private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e) {
			// Edit is allowed for exactly one selected row, and remove for one or more.
			this.buttonEdit.IsEnabled   = this.dataGrid.SelectedItems.Count == 1;
			this.buttonRemove.IsEnabled = this.dataGrid.SelectedItems.Count > 0;
		}

		private void ButtonAdd_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
			Helper.SetActionButtonImage(this, this.buttonAdd, "icon-file-add-solid{0}");
		}

		private void ButtonEdit_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
			Helper.SetActionButtonImage(this, this.buttonEdit, "icon-file-solid{0}");
		}

		private void ButtonRemove_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
			Helper.SetActionButtonImage(this, this.buttonRemove, "icon-trash-alt-solid{0}");
		}
	}
}
