namespace TelvoVex.UI.Publish.Wizard
{
    partial class ApplicationPage
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.ComboBox comboBoxApp;
        private System.Windows.Forms.Label labelApp;
        private System.Windows.Forms.Label labelVersion;
        private System.Windows.Forms.ComboBox comboBoxVersion;
        private System.Windows.Forms.Label labelWebsite;
        private System.Windows.Forms.TextBox textBoxWebsite;
        private System.Windows.Forms.TextBox textBoxSummary;
        private System.Windows.Forms.Label labelSummary;
        private System.Windows.Forms.TextBox textBoxDescription;
        private System.Windows.Forms.Label labelFull;
        private System.Windows.Forms.Label labelScreenshot;
        private System.Windows.Forms.TextBox textBoxScreenshot;
        private System.Windows.Forms.Button buttonBrowse;
        private System.Windows.Forms.Label labelNotes;
        private System.Windows.Forms.TextBox textBoxRevisionNotes;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.CheckBox checkBoxBuild;
        private System.Windows.Forms.TextBox textBoxDomainNames;
        private System.Windows.Forms.Label labelDomain;
        private System.Windows.Forms.TextBox textBoxVersionMajor;
        private System.Windows.Forms.Label labelDotOne;
        private System.Windows.Forms.Label labelDotTwo;
        private System.Windows.Forms.TextBox textBoxVersionMinor;
        private System.Windows.Forms.Label labelDotThree;
        private System.Windows.Forms.TextBox textBoxVersionBuild;
        private System.Windows.Forms.TextBox textBoxVersionRevision;
        private System.Windows.Forms.Panel panelVersion;
        private System.Windows.Forms.Label labelSummaryExample;
        private System.Windows.Forms.Label labelDescription;
        private System.Windows.Forms.Label labelRevisionNotesExample;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ApplicationPage));
            this.comboBoxApp = new System.Windows.Forms.ComboBox();
            this.labelApp = new System.Windows.Forms.Label();
            this.labelVersion = new System.Windows.Forms.Label();
            this.comboBoxVersion = new System.Windows.Forms.ComboBox();
            this.labelWebsite = new System.Windows.Forms.Label();
            this.textBoxWebsite = new System.Windows.Forms.TextBox();
            this.textBoxSummary = new System.Windows.Forms.TextBox();
            this.labelSummary = new System.Windows.Forms.Label();
            this.textBoxDescription = new System.Windows.Forms.TextBox();
            this.labelFull = new System.Windows.Forms.Label();
            this.labelScreenshot = new System.Windows.Forms.Label();
            this.textBoxScreenshot = new System.Windows.Forms.TextBox();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.labelNotes = new System.Windows.Forms.Label();
            this.textBoxRevisionNotes = new System.Windows.Forms.TextBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.checkBoxBuild = new System.Windows.Forms.CheckBox();
            this.textBoxDomainNames = new System.Windows.Forms.TextBox();
            this.labelDomain = new System.Windows.Forms.Label();
            this.textBoxVersionMajor = new System.Windows.Forms.TextBox();
            this.labelDotOne = new System.Windows.Forms.Label();
            this.labelDotTwo = new System.Windows.Forms.Label();
            this.textBoxVersionMinor = new System.Windows.Forms.TextBox();
            this.labelDotThree = new System.Windows.Forms.Label();
            this.textBoxVersionBuild = new System.Windows.Forms.TextBox();
            this.textBoxVersionRevision = new System.Windows.Forms.TextBox();
            this.panelVersion = new System.Windows.Forms.Panel();
            this.labelSummaryExample = new System.Windows.Forms.Label();
            this.labelDescription = new System.Windows.Forms.Label();
            this.labelRevisionNotesExample = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.panelVersion.SuspendLayout();
            this.SuspendLayout();
            // 
            // comboBoxApp
            // 
            this.comboBoxApp.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.comboBoxApp.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.comboBoxApp.FormattingEnabled = true;
            resources.ApplyResources(this.comboBoxApp, "comboBoxApp");
            this.comboBoxApp.Name = "comboBoxApp";
            // 
            // labelApp
            // 
            resources.ApplyResources(this.labelApp, "labelApp");
            this.labelApp.Name = "labelApp";
            // 
            // labelVersion
            // 
            resources.ApplyResources(this.labelVersion, "labelVersion");
            this.labelVersion.Name = "labelVersion";
            // 
            // comboBoxVersion
            // 
            this.comboBoxVersion.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.comboBoxVersion.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.comboBoxVersion.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxVersion.FormattingEnabled = true;
            resources.ApplyResources(this.comboBoxVersion, "comboBoxVersion");
            this.comboBoxVersion.Name = "comboBoxVersion";
            // 
            // labelWebsite
            // 
            resources.ApplyResources(this.labelWebsite, "labelWebsite");
            this.labelWebsite.Name = "labelWebsite";
            // 
            // textBoxWebsite
            // 
            resources.ApplyResources(this.textBoxWebsite, "textBoxWebsite");
            this.textBoxWebsite.Name = "textBoxWebsite";
            // 
            // textBoxSummary
            // 
            resources.ApplyResources(this.textBoxSummary, "textBoxSummary");
            this.textBoxSummary.Name = "textBoxSummary";
            // 
            // labelSummary
            // 
            resources.ApplyResources(this.labelSummary, "labelSummary");
            this.labelSummary.Name = "labelSummary";
            // 
            // textBoxDescription
            // 
            this.textBoxDescription.AcceptsReturn = true;
            resources.ApplyResources(this.textBoxDescription, "textBoxDescription");
            this.textBoxDescription.Name = "textBoxDescription";
            // 
            // labelFull
            // 
            resources.ApplyResources(this.labelFull, "labelFull");
            this.labelFull.Name = "labelFull";
            // 
            // labelScreenshot
            // 
            resources.ApplyResources(this.labelScreenshot, "labelScreenshot");
            this.labelScreenshot.Name = "labelScreenshot";
            // 
            // textBoxScreenshot
            // 
            this.textBoxScreenshot.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.textBoxScreenshot.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystem;
            resources.ApplyResources(this.textBoxScreenshot, "textBoxScreenshot");
            this.textBoxScreenshot.Name = "textBoxScreenshot";
            // 
            // buttonBrowse
            // 
            resources.ApplyResources(this.buttonBrowse, "buttonBrowse");
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.UseVisualStyleBackColor = true;
            // 
            // labelNotes
            // 
            resources.ApplyResources(this.labelNotes, "labelNotes");
            this.labelNotes.Name = "labelNotes";
            // 
            // textBoxRevisionNotes
            // 
            resources.ApplyResources(this.textBoxRevisionNotes, "textBoxRevisionNotes");
            this.textBoxRevisionNotes.Name = "textBoxRevisionNotes";
            // 
            // pictureBox1
            // 
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // checkBoxBuild
            // 
            resources.ApplyResources(this.checkBoxBuild, "checkBoxBuild");
            this.checkBoxBuild.Name = "checkBoxBuild";
            this.checkBoxBuild.UseVisualStyleBackColor = true;
            // 
            // textBoxDomainNames
            // 
            resources.ApplyResources(this.textBoxDomainNames, "textBoxDomainNames");
            this.textBoxDomainNames.Name = "textBoxDomainNames";
            // 
            // labelDomain
            // 
            resources.ApplyResources(this.labelDomain, "labelDomain");
            this.labelDomain.Name = "labelDomain";
            // 
            // textBoxVersionMajor
            // 
            resources.ApplyResources(this.textBoxVersionMajor, "textBoxVersionMajor");
            this.textBoxVersionMajor.Name = "textBoxVersionMajor";
            // 
            // labelDotOne
            // 
            resources.ApplyResources(this.labelDotOne, "labelDotOne");
            this.labelDotOne.Name = "labelDotOne";
            // 
            // labelDotTwo
            // 
            resources.ApplyResources(this.labelDotTwo, "labelDotTwo");
            this.labelDotTwo.Name = "labelDotTwo";
            // 
            // textBoxVersionMinor
            // 
            resources.ApplyResources(this.textBoxVersionMinor, "textBoxVersionMinor");
            this.textBoxVersionMinor.Name = "textBoxVersionMinor";
            // 
            // labelDotThree
            // 
            resources.ApplyResources(this.labelDotThree, "labelDotThree");
            this.labelDotThree.Name = "labelDotThree";
            // 
            // textBoxVersionBuild
            // 
            resources.ApplyResources(this.textBoxVersionBuild, "textBoxVersionBuild");
            this.textBoxVersionBuild.Name = "textBoxVersionBuild";
            // 
            // textBoxVersionRevision
            // 
            resources.ApplyResources(this.textBoxVersionRevision, "textBoxVersionRevision");
            this.textBoxVersionRevision.Name = "textBoxVersionRevision";
            // 
            // panelVersion
            // 
            this.panelVersion.Controls.Add(this.textBoxVersionMajor);
            this.panelVersion.Controls.Add(this.textBoxVersionRevision);
            this.panelVersion.Controls.Add(this.labelDotOne);
            this.panelVersion.Controls.Add(this.labelDotThree);
            this.panelVersion.Controls.Add(this.textBoxVersionMinor);
            this.panelVersion.Controls.Add(this.textBoxVersionBuild);
            this.panelVersion.Controls.Add(this.labelDotTwo);
            resources.ApplyResources(this.panelVersion, "panelVersion");
            this.panelVersion.Name = "panelVersion";
            // 
            // labelSummaryExample
            // 
            resources.ApplyResources(this.labelSummaryExample, "labelSummaryExample");
            this.labelSummaryExample.ForeColor = System.Drawing.SystemColors.GrayText;
            this.labelSummaryExample.Name = "labelSummaryExample";
            // 
            // labelDescription
            // 
            resources.ApplyResources(this.labelDescription, "labelDescription");
            this.labelDescription.ForeColor = System.Drawing.SystemColors.GrayText;
            this.labelDescription.Name = "labelDescription";
            // 
            // labelRevisionNotesExample
            // 
            resources.ApplyResources(this.labelRevisionNotesExample, "labelRevisionNotesExample");
            this.labelRevisionNotesExample.ForeColor = System.Drawing.SystemColors.GrayText;
            this.labelRevisionNotesExample.Name = "labelRevisionNotesExample";
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelRevisionNotesExample);
            this.Controls.Add(this.labelDescription);
            this.Controls.Add(this.labelSummaryExample);
            this.Controls.Add(this.panelVersion);
            this.Controls.Add(this.textBoxDomainNames);
            this.Controls.Add(this.labelDomain);
            this.Controls.Add(this.checkBoxBuild);
            this.Controls.Add(this.buttonBrowse);
            this.Controls.Add(this.textBoxScreenshot);
            this.Controls.Add(this.labelScreenshot);
            this.Controls.Add(this.textBoxDescription);
            this.Controls.Add(this.labelFull);
            this.Controls.Add(this.textBoxSummary);
            this.Controls.Add(this.labelSummary);
            this.Controls.Add(this.textBoxWebsite);
            this.Controls.Add(this.labelWebsite);
            this.Controls.Add(this.labelVersion);
            this.Controls.Add(this.comboBoxVersion);
            this.Controls.Add(this.labelApp);
            this.Controls.Add(this.comboBoxApp);
            this.Controls.Add(this.textBoxRevisionNotes);
            this.Controls.Add(this.labelNotes);
            this.Controls.Add(this.pictureBox1);
            this.Name = "ApplicationPage";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.panelVersion.ResumeLayout(false);
            this.panelVersion.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion Component Designer generated code
    }
}
