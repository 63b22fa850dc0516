/*
 * Lets the user choose, for one OS value, either another OS value to inherit configuration from or
 * a configuration file path. The constructor fills a drop-down with the other values and picks the
 * starting mode. Radio and text changes enable the matching inputs and recheck validity, raising
 * ValidStateChanged only when IsValid flips. Callers should read InheritConfig first, since
 * InheritOS and ConfigPath each throw when the other mode is active.
 */
namespace TelvoVex.UI.Merge
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Collections;
	using System.Collections.Generic;
	using System.Windows.Forms;
	using PelvaZa.Config;
	using TelvoVex.UI.Controls;
	using TelvoVex.UI.Interop;

	public class OSMergeControl : UserControl
	{
		//---------------------------------------------------------------------
		#region Members
		//---------------------------------------------------------------------

		public event EventHandler ValidStateChanged;
		/// <summary>
		/// Starts false, so the first check that finds the control valid raises ValidStateChanged.
		/// </summary>
		private bool _fLastValidState = false;
		/// <summary>
		/// The OS value this control edits. It is left out of the drop-down, so it cannot be chosen
		/// as its own source.
		/// </summary>
		PelvaZa.Config.LayerOSCondition.OSValue _osValue;

		//---------------------------------------------------------------------
		public PelvaZa.Config.LayerOSCondition.OSValue OSValue
		{
			get
			{
				return _osValue;
			}
		}
		public bool IsValid
		{
			get
			{
				// Inherit mode is always valid. Path mode needs only non-empty text; the file is
				// not checked for existence.
				return InheritConfig || !string.IsNullOrEmpty(ConfigPath);
			}
		}
		public bool InheritConfig
		{
			get
			{
				return radioButtonInherit.Checked;
			}
		}
		public PelvaZa.Config.LayerOSCondition.OSValue InheritOS
		{
			get
			{
				if (InheritConfig)
				{
					// The as cast targets OSValueItem, the type that _AddItem stores.
					return (comboBoxInherit.SelectedItem as PelvaZa.Config.LayerOSCondition.OSValueItem).OSValue;
				}
				throw new Exception("Inherit Config is disabled.");
			}
		}
		public string ConfigPath
		{
			get
			{
				if (!InheritConfig)
				{
					return textBoxPath.Text;
				}
				throw new Exception("Inherit Config is enabled.");
			}
		}

		#endregion
		//---------------------------------------------------------------------
		#region Forms designer methods
		//---------------------------------------------------------------------

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.GroupBox groupBox;
		private System.Windows.Forms.ComboBox comboBoxInherit;
		private System.Windows.Forms.RadioButton radioButtonInherit;
		private System.Windows.Forms.RadioButton radioButtonPath;
		private System.Windows.Forms.Button buttonBrowse;
		private System.Windows.Forms.TextBox textBoxPath;

		#endregion
		//---------------------------------------------------------------------
		#region Construction and Disposal
		//---------------------------------------------------------------------

		public OSMergeControl(IEnumerable<PelvaZa.Config.LayerOSCondition.OSValue> values, PelvaZa.Config.LayerOSCondition.OSValue osValue, PelvaZa.Config.LayerOSCondition.OSValue inheritedVal)
		{
			InitializeComponent();

			// Set before the loop because _AddItem compares each value against it.
			_osValue = osValue;
			foreach (PelvaZa.Config.LayerOSCondition.OSValue value in values)
			{
				this._AddItem(value);
				// Count - 1 is the index of the item just added. With own value A and values A, B,
				// C, the list holds B and C, so an inherited C selects index 1.
				if(value == inheritedVal)
				{
					this.comboBoxInherit.SelectedIndex = comboBoxInherit.Items.Count - 1;
				}
			}
			// Here the inherited value is the control's own value, which is not in the list. Path
			// mode is chosen, and the first item is preselected in case the user switches to
			// inherit.
			if(_osValue == inheritedVal)
			{
				this.comboBoxInherit.SelectedIndex = 0;
				this.radioButtonPath.Checked = true;
			}
			else
			{
				this.radioButtonInherit.Checked = true;
			}

			this.groupBox.Text = PelvaZa.Config.LayerOSCondition.GetOSValueString(_osValue);
		}
		//---------------------------------------------------------------------
		private void _AddItem(PelvaZa.Config.LayerOSCondition.OSValue oSValue)
		{
			if(_osValue != oSValue)
			{
				comboBoxInherit.Items.Add(new PelvaZa.Config.LayerOSCondition.OSValueItem(oSValue));
			}
		}

		#endregion
		//---------------------------------------------------------------------
		#region Event handling
		//---------------------------------------------------------------------

		private void radioButtonPath_CheckedChanged(object sender, EventArgs e)
		{
			// Switching modes unchecks one radio button and checks the other, so both handlers can
			// run; _Validate only raises the event when validity actually changes.
			this._UpdateState();
		}
		private void radioButtonInherit_CheckedChanged(object sender, EventArgs e)
		{
			this._UpdateState();
		}
		private void textBoxXPath_TextChanged(object sender, EventArgs e)
		{
			this._Validate();
		}
		private void buttonXBrowse_Click(object sender, EventArgs e)
		{
			// The current text is passed as the default path, so the dialog opens on that folder
			// or is prefilled with that name. A cancelled dialog returns null and leaves the text
			// unchanged.
			string path = FileDialogs.OpenFile((WindowOrForm)ParentForm, "Select Configuration File", TelvoVex.UI.Resources.ConfigFilter, this.textBoxPath.Text);
			if(!string.IsNullOrEmpty(path))
			{
				this.textBoxPath.Text = path;
			}
		}

		#endregion
		//---------------------------------------------------------------------
		#region Member methods
		//---------------------------------------------------------------------

		private void _UpdateState()
		{
			// Only the inputs of the active mode stay enabled.
			this.textBoxPath.Enabled = this.radioButtonPath.Checked;
			this.buttonBrowse.Enabled = this.radioButtonPath.Checked;
			this.comboBoxInherit.Enabled = this.radioButtonInherit.Checked;
			this._Validate();
		}
		private void _Validate()
		{
			// Compares with the last reported state so that listeners hear only changes, not every
			// keystroke.
			if(IsValid != _fLastValidState)
			{
				_fLastValidState = IsValid;
				if(null != ValidStateChanged)
				{
					ValidStateChanged(this, EventArgs.Empty);
				}
			}
		}

		#endregion
		//---------------------------------------------------------------------
		#region Form designer
		//---------------------------------------------------------------------

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager res = new System.ComponentModel.ComponentResourceManager(typeof(OSMergeControl));
			this.groupBox = new System.Windows.Forms.GroupBox();
			this.comboBoxInherit = new System.Windows.Forms.ComboBox();
			this.radioButtonInherit = new System.Windows.Forms.RadioButton();
			this.radioButtonPath = new System.Windows.Forms.RadioButton();
			this.buttonBrowse = new System.Windows.Forms.Button();
			this.textBoxPath = new System.Windows.Forms.TextBox();
			this.groupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox
			// 
			res.ApplyResources(this.groupBox, "groupBox");
			this.groupBox.BackColor = System.Drawing.Color.Transparent;
			this.groupBox.Controls.Add(this.comboBoxInherit);
			this.groupBox.Controls.Add(this.radioButtonInherit);
			this.groupBox.Controls.Add(this.radioButtonPath);
			this.groupBox.Controls.Add(this.buttonBrowse);
			this.groupBox.Controls.Add(this.textBoxPath);
			this.groupBox.Name = "groupBox";
			this.groupBox.TabStop = false;
			// 
			// comboBoxInherit
			// 
			res.ApplyResources(this.comboBoxInherit, "comboBoxInherit");
			this.comboBoxInherit.DisplayMember = "Text";
			this.comboBoxInherit.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxInherit.FormattingEnabled = true;
			this.comboBoxInherit.Name = "comboBoxInherit";
			// 
			// radioButtonInherit
			// 
			res.ApplyResources(this.radioButtonInherit, "radioButtonInherit");
			this.radioButtonInherit.BackColor = System.Drawing.Color.Transparent;
			this.radioButtonInherit.Name = "radioButtonInherit";
			this.radioButtonInherit.UseVisualStyleBackColor = false;
			this.radioButtonInherit.CheckedChanged += new System.EventHandler(this.radioButtonInherit_CheckedChanged);
			// 
			// radioButtonPath
			// 
			res.ApplyResources(this.radioButtonPath, "radioButtonPath");
			this.radioButtonPath.BackColor = System.Drawing.Color.Transparent;
			this.radioButtonPath.Checked = true;
			this.radioButtonPath.Name = "radioButtonPath";
			this.radioButtonPath.TabStop = true;
			this.radioButtonPath.UseVisualStyleBackColor = false;
			this.radioButtonPath.CheckedChanged += new System.EventHandler(this.radioButtonPath_CheckedChanged);
			// 
			// buttonBrowse
			// 
			this.buttonBrowse.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
			res.ApplyResources(this.buttonBrowse, "buttonBrowse");
			this.buttonBrowse.Name = "buttonBrowse";
			this.buttonBrowse.Click += new System.EventHandler(this.buttonXBrowse_Click);
			// 
			// textBoxPath
			// 
			res.ApplyResources(this.textBoxPath, "textBoxPath");
			this.textBoxPath.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
			this.textBoxPath.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystem;
			this.textBoxPath.Name = "textBoxPath";
			this.textBoxPath.TextChanged += new System.EventHandler(this.textBoxXPath_TextChanged);
			// 
			// OSMergeControl
			// 
			res.ApplyResources(this, "$this");
			this.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.Transparent;
			this.Controls.Add(this.groupBox);
			this.Name = "OSMergeControl";
			this.groupBox.ResumeLayout(false);
			this.groupBox.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		#endregion
		//---------------------------------------------------------------------
	}
}
