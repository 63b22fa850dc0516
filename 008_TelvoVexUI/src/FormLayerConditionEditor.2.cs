/*
 * Edits one layer condition in a modal dialog with three modes: none, a simple editor made of
 * type, operator and value controls, and an advanced editor of raw XML. The Condition property is
 * the shared state. The simple path validates the value through the selected ConditionItem, builds
 * a condition with its Create method and regenerates the XML. The advanced path parses the XML,
 * debounced by a 200 ms timer, and pushes the result back into the simple controls. A failed parse
 * or a failed validation leaves Condition unchanged, and change handlers rebuild only for the
 * active mode, so filling one editor from the other does not loop back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using TelvoVex.Common;
using PelvaZa.Config;

namespace TelvoVex.UI
{
    public class FormLayerConditionEditor : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.BindingSource bindingSourceLayers;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.RadioButton radioButtonSimple;
        private System.Windows.Forms.RadioButton radioButtonAdvanced;
        private System.Windows.Forms.TextBox textBoxXml;
        private System.Windows.Forms.ComboBox comboBoxCondition;
        private System.Windows.Forms.ComboBox comboBoxOp;
        private System.Windows.Forms.TextBox textBoxValue;
        private System.Windows.Forms.Label labelErrorMessage;
        private System.Windows.Forms.ComboBox comboBoxValue;
        private System.Windows.Forms.ToolTip toolTipCondition;
        private System.Windows.Forms.ToolTip toolTipValue;
        private System.Windows.Forms.RadioButton radioButtonNone;

        /// <summary>
        /// Result read by the caller: the last condition either editor built without error, or null
        /// in None mode or when the XML holds no Condition element. It is replaced only on success,
        /// so a failed rebuild keeps the previous value.
        /// </summary>
        public PelvaZa.Config.LayerCondition Condition { get; private set; }

        /// <summary>
        /// One entry per condition type the simple editor can show, bound to comboBoxCondition in
        /// this order; a condition whose Name matches none of these entries can only be edited as
        /// XML.
        /// </summary>
        private List<ConditionItem> _conditions = new List<ConditionItem>
        {
            new FileConditionItem(),
            new RegKeyConditionItem(),
            new OSConditionItem(),
            new OSArchConditionItem(),
            new AppArchConditionItem(),
            new IEConditionItem(),
        };
        /// <summary>
        /// Debounces XML parsing: each keystroke in advanced mode restarts it, and its Tick parses
        /// once the text has been still for the 200 ms interval set in the constructor.
        /// </summary>
        private System.Windows.Forms.Timer _xmlValidationTimer = new System.Windows.Forms.Timer();

        public FormLayerConditionEditor(PelvaZa.Config.LayerCondition condition)
            : base()
        {
            InitializeComponent();
            Text = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator + "Layer Condition";
            // When binding selects an item, comboBoxCondition_SelectedValueChanged binds the
            // operator list and picks the value control for that item.
            comboBoxCondition.DataSource = _conditions;
            Condition = condition;
            _xmlValidationTimer.Tick += _xmlValidationTimer_Tick;
            _xmlValidationTimer.Interval = 200;

            // Chooses the starting mode: null gives None, a Name matching no entry in _conditions
            // gives Advanced, and any other gives Simple. Setting Checked raises
            // radioButton_CheckedChanged when the state changes.
            if (Condition == null)
            {
                radioButtonNone.Checked = true;
            }
            else if (!_SimpleEditorSupported(Condition))
                radioButtonAdvanced.Checked = true;
            else
                radioButtonSimple.Checked = true;
            // Fills both editors from Condition; _UpdateSimpleEditor leaves the controls alone
            // when the name is unsupported, and _UpdateAdvancedEditor writes an empty box for
            // null.
            _UpdateSimpleEditor();
            _UpdateAdvancedEditor();
        }

        /// <summary>
        /// Shared by all three radio buttons, so it runs for the button being unchecked as well as
        /// the one being checked. It reads the Checked states rather than the sender.
        /// </summary>
        private void radioButton_CheckedChanged(object sender, System.EventArgs e)
        {
            // Only the active editor's controls accept input, which keeps textBoxXml from being
            // edited outside advanced mode.
            comboBoxCondition.Enabled = comboBoxOp.Enabled = textBoxValue.Enabled = comboBoxValue.Enabled = radioButtonSimple.Checked;
            textBoxXml.Enabled = radioButtonAdvanced.Checked;

            if (radioButtonNone.Checked)
            {
                // None discards any condition and clears the error, so Save is enabled with a null
                // result.
                Condition = null;
                _SetError(null);
            }
            else if (radioButtonSimple.Checked)
            {
                // Entering simple mode rebuilds from whatever the simple controls show now,
                // replacing a condition built from XML if validation passes.
                _RebuildConditionFromSimple();
                comboBoxCondition.Focus();
            }
            else if (radioButtonAdvanced.Checked)
            {
                // Entering advanced mode parses the current XML text at once instead of waiting
                // for the timer.
                _RebuildConditionFromAdvanced();
                textBoxXml.Focus();
            }

        }

        /// <summary>
        /// True only for a non-null condition whose Name equals, case-sensitively, the Name of an
        /// entry in _conditions.
        /// </summary>
        private bool _SimpleEditorSupported(LayerCondition c)
        {
            if (c == null)
                return false;
            return _conditions.Any(v => c.Name == v.Name);
        }

        /// <summary>
        /// A null or empty message hides the label and enables Save; any other text is shown and
        /// disables Save, so OK can be clicked only while no error is shown.
        /// </summary>
        private void _SetError(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                labelErrorMessage.Visible = false;
                buttonSave.Enabled = true;
            }
            else
            {
                labelErrorMessage.Visible = true;
                labelErrorMessage.Text = msg;
                buttonSave.Enabled = false;
            }
        }

        private void _RebuildConditionFromSimple()
        {
            var item = (ConditionItem)comboBoxCondition.SelectedItem;
            // Items with a fixed value list use the combo box. The item decides, since Visible
            // reads false for both controls while the form is not shown.
            string value = item.ExpectedValues == null ? textBoxValue.Text : (string)comboBoxValue.SelectedValue;
            string error;

            // On success the new condition replaces Condition and the XML box is regenerated from
            // it; on failure Condition keeps its old value and the XML box is emptied. Example:
            // FILE with an empty text box fails with the path-required message. Emptying the box
            // raises textBoxXml_TextChanged, which does nothing outside advanced mode.
            if (item.ValidateValue(value, out error))
            {
                _SetError(null);

                // The operator comes from comboBoxOp, which is bound to item.Operators, so it is
                // one of this type's operators.
                Condition = item.Create((PelvaZa.Config.LayerCondition.Operator)comboBoxOp.SelectedValue, value);
                _UpdateAdvancedEditor();
            }
            else
            {
                _SetError(error);
                textBoxXml.Text = null;
            }
        }

        /// <summary>
        /// Reads the first element named Condition, in any letter case, and hands the reader to
        /// LayerCondition.Load. The scan descends into other elements and stops at the first end
        /// tag. For example, &lt;Wrap&gt;&lt;Condition/&gt;&lt;/Wrap&gt; is found, but text with no
        /// Condition element before an end tag leaves parsed null, which then becomes Condition
        /// with no error.
        /// </summary>
        private void _RebuildConditionFromAdvanced()
        {
            LayerCondition parsed = null;
            try
            {
                using (var sr = new StringReader(textBoxXml.Text))
                using (var xml = new XmlTextReader(sr))
                {
                    // Prohibit makes a DOCTYPE raise an XmlException, which is shown as the error,
                    // and a null XmlResolver stops external resources from being fetched.
                    xml.DtdProcessing = DtdProcessing.Prohibit;
                    xml.XmlResolver = null;
                    while (xml.Read())
                    {
                        if (xml.NodeType == XmlNodeType.Element)
                        {
                            if (xml.Name.Equals("Condition", StringComparison.OrdinalIgnoreCase))
                            {
                                parsed = LayerCondition.Load(xml);
                                break;
                            }
                        }
                        else if (xml.NodeType == XmlNodeType.EndElement)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from reading or from Load is shown as the error, and Condition and
                // the simple controls stay as they were.
                _SetError(e.Message);
                return;
            }
            Condition = parsed;
            _SetError(null);
            // Filling the simple controls fires their change handlers, which rebuild only in
            // simple mode, so in advanced mode the parsed condition and the XML are not
            // overwritten.
            _UpdateSimpleEditor();
        }

        /// <summary>
        /// Describes one condition type for the simple editor. Name ties it to LayerCondition.Name
        /// and Operators feeds comboBoxOp. ExpectedValues chooses the value control: a free text
        /// box when null, otherwise a drop-down of those strings. ToString returns Name, so the
        /// combo shows it.
        /// </summary>
        abstract class ConditionItem
        {
            public abstract PelvaZa.Config.LayerCondition Create(PelvaZa.Config.LayerCondition.Operator op, string value);

            public string Name { get; private set; }
            public List<PelvaZa.Config.LayerCondition.Operator> Operators { get; private set; }
            public IEnumerable<string> ExpectedValues { get; private set; }
            public string ConditionHelpText { get; protected set; }
            public string ValueHelpText { get; protected set; }
            public ConditionItem(string name, List<PelvaZa.Config.LayerCondition.Operator> operators, IEnumerable<string> expectedValues)
            {
                Name = name;
                Operators = operators;
                ExpectedValues = expectedValues;
            }
            /// <summary>
            /// Default check used by the fixed-list types: it fails on null or empty with no help
            /// text, so _SetError(null) leaves the error label hidden.
            /// </summary>
            public virtual bool ValidateValue(string value, out string helpText)
            {
                helpText = null;
                return !String.IsNullOrEmpty(value);
            }
            public override string ToString()
            {
                return Name;
            }
        }
        /// <summary>
        /// Free-text type: the path, tokens included, is passed to LayerFileCondition as typed;
        /// only emptiness is checked.
        /// </summary>
        class FileConditionItem : ConditionItem
        {
            public FileConditionItem() : base("FILE", PelvaZa.Config.LayerFileCondition.Operators, null)
            {
                ConditionHelpText = "Condition based on existence of file or directory";
                ValueHelpText = "The full path to a file or directory. Can include path tokens (ex: @SYSDRIVE@, @APPDIR@, etc).";
            }
            public override PelvaZa.Config.LayerCondition Create(LayerCondition.Operator op, string value)
            {
                return new LayerFileCondition(op, value);
            }
            public override bool ValidateValue(string value, out string helpText)
            {
                if (String.IsNullOrEmpty(value))
                {
                    helpText = "The directory or file path must be specified";
                    return false;
                }
                helpText = null;
                return true;
            }
        }
        /// <summary>
        /// Same as the file type, but it builds a LayerKeyCondition from a registry path.
        /// </summary>
        class RegKeyConditionItem : ConditionItem
        {
            public RegKeyConditionItem() : base("KEY", PelvaZa.Config.LayerKeyCondition.Operators, null)
            {
                ConditionHelpText = "Condition based on existence of a registry key";
                ValueHelpText = "The full path to a registry key. Can include path tokens (ex: @HKLM@, @HKCU@, etc).";
            }
            public override PelvaZa.Config.LayerCondition Create(LayerCondition.Operator op, string value)
            {
                return new LayerKeyCondition(op, value);
            }
            public override bool ValidateValue(string value, out string helpText)
            {
                if (String.IsNullOrEmpty(value))
                {
                    helpText = "The registry key path must be specified";
                    return false;
                }
                helpText = null;
                return true;
            }
        }
        class OSConditionItem : ConditionItem
        {
            /// <summary>
            /// Values are the names of OSValue, so a value chosen from the combo parses in Create;
            /// Enum.Parse ignores case.
            /// </summary>
            public OSConditionItem() : base("OS", PelvaZa.Config.LayerOSCondition.Operators, Enum.GetNames(typeof(PelvaZa.Config.LayerOSCondition.OSValue)))
            {
                ConditionHelpText = "Condition based on the version of Windows being executed on";
            }
            public override PelvaZa.Config.LayerCondition Create(LayerCondition.Operator op, string value)
            {
                var os = (PelvaZa.Config.LayerOSCondition.OSValue)Enum.Parse(typeof(PelvaZa.Config.LayerOSCondition.OSValue), value, true);
                return new LayerOSCondition(op, os);
            }
        }
        class IEConditionItem : ConditionItem
        {
            public IEConditionItem() : base("IE", PelvaZa.Config.LayerIECondition.Operators, new string[] { "6", "7", "8", "9", "10", "11" })
            {
                ConditionHelpText = "Condition based on the version of Microsoft Internet Explorer which is present on the system";
                ValueHelpText = "The major version of Microsoft Internet Explorer";
            }
            public override PelvaZa.Config.LayerCondition Create(LayerCondition.Operator op, string value)
            {
                // The value is one of "6" to "11" from the fixed list, so "9" becomes 9;
                // ValidateValue has already rejected null or empty.
                int version = int.Parse(value);
                return new LayerIECondition(op, version);
            }
        }
        class AppArchConditionItem : ConditionItem
        {
            public AppArchConditionItem()
                : base("APPARCHITECTURE", PelvaZa.Config.LayerAppArchitectureCondition.Operators,
                    Enum.GetNames(typeof(PelvaZa.Config.LayerAppArchitectureCondition.MachineValue)))
            {
                ConditionHelpText = "Condition based on the architecture of the application being executed";
            }
            public override PelvaZa.Config.LayerCondition Create(LayerCondition.Operator op, string value)
            {
                // Only the parsed machine value reaches LayerAppArchitectureCondition; the op
                // argument is not passed.
                return new LayerAppArchitectureCondition((PelvaZa.Config.LayerAppArchitectureCondition.MachineValue)Enum.Parse(typeof(PelvaZa.Config.LayerAppArchitectureCondition.MachineValue), value, true));
            }
        }
        class OSArchConditionItem : ConditionItem
        {
            /// <summary>
            /// Lists and parses names of LayerAppArchitectureCondition.MachineValue, so it offers
            /// the same choices as the application architecture type while building a
            /// LayerOSArchitectureCondition.
            /// </summary>
            public OSArchConditionItem()
                : base("OSARCHITECTURE", PelvaZa.Config.LayerOSArchitectureCondition.Operators,
                    Enum.GetNames(typeof(PelvaZa.Config.LayerAppArchitectureCondition.MachineValue)))
            {
                ConditionHelpText = "Condition based on the architecture of the operating system being executed on";
            }
            public override PelvaZa.Config.LayerCondition Create(LayerCondition.Operator op, string value)
            {
                return new LayerOSArchitectureCondition((PelvaZa.Config.LayerAppArchitectureCondition.MachineValue)Enum.Parse(typeof(PelvaZa.Config.LayerAppArchitectureCondition.MachineValue), value, true));
            }
        }

        /// <summary>
        /// Reconfigures the value and operator controls for the chosen type. Binding comboBoxOp and
        /// comboBoxValue, or clearing textBoxValue, raises their change handlers, so in simple mode
        /// the condition may be rebuilt more than once while these controls are reset.
        /// </summary>
        private void comboBoxCondition_SelectedValueChanged(object sender, System.EventArgs e)
        {
            var sel = (ConditionItem)comboBoxCondition.SelectedItem;
            if (sel != null)
            {
                if (sel.ExpectedValues == null)
                {
                    textBoxValue.Visible = true;
                    comboBoxValue.Visible = false;
                }
                else
                {
                    textBoxValue.Visible = false;
                    comboBoxValue.Visible = true;
                }
                comboBoxOp.DataSource = sel.Operators;
                if (sel.ExpectedValues == null)
                {
                    // Switching to a free-text type empties the value, so in simple mode FILE or
                    // KEY shows its path-required error until text is typed.
                    textBoxValue.Text = null;
                }
                else
                    comboBoxValue.DataSource = sel.ExpectedValues;

                toolTipCondition.SetToolTip(comboBoxCondition, sel.ConditionHelpText);
                toolTipValue.SetToolTip((sel.ExpectedValues != null) ? (Control)comboBoxValue : (Control)textBoxValue, sel.ValueHelpText);
            }
        }

        /// <summary>
        /// These three handlers rebuild only in simple mode. In advanced mode _UpdateSimpleEditor
        /// sets the same controls, and rebuilding then would replace the parsed condition.
        /// </summary>
        private void comboBoxOp_SelectedValueChanged(object sender, System.EventArgs e)
        {
            if (radioButtonSimple.Checked)
                _RebuildConditionFromSimple();
        }

        private void textBoxValue_TextChanged(object sender, System.EventArgs e)
        {
            if (radioButtonSimple.Checked)
                _RebuildConditionFromSimple();
        }

        private void comboBoxValue_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (radioButtonSimple.Checked)
                _RebuildConditionFromSimple();
        }

        /// <summary>
        /// Parses at once when focus leaves the XML box, without waiting for the timer.
        /// </summary>
        private void textBoxXml_Leave(object sender, System.EventArgs e)
        {
            _RebuildConditionFromAdvanced();
        }

        /// <summary>
        /// Stop then Start restarts the 200 ms countdown. Example: five keystrokes 100 ms apart
        /// give one parse, 200 ms after the last.
        /// </summary>
        private void textBoxXml_TextChanged(object sender, System.EventArgs e)
        {
            if (radioButtonAdvanced.Checked)
            {
                _xmlValidationTimer.Stop();
                _xmlValidationTimer.Start();
            }
        }

        private void _xmlValidationTimer_Tick(object sender, System.EventArgs e)
        {
            // Stopping first makes the tick fire once per pause rather than every 200 ms.
            _xmlValidationTimer.Stop();
            _RebuildConditionFromAdvanced();
        }

        /// <summary>
        /// Selects the type, operator and value that match Condition, and does nothing when the
        /// simple editor cannot show it. A fixed-list value with no exact, case-sensitive match
        /// leaves comboBoxValue with no selection.
        /// </summary>
        private void _UpdateSimpleEditor()
        {
            if (_SimpleEditorSupported(Condition))
            {
                var c = Condition;
                ConditionItem item = _conditions.SingleOrDefault(v => c.Name == v.Name);
                comboBoxCondition.SelectedItem = item;
                comboBoxOp.SelectedItem = item.Operators.SingleOrDefault(o => o == c.Op);
                if (item.ExpectedValues == null)
                {
                    textBoxValue.Text = c.Value;
                }
                else
                    comboBoxValue.SelectedItem = item.ExpectedValues.SingleOrDefault(o => o == c.Value);
            }
        }

        /// <summary>
        /// Writes Condition.Save output inside an indented Condition element, the element name
        /// _RebuildConditionFromAdvanced searches for. Setting the text raises
        /// textBoxXml_TextChanged, which starts the timer only in advanced mode.
        /// </summary>
        private void _UpdateAdvancedEditor()
        {
            if (Condition == null)
            {
                textBoxXml.Text = String.Empty;
            }
            else
            {
                using (StringWriter sw = new StringWriter())
                using (XmlTextWriter xml = new XmlTextWriter(sw))
                {
                    xml.Formatting = Formatting.Indented;
                    xml.WriteStartElement("Condition");
                    Condition.Save(xml);
                    xml.WriteEndElement();

                    textBoxXml.Text = sw.ToString();
                }
            }
        }
        
        protected override void Dispose(bool disposing)
        {
            // components owns the binding source and both tooltips created with it in
            // InitializeComponent, so disposing it releases them with the form.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: positions and text come from the form's resources. Save closes the
        /// dialog with OK and Close with Cancel when shown modally, and the three radio buttons
        /// share radioButton_CheckedChanged.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormLayerConditionEditor));
            this.buttonClose = new System.Windows.Forms.Button();
            this.buttonSave = new System.Windows.Forms.Button();
            this.bindingSourceLayers = new System.Windows.Forms.BindingSource(this.components);
            this.radioButtonSimple = new System.Windows.Forms.RadioButton();
            this.radioButtonAdvanced = new System.Windows.Forms.RadioButton();
            this.textBoxXml = new System.Windows.Forms.TextBox();
            this.comboBoxCondition = new System.Windows.Forms.ComboBox();
            this.comboBoxOp = new System.Windows.Forms.ComboBox();
            this.textBoxValue = new System.Windows.Forms.TextBox();
            this.labelErrorMessage = new System.Windows.Forms.Label();
            this.comboBoxValue = new System.Windows.Forms.ComboBox();
            this.toolTipCondition = new System.Windows.Forms.ToolTip(this.components);
            this.toolTipValue = new System.Windows.Forms.ToolTip(this.components);
            this.radioButtonNone = new System.Windows.Forms.RadioButton();
            var labelHeading = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.bindingSourceLayers)).BeginInit();
            this.SuspendLayout();
            // 
            // labelHeading
            // 
            resources.ApplyResources(labelHeading, "labelHeading");
            labelHeading.Name = "labelHeading";
            // 
            // buttonClose
            // 
            this.buttonClose.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            resources.ApplyResources(this.buttonClose, "buttonClose");
            this.buttonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonClose.Name = "buttonClose";
            // 
            // buttonSave
            // 
            this.buttonSave.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            resources.ApplyResources(this.buttonSave, "buttonSave");
            this.buttonSave.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonSave.Name = "buttonSave";
            // 
            // radioButtonSimple
            // 
            resources.ApplyResources(this.radioButtonSimple, "radioButtonSimple");
            this.radioButtonSimple.Name = "radioButtonSimple";
            this.radioButtonSimple.TabStop = true;
            this.radioButtonSimple.UseVisualStyleBackColor = true;
            this.radioButtonSimple.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
            // 
            // radioButtonAdvanced
            // 
            resources.ApplyResources(this.radioButtonAdvanced, "radioButtonAdvanced");
            this.radioButtonAdvanced.Name = "radioButtonAdvanced";
            this.radioButtonAdvanced.TabStop = true;
            this.radioButtonAdvanced.UseVisualStyleBackColor = true;
            this.radioButtonAdvanced.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
            // 
            // textBoxXml
            // 
            resources.ApplyResources(this.textBoxXml, "textBoxXml");
            this.textBoxXml.Name = "textBoxXml";
            this.textBoxXml.TextChanged += new System.EventHandler(this.textBoxXml_TextChanged);
            this.textBoxXml.Leave += new System.EventHandler(this.textBoxXml_Leave);
            // 
            // comboBoxCondition
            // 
            this.comboBoxCondition.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxCondition.FormattingEnabled = true;
            resources.ApplyResources(this.comboBoxCondition, "comboBoxCondition");
            this.comboBoxCondition.Name = "comboBoxCondition";
            this.comboBoxCondition.SelectedValueChanged += new System.EventHandler(this.comboBoxCondition_SelectedValueChanged);
            // 
            // comboBoxOp
            // 
            this.comboBoxOp.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxOp.FormattingEnabled = true;
            resources.ApplyResources(this.comboBoxOp, "comboBoxOp");
            this.comboBoxOp.Name = "comboBoxOp";
            this.comboBoxOp.SelectedValueChanged += new System.EventHandler(this.comboBoxOp_SelectedValueChanged);
            // 
            // textBoxValue
            // 
            resources.ApplyResources(this.textBoxValue, "textBoxValue");
            this.textBoxValue.Name = "textBoxValue";
            this.textBoxValue.TextChanged += new System.EventHandler(this.textBoxValue_TextChanged);
            // 
            // labelErrorMessage
            // 
            resources.ApplyResources(this.labelErrorMessage, "labelErrorMessage");
            this.labelErrorMessage.AutoEllipsis = true;
            this.labelErrorMessage.Name = "labelErrorMessage";
            // 
            // comboBoxValue
            // 
            this.comboBoxValue.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxValue.FormattingEnabled = true;
            resources.ApplyResources(this.comboBoxValue, "comboBoxValue");
            this.comboBoxValue.Name = "comboBoxValue";
            this.comboBoxValue.SelectedIndexChanged += new System.EventHandler(this.comboBoxValue_SelectedIndexChanged);
            // 
            // radioButtonNone
            // 
            resources.ApplyResources(this.radioButtonNone, "radioButtonNone");
            this.radioButtonNone.Name = "radioButtonNone";
            this.radioButtonNone.TabStop = true;
            this.radioButtonNone.UseVisualStyleBackColor = true;
            this.radioButtonNone.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
            // 
            // FormLayerConditionEditor
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.radioButtonNone);
            this.Controls.Add(this.comboBoxValue);
            this.Controls.Add(this.labelErrorMessage);
            this.Controls.Add(this.textBoxValue);
            this.Controls.Add(this.comboBoxOp);
            this.Controls.Add(this.comboBoxCondition);
            this.Controls.Add(this.textBoxXml);
            this.Controls.Add(this.radioButtonAdvanced);
            this.Controls.Add(this.radioButtonSimple);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(labelHeading);
            this.Controls.Add(this.buttonClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormLayerConditionEditor";
            this.ShowInTaskbar = false;
            ((System.ComponentModel.ISupportInitialize)(this.bindingSourceLayers)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
