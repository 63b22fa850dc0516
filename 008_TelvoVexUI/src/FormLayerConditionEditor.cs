/*
 * Edits one layer condition in a dialog, either through a simple editor of pick lists and a value
 * box or as raw XML, or sets it to none. The list of ConditionItem kinds drives the simple editor:
 * the chosen kind gives its operators, whether the value is typed or picked, its help text, its
 * validation and the LayerCondition it builds. Every change in the active editor rebuilds
 * Condition and then refreshes the other editor. The simple controls rewrite the XML, and parsed
 * XML fills the simple controls when its kind is known. Typing in the XML box is checked after a
 * short pause, and any error shows a message and disables Save.
 */
using TelvoVex.Common;
using PelvaZa.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using System.IO;

namespace TelvoVex.UI
{
    public partial class FormLayerConditionEditor : Form
    {
        /// <summary>
        /// The edited condition, or null when none is chosen. Starts as the constructor argument
        /// and is replaced only by a successful rebuild, so after a validation or parse error it
        /// keeps its last good value.
        /// </summary>
        public LayerCondition Condition { get; private set; }

        /// <summary>
        /// One kind of condition offered by the simple editor, matched to a LayerCondition by its
        /// Name.
        /// </summary>
        private abstract class ConditionItem
        {
            /// <summary>
            /// Builds the LayerCondition for this kind from the chosen operator and value string;
            /// called only after ValidateValue has accepted the value.
            /// </summary>
            public abstract LayerCondition Create(LayerCondition.Operator op, string value);

            public string Name { get; private set; }
            public List<LayerCondition.Operator> Operators { get; private set; }
            /// <summary>
            /// Null means the value is typed into the text box; otherwise these strings fill the
            /// value pick list, so Create only ever receives one of them.
            /// </summary>
            public IEnumerable<string> ExpectedValues { get; private set; }
            public string ConditionHelpText { get; protected set; }
            public string ValueHelpText { get; protected set; }

            public ConditionItem(string name, List<LayerCondition.Operator> operators, IEnumerable<string> expectedValues)
            {
                Name = name;
                Operators = operators;
                ExpectedValues = expectedValues;
            }

            /// <summary>
            /// Default rule: any non-empty value is valid, with no help text.
            /// </summary>
            public virtual bool ValidateValue(string value, out string helpText)
            {
                helpText = null;
                return !string.IsNullOrEmpty(value);
            }

            public override string ToString()
            {
                return this.Name;
            }
        }

        private class FileConditionItem : ConditionItem
        {
            public FileConditionItem() : base("FILE", LayerFileCondition.Operators, null)
            {
                ConditionHelpText = "Condition based on existence of file or directory";
                ValueHelpText = "The full path to a file or directory. Can include path tokens (ex: @SYSDRIVE@, @APPDIR@, etc).";
            }

            public override LayerCondition Create(LayerCondition.Operator op, string value)
            {
                return new LayerFileCondition(op, value);
            }

            /// <summary>
            /// Same rule as the base, but gives a message that names what is missing.
            /// </summary>
            public override bool ValidateValue(string value, out string helpText)
            {
                if (string.IsNullOrEmpty(value))
                {
                    helpText = "The directory or file path must be specified";
                    return false;
                }

                helpText = null;
                return true;
            }
        }

        private class RegKeyConditionItem : ConditionItem
        {
            public RegKeyConditionItem() : base("KEY", LayerKeyCondition.Operators, null)
            {
                ConditionHelpText = "Condition based on existence of a registry key";
                ValueHelpText = "The full path to a registry key. Can include path tokens (ex: @HKLM@, @HKCU@, etc).";
            }

            public override LayerCondition Create(LayerCondition.Operator op, string value)
            {
                return new LayerKeyCondition(op, value);
            }

            public override bool ValidateValue(string value, out string helpText)
            {
                if (string.IsNullOrEmpty(value))
                {
                    helpText = "The registry key path must be specified";
                    return false;
                }

                helpText = null;
                return true;
            }
        }

