/*
 * Wizard page that publishes images to the local container repository once the metadata entered on
 * the page has been accepted. ToNext first lets the base class validate the input. It then checks
 * which target images already exist locally, asks the user before overwriting them, and builds and
 * publishes synchronously. A failed publish replaces NextPage with a failure page. The
 * IncludedLayers and ShouldMergeLayers values from the base page drive both the conflict check and
 * the publish.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using TelvoVex.Common;
using TelvoVex.Common.Container;
using TelvoVex.Common.Logging;
using TelvoVex.UI.Controls;
using TelvoVex.UI.Publish;
using TelvoVex.UI.Wizard.Common;
using PelvaZa.Config;

namespace TelvoVex.UI.Wizard.PublishToLocalRepository
{
    internal class CollectMetaStep : UI.Wizard.Common.BaseCollectMetaStep
    {
        private readonly IConfigApp _app;
        /// <summary>
        /// Keeps the app for the publish call and hands only its Config to the base page.
        /// </summary>
        public CollectMetaStep(WizardBase wizard, IConfigApp app) : base(wizard, app.Config, false)
        {
            _app = app;
        }

        protected override Image GetIcon()
        {
            return StudioSettings.BrandingImages.GetImage("PublishToWeb");
        }


        /// <summary>
        /// The order is: validate, find conflicts, confirm, publish. Declining the overwrite
        /// returns Fail before anything is built. A failed publish still returns the base result,
        /// so navigation continues to the failure page.
        /// </summary>
        public override WizardPageResult ToNext()
        {
            var ret = base.ToNext();
            if (ret != WizardPageResult.Ok)
            {
                // We didn't accept the values entered, so just return ret here
                return ret;
            }
            // If the conflict check threw, it returns null, which counts here as "no conflicts",
            // so publishing goes ahead without asking.
            string conflicts = _FindImageConflicts();
            if (!string.IsNullOrEmpty(conflicts))
            {
                if (!_AskConflict(conflicts))
                    return WizardPageResult.Fail;
            }
            var result = _PublishToLocalRepository();

            if (!result.IsSuccess)
            {
                NextPage = new FailedPublish(Wizard, result);
            }

            return ret;
        }

        /// <summary>
        /// In merged mode this returns the single image name if it exists, otherwise it falls
        /// through to null. In per-layer mode it returns the names of the layer images that exist,
        /// joined by ", ", or an empty string. For example, if layers a:1 and b:2 both exist, the
        /// result is "a:1, b:2". Any exception is logged and yields null.
        /// </summary>
        private string _FindImageConflicts()
        {
            try
            {
                if (ShouldMergeLayers)
                {
                    if (ContainerUtil.LocalRepos.Exists(Image))
                        return Image.ToString();
                }
                else
                {
                    var conflicts = new StringBuilder();
                    foreach (var layer in IncludedLayers)
                    {
                        if (ContainerUtil.LocalRepos.Exists(layer.Image))
                        {
                            // The separator goes only between entries, never before the first one.
                            if (conflicts.Length > 0)
                            {
                                conflicts.Append(", ");
                            }
                            conflicts.Append(layer.Image.ToString());
                        }
                    }

                    return conflicts.ToString();
                }
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error,"Exception while checking for duplication images: {0}", ex);
            }
            return null;
        }

        /// <summary>
        /// Returns true only when the user picks Yes in the warning dialog.
        /// </summary>
        private bool _AskConflict(string conflicts)
        {
            string message = "The following image conflicts exist, do you want to overwrite?\n\n" + conflicts;
            return MessageBox.Show(this, message, CommonSettings.ProductNameFlavored,
                                   MessageBoxButtons.YesNo,
                                   MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        private PublishResult _PublishToLocalRepository()
        {
            // The publisher is disposed as soon as BuildAndPublish returns or throws.
            using (var pub = Studio.UI.Publish.Publish.CreatePublishToLocal(
                WizardForm, _app))
            {
                return pub.BuildAndPublish(IncludedLayers, ShouldMergeLayers);
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Name = "CollectMetaStep";
            this.ResumeLayout(false);
        }
    }
}
