/*
 * Shows the page seen after a successful push, with Back and Cancel disabled. The designer link
 * area (6, 4) covers "here" in "Click here...", and clicking it asks for the login again. The link
 * opens the portal root, or the server domain when no portal root is set. For the portal.example
 * host it opens that root itself; for any other host it opens /admin/hub/ on it.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Braretro.Common.Shared;
using TelvoVex.Common;
using TelvoVex.Common.Utility;
using TelvoVex.UI.Wizard.Common;

namespace TelvoVex.UI.Wizard.PushToHub
{
    public class PushSuccess : WizardPageControl
    {
        public PushSuccess(WizardBase wizard) : base(wizard)
        {
            InitializeComponent();
            DisableBackButton = true;
            DisableCancelButton = true;

            image.Image = StudioSettings.BrandingImages.GetImage("PublishToWeb");
        }

        public override WizardPageResult BeginStep()
        {
            return base.BeginStep();
        }

        private void successText_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // No login means the click does nothing.
            StudioCredential cred = LoginControl.TryGetLogin(_wizard.WizardForm, null);
            if (cred == null)
            {
                return;
            }

            bool isBraretroNet = cred.Server.Domain.Host.Equals("portal.example", System.StringComparison.OrdinalIgnoreCase);
            var uri = new System.Uri(cred.Server.PortalRoot ?? cred.Server.Domain, isBraretroNet ? "" : "/admin/hub/");

            TelvoVex.Common.Utility.Util.OpenUrl(uri.AbsoluteUri);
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PushSuccess));
            this.labelHeadingConfig = new System.Windows.Forms.Label();
            this.image = new System.Windows.Forms.PictureBox();
            this.labelBody = new System.Windows.Forms.Label();
            this.successText = new System.Windows.Forms.LinkLabel();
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
            this.labelHeadingConfig.Size = new System.Drawing.Size(155, 28);
            this.labelHeadingConfig.TabIndex = 14;
            this.labelHeadingConfig.Text = "Push succeeded!";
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
            // labelBody
            // 
            this.labelBody.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelBody.Location = new System.Drawing.Point(170, 61);
            this.labelBody.Name = "labelBody";
            this.labelBody.Size = new System.Drawing.Size(565, 18);
            this.labelBody.TabIndex = 15;
            // 
            // successText
            // 
            this.successText.AutoSize = true;
            this.successText.LinkArea = new System.Windows.Forms.LinkArea(6, 4);
            this.successText.Location = new System.Drawing.Point(174, 65);
            this.successText.Name = "successText";
            this.successText.Size = new System.Drawing.Size(244, 21);
            this.successText.TabIndex = 16;
            this.successText.TabStop = true;
            this.successText.Text = "Click here to view and manage your images.";
            this.successText.UseCompatibleTextRendering = true;
            this.successText.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.successText_LinkClicked);
            // 
            // PushSuccess
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.successText);
            this.Controls.Add(this.labelBody);
            this.Controls.Add(this.labelHeadingConfig);
            this.Controls.Add(this.image);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Name = "PushSuccess";
            this.Size = new System.Drawing.Size(833, 425);
            ((System.ComponentModel.ISupportInitialize)(this.image)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private IContainer components = null;
        private Label labelHeadingConfig;
        private PictureBox image;
        private Label labelBody;
        private LinkLabel successText;
    }
}
