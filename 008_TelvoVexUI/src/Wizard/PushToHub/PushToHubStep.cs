/*
 * Performs the push to the server. `BeginStep` stores a login and returns Skip. `ToNext` then
 * builds and publishes the layers chosen on the shared `CollectMetaStep`, and on a missing login
 * or a failed publish it replaces `NextPage` with a `PushFail` page.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PelvaZa.Config;
using Braretro.Common.Shared;
using TelvoVex.Common;
using TelvoVex.Common.Utility;
using TelvoVex.UI.Publish;
using TelvoVex.UI.Wizard.Common;

namespace TelvoVex.UI.Wizard.PushToHub
{
    public class PushToHubStep : WizardPageControl
    {
        readonly IConfigApp _app;
        Credential _cred;
        /// <summary>
        /// The same instance the wizard uses as its metadata page. Its `IncludedLayers` and
        /// `ShouldMergeLayers` decide what gets published.
        /// </summary>
        CollectMetaStep _metaStep;

        public PushToHubStep(WizardBase wizard, IConfigApp app, CollectMetaStep metaStep)
            : base(wizard)
        {
            InitializeComponent();
            image.Image = StudioSettings.BrandingImages.GetImage("PublishToWeb");
            labelHeadingConfig.Text = string.Format("Pushing to {0} Server", StringTable.Get("BrandName"));
            _app = app;
            _metaStep = metaStep;
        }

        public override WizardPageResult BeginStep()
        {
            _cred = LoginControl.TryGetLogin(_wizard.WizardForm, null);
            // No publishing happens here; it happens only in `ToNext`.
            return WizardPageResult.Skip;
        }

        public override WizardPageResult ToNext()
        {
            // The base result is returned on every path, even when it is not Ok, and failures
            // change only `NextPage`.
            WizardPageResult result = base.ToNext();

            if (_cred == null)
            {
                NextPage = new PushFail(Wizard, PublishResult.Error("Invalid login"));
                return result;
            }

            PublishResult publishResult = _PublishApp();

            if (publishResult.IsSuccess)
            {
                return result;
            }

            NextPage = new PushFail(Wizard, publishResult);

            return result;
        }

        private PublishResult _PublishApp()
        {
            // Creates a server publish bound to the stored credential and disposes it after
            // `BuildAndPublish` returns.
            using (Publish.Publish publish = Publish.Publish.CreatePublishToServer(WizardForm, _app, _cred))
            {
                return publish.BuildAndPublish(_metaStep.IncludedLayers, _metaStep.ShouldMergeLayers);
            }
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PushToHubStep));
            this.image = new System.Windows.Forms.PictureBox();
            this.labelHeadingConfig = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.image)).BeginInit();
            this.SuspendLayout();
            // 
            // image
            // 
            this.image.Image = ((System.Drawing.Image)(resources.GetObject("image.Image")));
            this.image.InitialImage = null;
            this.image.Location = new System.Drawing.Point(13, 18);
            this.image.Name = "image";
            this.image.Size = new System.Drawing.Size(149, 148);
            this.image.TabIndex = 0;
            this.image.TabStop = false;
            // 
            // labelHeadingConfig
            // 
            this.labelHeadingConfig.AutoSize = true;
            this.labelHeadingConfig.Font = new System.Drawing.Font("Segoe UI", 15F);
            this.labelHeadingConfig.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(110)))), ((int)(((byte)(157)))));
            this.labelHeadingConfig.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelHeadingConfig.Location = new System.Drawing.Point(173, 24);
            this.labelHeadingConfig.Margin = new System.Windows.Forms.Padding(3, 0, 3, 15);
            this.labelHeadingConfig.Name = "labelHeadingConfig";
            this.labelHeadingConfig.Size = new System.Drawing.Size(206, 28);
            this.labelHeadingConfig.TabIndex = 0;
            this.labelHeadingConfig.Text = "Pushing to portal.example...";
            // 
            // PushToHubStep
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelHeadingConfig);
            this.Controls.Add(this.image);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Name = "PushToHubStep";
            this.Size = new System.Drawing.Size(833, 425);
            ((System.ComponentModel.ISupportInitialize)(this.image)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private IContainer components = null;
        private PictureBox image;
        private Label labelHeadingConfig;
    }
}