        private class OSConditionItem : ConditionItem
        {
            /// <summary>
            /// Values are the names of OSValue, so Create can always parse the one picked.
            /// </summary>
            public OSConditionItem() : base("OS", LayerOSCondition.Operators, Enum.GetNames(typeof(LayerOSCondition.OSValue)))
            {
                ConditionHelpText = "Condition based on the version of Windows being executed on";
            }

            public override LayerCondition Create(LayerCondition.Operator op, string value)
            {
                // Case-insensitive parse of the picked enum name.
                var osv = (LayerOSCondition.OSValue)Enum.Parse(typeof(LayerOSCondition.OSValue), value, true);
                return new LayerOSCondition(op, osv);
            }
        }

        private class IEConditionItem : ConditionItem
        {
            /// <summary>
            /// Fixed major versions offered in the pick list; each parses as an integer in Create.
            /// </summary>
            public IEConditionItem() : base("IE", LayerIECondition.Operators, new string[] { "6", "7", "8", "9", "10", "11" })
            {
                ConditionHelpText = "Condition based on the version of Microsoft Internet Explorer which is present on the system";
                ValueHelpText = "The major version of Microsoft Internet Explorer";
            }

            public override LayerCondition Create(LayerCondition.Operator op, string value)
            {
                return new LayerIECondition(op, int.Parse(value));
            }
        }

        private class AppArchConditionItem : ConditionItem
        {
            /// <summary>
            /// The value list holds the names of OSArchitecture, parsed case-insensitively in
            /// Create.
            /// </summary>
            public AppArchConditionItem() : base("APPARCHITECTURE", LayerAppArchitectureCondition.Operators, Enum.GetNames(typeof(OSArchitecture)))
            {
                ConditionHelpText = "Condition based on the architecture of the application being executed";
            }

            public override LayerCondition Create(LayerCondition.Operator op, string value)
            {
                return new LayerAppArchitectureCondition((OSArchitecture)Enum.Parse(typeof(OSArchitecture), value, true));
            }
        }

        private class OSArchConditionItem : ConditionItem
        {
            /// <summary>
            /// This lists the names of OSArchitecture, the same enum
            /// its Create passes to the constructor.
            /// </summary>
            public OSArchConditionItem() : base("OSARCHITECTURE", LayerOSArchitectureCondition.Operators, Enum.GetNames(typeof(OSArchitecture)))
            {
                ConditionHelpText = "Condition based on the architecture of the operating system being executed on";
            }

            public override LayerCondition Create(LayerCondition.Operator op, string value)
            {
                return new LayerOSArchitectureCondition((OSArchitecture)Enum.Parse(typeof(OSArchitecture), value, true));
            }
        }

        /// <summary>
        /// The order here is the order in the condition pick list, and its first entry is selected
        /// by default when the list is bound.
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
        /// Restarted on each keystroke in the XML box so parsing runs once typing pauses.
        /// </summary>
        private Timer _xmlValidationTimer = new Timer();

        public FormLayerConditionEditor(LayerCondition condition)
        {
            InitializeComponent();

            this.Text = CommonSettings.ProductNameFlavored + Resources.DialogTitleSeparator + "Layer Condition";

            // Binding selects the first kind, which fills the operator and value lists before any
            // mode is chosen.
            comboBoxCondition.DataSource = _conditions;

            Condition = condition;

            _xmlValidationTimer.Tick += new EventHandler(_xmlValidationTimer_Tick);
            // 200 ms after the last keystroke the XML is parsed.
            _xmlValidationTimer.Interval = 200;

            // Setting a radio button raises its CheckedChanged, which rebuilds Condition from that
            // editor straight away.
            if (Condition == null)
            {
                radioButtonNone.Checked = true;
            }
            else
            {
                if (!_SimpleEditorSupported(Condition))
                {
                    radioButtonAdvanced.Checked = true;
                }
                else
                {
                    radioButtonSimple.Checked = true;
                }
            }

            // The simple editor is filled first; its controls raise change events that rebuild
            // Condition, and the XML is then written from the result.
            _UpdateSimpleEditor();
            _UpdateAdvancedEditor();
        }

