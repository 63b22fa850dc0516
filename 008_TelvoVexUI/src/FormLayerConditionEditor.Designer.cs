namespace TelvoVex.UI
{
    partial class FormLayerConditionEditor
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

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
            System.Windows.Forms.Label labelHeading = new System.Windows.Forms.Label();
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
    }
}
