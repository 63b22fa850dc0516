/*
 * Shows the final error page for a failed publish or push, with Back and Cancel disabled. For
 * `KsyncMissing` it shows resource text and turns the word "here" into a link to an install page.
 * For other failures it shows the result's error message and keeps the designer text, whose link
 * area 26..33 covers "support" and opens the support URL from the string table. The link is moved
 * down to make room for each newline in the reason.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelvaZa.Config;
using TelvoVex.Common;
using TelvoVex.Common.Utility;
using TelvoVex.UI.Publish;
using TelvoVex.UI.Wizard.Common;

namespace TelvoVex.UI.Wizard.PushToHub
{
    public class PushFail : WizardPageControl
    {
        readonly PublishResult publishResult;

        public PushFail(WizardBase wizard, PublishResult publishResult) : base(wizard)
        {
            this.publishResult = publishResult;

            DisableBackButton = true;
            DisableCancelButton = true;
            InitializeComponent();
            image.Image = StudioSettings.BrandingImages.GetImage("PublishToWeb");

            if (publishResult.Result == PublishResult.ResultTypes.KsyncMissing)
            {
                errorReasonLabel.Text = Resources.KSyncMissing;
                errorLink.Text = Resources.KsyncDownload;

                // The `KsyncDownload` text must contain "here". A missing word gives -1, which
                // `LinkLabel` rejects as a `LinkArea` start.
                var linkStartIndex = errorLink.Text.IndexOf("here");
                errorLink.LinkArea = new LinkArea(linkStartIndex, "here".Length);
                errorLink.LinkClicked += downloadConsoleLabel_LinkClicked;
                errorLink.Refresh();
            }
            else
            {
                errorReasonLabel.Text = publishResult.ErrorMsg;

                errorLink.LinkClicked += unknownErrorLabel_LinkClicked;
            }
            
            // Each newline moves the link 16 pixels down; for example, two newlines move it 32
            // pixels.
            var newLines = errorReasonLabel.Text.Count((char c) => c == '\n');
            if (newLines > 0)
            {
                errorLink.Top += newLines * 16;
            }
        }

        private void unknownErrorLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Util.OpenUrl(StringTable.Get("SupportUrl"));
        }

        private static void downloadConsoleLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs args)
        {
            // This handler is static and uses no page state. It shows the wait cursor only while
            // `OpenUrl` runs.
            Cursor.Current = Cursors.WaitCursor;
            Util.OpenUrl("https://start.portal.example/install");
            Cursor.Current = Cursors.Default;
        }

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PushFail));
            this.labelHeadingConfig = new System.Windows.Forms.Label();
            this.image = new System.Windows.Forms.PictureBox();
            this.errorLink = new System.Windows.Forms.LinkLabel();
            this.errorReasonLabel = new System.Windows.Forms.LinkLabel();
            this.mainErrorLabel = new System.Windows.Forms.LinkLabel();
            ((System.ComponentModel.ISupportInitialize)(this.image)).BeginInit();
            this.SuspendLayout();
            // 
            // labelHeadingConfig
            // 
            this.labelHeadingConfig.AutoSize = true;
            this.labelHeadingConfig.Font = new System.Drawing.Font("Segoe UI", 15F);
            this.labelHeadingConfig.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(110)))), ((int)(((byte)(157)))));
            this.labelHeadingConfig.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelHeadingConfig.Location = new System.Drawing.Point(169, 22);
            this.labelHeadingConfig.Margin = new System.Windows.Forms.Padding(3, 0, 3, 15);
            this.labelHeadingConfig.Name = "labelHeadingConfig";
            this.labelHeadingConfig.Size = new System.Drawing.Size(128, 28);
            this.labelHeadingConfig.TabIndex = 14;
            this.labelHeadingConfig.Text = "Publish failed";
            // 
            // image
            // 
            this.image.Image = ((System.Drawing.Image)(resources.GetObject("image.Image")));
            this.image.InitialImage = null;
            this.image.Location = new System.Drawing.Point(13, 18);
            this.image.Name = "image";
            this.image.Size = new System.Drawing.Size(149, 148);
            this.image.TabIndex = 13;
            this.image.TabStop = false;
            // 
            // errorLink
            // 
            this.errorLink.AutoSize = true;
            this.errorLink.LinkArea = new System.Windows.Forms.LinkArea(26, 7);
            this.errorLink.Location = new System.Drawing.Point(174, 128);
            this.errorLink.Name = "errorLink";
            this.errorLink.Size = new System.Drawing.Size(295, 21);
            this.errorLink.TabIndex = 16;
            this.errorLink.TabStop = true;
            this.errorLink.Text = "Please try again or visit support for further assistance.";
            this.errorLink.UseCompatibleTextRendering = true;
            // 
            // errorReasonLabel
            // 
            this.errorReasonLabel.AutoSize = true;
            this.errorReasonLabel.LinkArea = new System.Windows.Forms.LinkArea(0, 0);
            this.errorReasonLabel.Location = new System.Drawing.Point(171, 93);
            this.errorReasonLabel.Name = "errorReasonLabel";
            this.errorReasonLabel.Size = new System.Drawing.Size(60, 15);
            this.errorReasonLabel.TabIndex = 18;
            this.errorReasonLabel.Text = "{REASON}";
            // 
            // mainErrorLabel
            // 
            this.mainErrorLabel.AutoSize = true;
            this.mainErrorLabel.LinkArea = new System.Windows.Forms.LinkArea(0, 0);
            this.mainErrorLabel.Location = new System.Drawing.Point(171, 65);
            this.mainErrorLabel.Name = "mainErrorLabel";
            this.mainErrorLabel.Size = new System.Drawing.Size(236, 15);
            this.mainErrorLabel.TabIndex = 19;
            this.mainErrorLabel.Text = "An error occurred while pushing the image:";
            // 
            // PushFail
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.mainErrorLabel);
            this.Controls.Add(this.errorReasonLabel);
            this.Controls.Add(this.errorLink);
            this.Controls.Add(this.labelHeadingConfig);
            this.Controls.Add(this.image);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Name = "PushFail";
            this.Size = new System.Drawing.Size(833, 425);
            ((System.ComponentModel.ISupportInitialize)(this.image)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private IContainer components = null;
        private Label labelHeadingConfig;
        private PictureBox image;
        private LinkLabel errorLink;
        private LinkLabel errorReasonLabel;
        private LinkLabel mainErrorLabel;
    }
}
