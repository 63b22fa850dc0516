/*
 * Runs the metadata page of the publish-to-local-repository wizard and publishes from it. When
 * leaving the page, `ToNext` first lets the base page validate the metadata. It then looks in the
 * local repository for images that already use the chosen names and asks the user whether to
 * overwrite them. Next it builds and publishes synchronously. If publishing fails, it sends the
 * wizard to a `FailedPublish` page instead of the page that would normally follow.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using PelvaZa.Config;
using Braretro.Common.Logging;
using TelvoVex.Common;
using TelvoVex.Common.Container;
using TelvoVex.Common.Utility;
using TelvoVex.UI.Publish;
using TelvoVex.UI.Wizard.Common;

namespace TelvoVex.UI.Wizard.PublishToLocalRepository
{
    class CollectMetaStep : BaseCollectMetaStep
    {
        readonly IConfigApp _app;

        public CollectMetaStep(WizardBase wizard, IConfigApp app) : base(wizard, app.Config, false)
        {
            _app = app;
        }

        protected override Image GetIcon()
        {
            return StudioSettings.BrandingImages.GetImage("PublishToWeb");
        }

        public override WizardPageResult ToNext()
        {
            WizardPageResult result = base.ToNext();
            // Any result other than Ok from base validation is passed back unchanged, so no
            // conflict check or publish happens on invalid metadata.
            if (result != WizardPageResult.Ok)
            {
                return result;
            }

            string conflicts = _FindImageConflicts();
            // Both null and an empty string skip the prompt. If the user answers No, the step
            // returns Fail and nothing is published.
            if (!string.IsNullOrEmpty(conflicts) && !_AskConflict(conflicts))
            {
                return WizardPageResult.Fail;
            }

            // The whole build and publish runs here, inside `ToNext`, before the wizard leaves
            // this page.
            PublishResult publishResult = _PublishToLocalRepository();

            if (publishResult.IsSuccess)
            {
                return result;
            }

            // The step still returns Ok, but the replaced `NextPage` sends the wizard to the
            // failure page that carries the `PublishResult`.
            NextPage = new FailedPublish(Wizard, publishResult);

            return result;

        }

        /// <summary>
        /// When layers are merged, returns the single image name if it already exists and null
        /// otherwise. Otherwise it joins every included layer image that already exists; for
        /// example, existing layers a:1 and b:2 give "a:1, b:2". Any exception is logged and yields
        /// null, so `ToNext` publishes without asking.
        /// </summary>
        private string _FindImageConflicts()
        {
            try
            {
                if (ShouldMergeLayers)
                {
                    return ContainerUtil.LocalRepos.Exists(Image) ? Image.ToString() : null;
                }

                StringBuilder builder = new StringBuilder();
                foreach (LayerMeta layer in IncludedLayers)
                {
                    if (ContainerUtil.LocalRepos.Exists(layer.Image))
                    {
                        if (builder.Length > 0)
                        {
                            builder.Append(", ");
                        }

                        builder.Append(layer.Image.ToString());
                    }
                }

                return builder.ToString();
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while checking for duplication images: {0}", ex);
                return null;
            }
        }

        private bool _AskConflict(string conflicts)
        {
            string message = "The following image conflicts exist, do you want to overwrite?\n\n" + conflicts;

            return MessageBox.Show(this, message, CommonSettings.ProductNameFlavored, MessageBoxButtons.YesNo,
                       MessageBoxIcon.Exclamation) == DialogResult.Yes;
        }

        /// <summary>
        /// The `Publish` instance lives only for this one call and is disposed after
        /// `BuildAndPublish` returns.
        /// </summary>
        private PublishResult _PublishToLocalRepository()
        {
            using (Publish.Publish publish = Publish.Publish.CreatePublishToLocal(WizardForm, _app))
            {
                return publish.BuildAndPublish(IncludedLayers, ShouldMergeLayers);
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // CollectMetaStep
            // 
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Name = "CollectMetaStep";
            this.ResumeLayout(false);
        }
    }
}