        private void radioButton_CheckedChanged(object sender, EventArgs e)
        {
            // Shared by all three radio buttons; only the controls of the chosen editor stay
            // enabled.
            comboBoxCondition.Enabled = comboBoxOp.Enabled = textBoxValue.Enabled = comboBoxValue.Enabled = radioButtonSimple.Checked;
            textBoxXml.Enabled = radioButtonAdvanced.Checked;

            if (radioButtonNone.Checked)
            {
                // Choosing none drops the condition and clears any error, so Save is enabled.
                Condition = null;
                _SetError(null);
            }
            else if (radioButtonSimple.Checked)
            {
                _RebuildConditionFromSimple();
                comboBoxCondition.Focus();
            }
            else if (radioButtonAdvanced.Checked)
            {
                _RebuildConditionFromAdvanced();
                textBoxXml.Focus();
            }
        }

        private bool _SimpleEditorSupported(LayerCondition c)
        {
            if (c == null)
            {
                return false;
            }

            // Case-sensitive match on Name, so a condition named "FILE" is supported and one named
            // "file" is not.
            return _conditions.Any(v => c.Name == v.Name);
        }

        private void _SetError(string msg)
        {
            // A null or empty message counts as no error.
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

        /// <summary>
        /// Reads the chosen kind, operator and value, validates the value, and on success replaces
        /// Condition and rewrites the XML.
        /// </summary>
        private void _RebuildConditionFromSimple()
        {
            var condition = (ConditionItem)comboBoxCondition.SelectedItem;
            // The selected kind decides which control supplies the value, since Visible reads
            // false for both while the form is not shown.
            var value = condition.ExpectedValues == null ? textBoxValue.Text : (string)comboBoxValue.SelectedValue;

            string msg;

            if (condition.ValidateValue(value, out msg))
            {
                _SetError(null);

                // The operator list is bound to the kind's Operators, so its selected value is a
                // LayerCondition.Operator.
                Condition = condition.Create((LayerCondition.Operator)comboBoxOp.SelectedValue, value);
                _UpdateAdvancedEditor();
            }
            else
            {
                _SetError(msg);
                // Clears the XML on an invalid value, so it never shows a condition other than
                // what the controls hold; the TextChanged this raises returns early because
                // Advanced is not checked.
                textBoxXml.Text = null;
            }
        }

        /// <summary>
        /// Parses the XML box into Condition, then fills the simple controls when the parsed kind
        /// is one they support.
        /// </summary>
        private void _RebuildConditionFromAdvanced()
        {
            LayerCondition parsed = null;
            try
            {
                using (var reader = new XmlTextReader(new StringReader(textBoxXml.Text)))
                {
                    // With DTDs prohibited, any DOCTYPE in the text raises an exception that is
                    // shown as the error.
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    reader.XmlResolver = null;

                    // This takes the first element named Condition, at any depth and in any case.
                    // An end tag reached first stops the scan with no condition.
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name.Equals("Condition", StringComparison.OrdinalIgnoreCase))
                            {
                                parsed = LayerCondition.Load(reader);
                                break;
                            }
                        }
                        else if (reader.NodeType == XmlNodeType.EndElement)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _SetError(e.Message);
                return;
            }

            // Text with no Condition element before the first end tag sets Condition to null
            // without an error.
            Condition = parsed;
            _SetError(null);
            _UpdateSimpleEditor();
        }

