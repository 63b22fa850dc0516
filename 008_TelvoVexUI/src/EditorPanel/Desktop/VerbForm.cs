/*
 * Modal WinForms dialog that creates or edits one Verb under a ProgId: its name, a default flag, a
 * command name and either no target or a startup file plus arguments. The constructors only copy
 * the verb into the controls. Nothing is written back until FormClosing sees an OK result; it then
 * creates and attaches the Verb if needed and copies every field. The text, target and checkbox
 * handlers re-run _UpdateOK to keep the OK button in step.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Media;

using PelvaZa.Config;
using TelvoVex.Common;

namespace TelvoVex.UI.EditorPanel.Desktop
{
    /// <summary>
    /// Dialog that adds or edits one verb of an ProgId. After it closes, Verb holds the saved
    /// verb on OK and null on any other result.
    /// </summary>
    public class VerbForm : Form
    {
        private Verb _verb;
        /// <summary>
        /// Verb
        /// </summary>
        public Verb Verb { get { return _verb; } }

        /// <summary>
        /// Edit an existing verb.
        /// </summary>
        public VerbForm(IConfigApp refresh, Verb verb) : this(refresh, verb.Parent)
        {
            // The chained constructor has already built the controls and set an Add title, which
            // the next line replaces. Setting textBoxVerb.Text below fires its TextChanged
            // handler, which recomputes the OK state.
            _verb = verb;

            Text = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator + Resources.MsiEditVerbTitle;

            textBoxVerb.Text = _verb.Name;
            checkBoxDefault.Checked = _verb.Default;

            textBoxCommand.Text = _verb.CommandName;

            // The designer starts this box checked, so unchecking it here raises CheckedChanged,
            // which enables the target controls and picks the first target. The else branch below
            // then replaces that pick with the verb's real target. When the box stays checked no
            // event fires, which is why the controls are disabled explicitly here.
            checkBoxUnspecified.Checked = string.IsNullOrEmpty(_verb.Target);
            if (checkBoxUnspecified.Checked)
            {
                comboBoxTarget.Enabled = false;
                textBoxArguments.Enabled = false;
                buttonXEditList.Enabled = false;

                comboBoxTarget.SelectedItem = null;
                textBoxArguments.Text = null;
            }
            else
            {
                comboBoxTarget.SelectedItem = refresh.Config.StartupFiles.GetStartupFileFromPath(_verb.Target);
                textBoxArguments.Text = _verb.Arguments;
            }
        }
        
        /// <summary>
        /// Create a new verb.
        /// </summary>
        public VerbForm(IConfigApp refresh, ProgId parent)
        {
            _refresh = refresh;
            _parent = parent;

            InitializeComponent();

            Text = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator + Resources.MsiAddVerbTitle;

            // This fills the list and selects its first entry, and the next line clears that pick
            // so a new verb starts with no target. Since the unspecified box starts checked, OK
            // then depends only on the verb name.
            _UpdateTargets();
            comboBoxTarget.SelectedItem = null;
            _UpdateOK();
        }

        private void MsiVerbForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A new Verb joins the parent's list only here on OK. Any other result sets Verb to
            // null and leaves an edited verb's fields as they were.
            if (DialogResult.OK == DialogResult)
            {
                if (_verb == null)
                {
                    _verb = new Verb(_parent.Layer, _parent);
                    _parent.Verbs.Add(_verb);
                }
                _verb.Name = textBoxVerb.Text;
                _verb.Default = checkBoxDefault.Checked;
                _verb.CommandName = textBoxCommand.Text;

                if (checkBoxUnspecified.Checked)
                {
                    _verb.Target = null;
                    _verb.Arguments = null;
                }
                else
                {
                    // This cast relies on _UpdateOK, which enables OK with the box unchecked only
                    // while a target index is selected.
                    _verb.Target = (comboBoxTarget.SelectedItem as StartupFile).FullPath;
                    _verb.Arguments = textBoxArguments.Text;
                }
            }
            else
            {
                _verb = null;
            }
        }

        private readonly IConfigApp _refresh;
        private readonly ProgId _parent;

        #region Control events

#region File Types

        private void buttonXEditList_Click(object sender, EventArgs e)
        {
            // The target list is reloaded only when the editor closes with OK, and it keeps the
            // current selection if that same file object is still listed.
            using (var dialog = new FormStartupFiles(_refresh.Config))
            {
                var dlgResult = dialog.ShowDialog();
                if (DialogResult.OK == dlgResult)
                {
                    _UpdateTargets();
                }
            }
        }

#endregion

#region Options

        /// <summary>
        /// Wired to checkBoxUnspecified's CheckedChanged. Checking it clears and disables target,
        /// arguments and list editing. Unchecking enables them and selects the first target when
        /// any exist.
        /// </summary>
        private void checkBoxDefault_CheckedChanged(object sender, EventArgs e)
        {
            var enabled = !checkBoxUnspecified.Checked;

            comboBoxTarget.Enabled = enabled;
            buttonXEditList.Enabled = enabled;
            textBoxArguments.Enabled = enabled;

            if (!enabled)
            {
                comboBoxTarget.SelectedItem = null;
                textBoxArguments.Text = null;
            }
            else if (comboBoxTarget.Items.Count > 0)
            {
                comboBoxTarget.SelectedIndex = 0;
            }

            _UpdateOK();
        }

#endregion

        private void textBoxVerb_TextChanged(object sender, EventArgs e)
        {
            _UpdateOK();
        }

        private void comboBoxTarget_SelectedIndexChanged(object sender, EventArgs e)
        {
            _UpdateOK();
        }

        #endregion

        #region Helper functions

        private void _UpdateTargets()
        {
            // Compares by reference, so a selection survives only if the same StartupFile object
            // is still listed. Otherwise the first item is chosen, and an empty list leaves
            // SelectedIndex at -1.
            object oldTarget = comboBoxTarget.SelectedItem;
            comboBoxTarget.Items.Clear();
            bool hasOldTarget = false;
            foreach (StartupFile file in _refresh.Config.StartupFiles)
            {
                comboBoxTarget.Items.Add(file);
                if (ReferenceEquals(file, oldTarget))
                    hasOldTarget = true;
            }

            if (hasOldTarget)
            {
                comboBoxTarget.SelectedItem = oldTarget;
            }
            else if (comboBoxTarget.Items.Count > 0)
            {
                comboBoxTarget.SelectedIndex = 0;
            }
        }

        private void _UpdateOK()
        {
            // A name of only spaces counts as empty, so "  " keeps OK disabled. With a name, OK
            // needs either the unspecified box checked or a selected target.
            buttonXOK.Enabled = (textBoxVerb.Text.Trim() != string.Empty)
                && (checkBoxUnspecified.Checked
                || (comboBoxTarget.SelectedIndex >= 0));
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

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


        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(VerbForm));
            this.labelCommand = new System.Windows.Forms.Label();
            this.textBoxVerb = new System.Windows.Forms.TextBox();
            this.buttonXEditList = new System.Windows.Forms.Button();
            this.labelTarget = new System.Windows.Forms.Label();
            this.comboBoxTarget = new System.Windows.Forms.ComboBox();
            this.labelVerb = new System.Windows.Forms.Label();
            this.textBoxCommand = new System.Windows.Forms.TextBox();
            this.labelArguments = new System.Windows.Forms.Label();
            this.textBoxArguments = new System.Windows.Forms.TextBox();
            this.buttonXOK = new System.Windows.Forms.Button();
            this.buttonXCancel = new System.Windows.Forms.Button();
            this.checkBoxUnspecified = new System.Windows.Forms.CheckBox();
            this.checkBoxDefault = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // labelCommand
            // 
            resources.ApplyResources(this.labelCommand, "labelCommand");
            this.labelCommand.BackColor = System.Drawing.Color.Transparent;
            this.labelCommand.Name = "labelCommand";
            // 
            // textBoxVerb
            // 
            resources.ApplyResources(this.textBoxVerb, "textBoxVerb");
            this.textBoxVerb.Name = "textBoxVerb";
            this.textBoxVerb.TextChanged += new System.EventHandler(this.textBoxVerb_TextChanged);
            // 
            // buttonXEditList
            // 
            this.buttonXEditList.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            resources.ApplyResources(this.buttonXEditList, "buttonXEditList");
            this.buttonXEditList.Name = "buttonXEditList";
            this.buttonXEditList.Click += new System.EventHandler(this.buttonXEditList_Click);
            // 
            // labelTarget
            // 
            resources.ApplyResources(this.labelTarget, "labelTarget");
            this.labelTarget.BackColor = System.Drawing.Color.Transparent;
            this.labelTarget.Name = "labelTarget";
            // 
            // comboBoxTarget
            // 
            resources.ApplyResources(this.comboBoxTarget, "comboBoxTarget");
            this.comboBoxTarget.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxTarget.FormattingEnabled = true;
            this.comboBoxTarget.Name = "comboBoxTarget";
            this.comboBoxTarget.SelectedIndexChanged += new System.EventHandler(this.comboBoxTarget_SelectedIndexChanged);
            // 
            // labelVerb
            // 
            resources.ApplyResources(this.labelVerb, "labelVerb");
            this.labelVerb.BackColor = System.Drawing.Color.Transparent;
            this.labelVerb.Name = "labelVerb";
            // 
            // textBoxCommand
            // 
            resources.ApplyResources(this.textBoxCommand, "textBoxCommand");
            this.textBoxCommand.Name = "textBoxCommand";
            // 
            // labelArguments
            // 
            resources.ApplyResources(this.labelArguments, "labelArguments");
            this.labelArguments.BackColor = System.Drawing.Color.Transparent;
            this.labelArguments.Name = "labelArguments";
            // 
            // textBoxArguments
            // 
            resources.ApplyResources(this.textBoxArguments, "textBoxArguments");
            this.textBoxArguments.Name = "textBoxArguments";
            // 
            // buttonXOK
            // 
            this.buttonXOK.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            resources.ApplyResources(this.buttonXOK, "buttonXOK");
            this.buttonXOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonXOK.Name = "buttonXOK";
            // 
            // buttonXCancel
            // 
            this.buttonXCancel.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            resources.ApplyResources(this.buttonXCancel, "buttonXCancel");
            this.buttonXCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonXCancel.Name = "buttonXCancel";
            // 
            // checkBoxUnspecified
            // 
            resources.ApplyResources(this.checkBoxUnspecified, "checkBoxUnspecified");
            this.checkBoxUnspecified.Checked = true;
            this.checkBoxUnspecified.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxUnspecified.Name = "checkBoxUnspecified";
            this.checkBoxUnspecified.UseVisualStyleBackColor = true;
            this.checkBoxUnspecified.CheckedChanged += new System.EventHandler(this.checkBoxDefault_CheckedChanged);
            // 
            // checkBoxDefault
            // 
            resources.ApplyResources(this.checkBoxDefault, "checkBoxDefault");
            this.checkBoxDefault.Name = "checkBoxDefault";
            this.checkBoxDefault.UseVisualStyleBackColor = true;
            // 
            // VerbForm
            // 
            this.AcceptButton = this.buttonXOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonXCancel;
            this.Controls.Add(this.checkBoxDefault);
            this.Controls.Add(this.checkBoxUnspecified);
            this.Controls.Add(this.buttonXCancel);
            this.Controls.Add(this.buttonXOK);
            this.Controls.Add(this.labelCommand);
            this.Controls.Add(this.textBoxVerb);
            this.Controls.Add(this.buttonXEditList);
            this.Controls.Add(this.labelTarget);
            this.Controls.Add(this.comboBoxTarget);
            this.Controls.Add(this.labelVerb);
            this.Controls.Add(this.textBoxCommand);
            this.Controls.Add(this.labelArguments);
            this.Controls.Add(this.textBoxArguments);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "VerbForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MsiVerbForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
        private System.Windows.Forms.Label labelCommand;
        private System.Windows.Forms.TextBox textBoxVerb;
        private System.Windows.Forms.Button buttonXEditList;
        private System.Windows.Forms.Label labelTarget;
        private System.Windows.Forms.ComboBox comboBoxTarget;
        private System.Windows.Forms.Label labelVerb;
        private System.Windows.Forms.TextBox textBoxCommand;
        private System.Windows.Forms.Label labelArguments;
        private System.Windows.Forms.TextBox textBoxArguments;
        private System.Windows.Forms.Button buttonXOK;
        private System.Windows.Forms.Button buttonXCancel;
        private System.Windows.Forms.CheckBox checkBoxUnspecified;
        private System.Windows.Forms.CheckBox checkBoxDefault;
    }
}