        private void comboBoxCondition_SelectedValueChanged(object sender, EventArgs e)
        {
            var currentCondition = (ConditionItem)comboBoxCondition.SelectedItem;

            if (currentCondition != null)
            {
                // Free-text kinds use the text box; kinds with a value list use the pick list.
                if (currentCondition.ExpectedValues == null)
                {
                    this.textBoxValue.Visible = true;
                    comboBoxValue.Visible = false;
                }
                else
                {
                    this.textBoxValue.Visible = false;
                    comboBoxValue.Visible = true;
                }

                // Rebinding the operators raises the operator's change event, which rebuilds the
                // condition in simple mode.
                comboBoxOp.DataSource = currentCondition.Operators;

                if (currentCondition.ExpectedValues == null)
                {
                    // Switching to a free-text kind clears the old value, which makes FILE or KEY
                    // invalid until a path is typed.
                    this.textBoxValue.Text = null;
                }
                else
                {
                    this.comboBoxValue.DataSource = currentCondition.ExpectedValues;
                }

                this.toolTipCondition.SetToolTip(this.comboBoxCondition, currentCondition.ConditionHelpText);
                // The value tooltip goes on whichever value control is in use; kinds without
                // ValueHelpText get none.
                this.toolTipValue.SetToolTip(currentCondition.ExpectedValues != null ? this.comboBoxValue : (Control)this.textBoxValue, currentCondition.ValueHelpText);
            }
        }

        private void comboBoxOp_SelectedValueChanged(object sender, EventArgs e)
        {
            // Ignored outside simple mode, so controls filled from parsed XML do not rebuild
            // Condition.
            if (radioButtonSimple.Checked)
            {
                _RebuildConditionFromSimple();
            }
        }

        private void textBoxValue_TextChanged(object sender, EventArgs e)
        {
            if (radioButtonSimple.Checked)
            {
                _RebuildConditionFromSimple();
            }
        }

        private void comboBoxValue_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (radioButtonSimple.Checked)
            {
                _RebuildConditionFromSimple();
            }
        }

        /// <summary>
        /// Parses at once when focus leaves, without waiting for the timer.
        /// </summary>
        private void textBoxXml_Leave(object sender, EventArgs e)
        {
            _RebuildConditionFromAdvanced();
        }

        private void textBoxXml_TextChanged(object sender, EventArgs e)
        {
            // Also stops the rewrites made by the simple editor from starting the timer.
            if (!radioButtonAdvanced.Checked)
            {
                return;
            }

            // Stop then Start restarts the full interval, so a burst of keystrokes leads to one
            // parse.
            _xmlValidationTimer.Stop();
            _xmlValidationTimer.Start();
        }

        private void _xmlValidationTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so each pause in typing gives one parse.
            _xmlValidationTimer.Stop();

            _RebuildConditionFromAdvanced();
        }

        /// <summary>
        /// Does nothing for null or unsupported kinds, leaving the simple controls as they were.
        /// </summary>
        private void _UpdateSimpleEditor()
        {
            if (_SimpleEditorSupported(Condition))
            {
                var currentCondition = Condition;
                var uiCondition = _conditions.SingleOrDefault(v => currentCondition.Name == v.Name);

                // Changing the kind raises its change event, which rebinds operators and clears
                // the value box, so the operator and value must be set after this line.
                comboBoxCondition.SelectedItem = uiCondition;
                // An operator not in the kind's list leaves nothing selected.
                comboBoxOp.SelectedItem = uiCondition.Operators.SingleOrDefault(o => o == currentCondition.Op);

                if (uiCondition.ExpectedValues == null)
                {
                    textBoxValue.Text = currentCondition.Value;
                }
                else
                {
                    comboBoxValue.SelectedItem = currentCondition.Value;
                }
            }
        }

        /// <summary>
        /// Writes Condition as indented XML, or empty text when there is none.
        /// </summary>
        private void _UpdateAdvancedEditor()
        {
            if (Condition == null)
            {
                textBoxXml.Text = string.Empty;
                return;
            }

            using (var sw = new StringWriter())
            {
                using (var xw = new XmlTextWriter(sw))
                {
                    xw.Formatting = Formatting.Indented;

                    // The Condition element wraps what Save writes, which the XML parser finds by
                    // that name and hands to LayerCondition.Load, so the text written here can be
                    // parsed back.
                    xw.WriteStartElement("Condition");
                    Condition.Save(xw);
                    xw.WriteEndElement();

                    textBoxXml.Text = sw.ToString();
                }
            }
        }
    }
}
