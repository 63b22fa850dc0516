/*
 * Wizard page that collects an image reference from namespace, name and release boxes and decides
 * how each configuration layer gets its own reference. Every text edit or merge toggle first runs
 * _UpdateLayerMeta, which rewrites the grid rows from the boxes, and then _Validate, which parses
 * the combined reference into Image and sets CanContinue. With merging on, all included layers
 * share that one Image; with it off, each row parses its own fields, and the grid check rejects
 * unparsable or duplicate references. The grid's DataSource must stay a List<LayerDataItem>, since
 * several members cast it back to that type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Braretro.Client.Controls;
using Braretro.Cmd;
using Braretro.Cmd.Images;
using PelvaZa.Config;
using Braretro.Common.Shared;
using Braretro.Common.Utility.Win32;
using TelvoVex.Common;
using ErrorProvider = System.Windows.Forms.ErrorProvider;
using Image = Braretro.Cmd.Images.Image;

namespace TelvoVex.UI.Wizard.Common
{
    public partial class BaseCollectMetaStep : WizardPageControl
    {
        /// <summary>
        /// Leaves every control uncreated; only the constructor below calls InitializeComponent.
        /// </summary>
        public BaseCollectMetaStep()
        {
        }

        public BaseCollectMetaStep(WizardBase wizard, Configuration config, bool showLoginServer) : base(wizard)
        {
            InitializeComponent();

            image.Image = GetIcon();

            if (showLoginServer)
            {
                _SetServerLinkText();
            }
            else
            {
                serverLink.Visible = false;
            }

            // Each layer starts included, with null namespace, name and release until the first
            // text edit or merge toggle runs _UpdateLayerMeta.
            var layerItems = new List<LayerDataItem>();

            foreach (var layer in config.Layers)
            {
                layerItems.Add(new LayerDataItem(layer));
            }

            // This replaces the designer's binding source with a plain list, which is why
            // _UpdateLayerMeta must call Refresh after changing items.
            layersGrid.DataSource = layerItems;

            // Sets CanContinue at once, so the page starts blocked while the name box is empty,
            // provided Image.Parse rejects an empty name.
            _Validate();
        }

        /// <summary>
        /// Holds the reference parsed from the three boxes, or null when parsing fails; merged
        /// layers all use this value.
        /// </summary>
        protected Image Image { get; set; }

        public bool ShouldMergeLayers
        {
            get { return mergeLayers.Checked; }
        }

        public List<LayerMeta> IncludedLayers
        {
            get
            {
                // Only rows whose Include box is ticked are returned, so unticking every row
                // yields an empty list.
                var dataItems = from d in layersGrid.DataSource as List<LayerDataItem> where d.Include select d;

                // With merging on every layer gets the same top-level Image; with it off each
                // row's own fields are parsed through GetImage.
                return ShouldMergeLayers
                    ? (from d in dataItems select new LayerMeta(d.LayerName, Image)).ToList()
                    : (from d in dataItems select new LayerMeta(d.LayerName, d.GetImage())).ToList();
            }
        } 

        /// <summary>
        /// A null argument leaves its box untouched, while an empty string clears it; each real
        /// change fires TextChanged and so revalidates the page.
        /// </summary>
        protected void SetMetadata(string ns, string name, string release)
        {
            if (ns != null)
            {
                textBoxNamespace.Text = ns;
            }

            if (name != null)
            {
                this.name.Text = name;
            }

            if (release != null)
            {
                this.release.Text = release;
            }
        }

        protected virtual System.Drawing.Image GetIcon()
        {
            return StudioSettings.BrandingImages.GetImage("PublishToWeb");
        }

        private void serverLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            var wasRemember = LoginManager.GetCredentials();
            // The stored credentials are cleared before prompting and put back if the login is
            // cancelled (null), so a cancelled change keeps the previous server.
            LoginManager.Remember(null);

            var login = LoginControl.TryGetLogin(_wizard.WizardForm, null);

            if (login == null)
            {
                LoginManager.Remember(wasRemember);
            }

            _SetServerLinkText();
        }

        private void _SetServerLinkText()
        {
            var cred = LoginManager.GetCredentials();

            if (cred == null)
            {
                serverLink.Text = "Login to publish.";
                // With no credentials the whole text is a prompt and only the first five
                // characters, "Login", are clickable.
                serverLink.LinkArea = new LinkArea(0, "Login".Length);
            }
            else
            {
                // The host comes from PortalRoot when set, else from Domain; for host h.example
                // the text reads "Publishing to h.example (change)." and LastIndexOf finds the
                // final "change", even when the host itself contains that word.
                serverLink.Text = string.Format("Publishing to {0} (change).", (cred.Server.PortalRoot ?? cred.Server.Domain).Host);
                var index = serverLink.Text.LastIndexOf("change");
                serverLink.LinkArea = new LinkArea(index, "change".Length);
            }
        }

        private void _TextChanged(object sender, EventArgs e)
        {
            // Layer rows are refreshed before validation because _ValidateLayersGrid parses the
            // row values.
            _UpdateLayerMeta();
            _Validate();
        }

        private void _Validate()
        {
            var image = _CreateImage(textBoxNamespace.Text, name.Text, release.Text);
            Image = image.IsSuccess ? image.Value : null;

            // The top-level reference must parse even when merging is off, so a bad name box
            // blocks the page in both modes.
            CanContinue = image.IsSuccess && _ValidateLayersGrid();
        }

        #region Create images

        /// <summary>
        /// Builds "ns/name:release", leaving out the slash or colon part when ns or release is
        /// empty; for example "lib", "app", "2.5" gives "lib/app:2.5", and "", "app", "" gives
        /// "app".
        /// </summary>
        private static Return<Image> _CreateImage(string ns, string name, string release)
        {
            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrEmpty(ns))
            {
                sb.AppendFormat("{0}/", ns);
            }

            sb.Append(name);

            if (!string.IsNullOrEmpty(release))
            {
                sb.AppendFormat(":{0}", release);
            }

            return Image.Parse(sb.ToString(), null, false);
        }

        #endregion

        #region Update layer metadata

        private void _UpdateLayerMeta()
        {
            if (mergeLayers.Checked)
            {
                //Do not update if we are merging layers since we are using the metadata below for this instead of each layers metadata.
                //We need to get rid of this value (it still is visible) so it is no confusion, and cannot really be used into 
                foreach (var item in layersGrid.DataSource as List<LayerDataItem>)
                {
                    item.Namespace = null;
                    item.Name = null;
                    item.Release = null;
                }
            }
            else
            {
                // Any edits made in the grid are overwritten here whenever a box or the merge
                // toggle changes.
                foreach (var item in layersGrid.DataSource as List<LayerDataItem>)
                {
                    item.Namespace = textBoxNamespace.Text;

                    // With an empty name box each row takes its layer's name; a layer named
                    // "Default" takes the box name; any other layer gets the box name plus its
                    // own, so "app" and layer "Tools" give "app-Tools" before sanitizing.
                    if (string.IsNullOrEmpty(name.Text))
                    {
                        item.Name = item.Layer.Name;
                    }
                    else if (item.Layer.Name == "Default")
                    {
                        item.Name = name.Text;
                    }
                    else
                    {
                        item.Name = name.Text + "-" + item.Layer.Name;
                    }

                    item.Name = Braretro.Cmd.Images.Name.SanitizeName(item.Name);

                    item.Release = release.Text;
                }
            }    

            // A List does not raise change notifications, so the grid shows the new values only
            // after an explicit refresh.
            layersGrid.Refresh();

            //Update the editability of each layer in the grid
            foreach (DataGridViewColumn col in layersGrid.Columns)
            {
                // Only the three metadata columns change; Layer stays read-only from the designer,
                // and Include stays editable in both modes.
                if (col.DataPropertyName == "Namespace" || col.DataPropertyName == "Name" || col.DataPropertyName == "Release")
                { 
                    col.ReadOnly = mergeLayers.Checked;
                }
            }
        }

        #endregion

        #region Pattern Layers

        private void namespace_Validating(object sender, CancelEventArgs e)
        {
            string errorMsg = null;

            string ns = textBoxNamespace.Text;

            // Namespace is optional
            var nsRet = Namespace.Parse(ns, "image name");

            if (nsRet.IsFailure)
            {
                errorMsg = _RemoveErrorMarks(nsRet.ErrorMsg);
            }

            // Passing a null message clears the icon; e.Cancel is never set, so focus can leave a
            // box with a bad value.
            errorProvider.SetError(textBoxNamespace, errorMsg);
        }

        private void name_Validating(object sender, CancelEventArgs e)
        {
            string errorMsg = null;

            string name = this.name.Text;

            if (string.IsNullOrEmpty(name))
            {
                // An empty name is reported directly, without calling Name.Parse.
                errorMsg = Resources.ImageNameMissing;
            }
            else
            {
                var nameRet = Braretro.Cmd.Images.Name.Parse(name);

                if (nameRet.IsFailure)
                {
                    errorMsg = _RemoveErrorMarks(nameRet.ErrorMsg);
                }
            }

            errorProvider.SetError(this.name, errorMsg);
        }

        private void tag_Validating(object sender, CancelEventArgs e)
        {
            string errorMsg = null;

            var releaseRet = Release.Parse(release.Text, true);

            if (releaseRet.IsFailure)
            {
                errorMsg = _RemoveErrorMarks(releaseRet.ErrorMsg);
            }

            errorProvider.SetError(release, errorMsg);
        }

        private string _RemoveErrorMarks(string errorMsg)
        {
            // Strips the <e> and </e> marks from parser messages, so "bad <e>x</e>" becomes "bad
            // x".
            return System.Text.RegularExpressions.Regex.Replace(errorMsg, "</?e>", "");
        }

        #endregion

        #region Layers

        private void mergeLayers_CheckedChanged(object sender, EventArgs e)
        {
            _UpdateLayerMeta();
            _Validate();
        }

        private void layersGrid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            _Validate();
        }
        
        private void layersGrid_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // Cell 0 is the Include check box, so only rows that are included are checked.
            var currentCell = layersGrid.Rows[e.RowIndex].Cells[0];
            DataGridViewColumn column = layersGrid.Columns[e.ColumnIndex];

            // Read-only columns are skipped, which covers Layer always and the three metadata
            // columns while merging; the Include column matches no branch and clears the grid
            // error.
            if (!column.ReadOnly && ((bool)currentCell.Value))
            {
                string errorMsg = null;

                if (column.DataPropertyName == "Namespace")
                {
                    var nsRet = Namespace.Parse(e.FormattedValue as string, "image name");
                    if (nsRet.IsFailure)
                    {
                        // Cancelling keeps the user in the cell until the value parses.
                        e.Cancel = true;
                        errorMsg = _RemoveErrorMarks(nsRet.ErrorMsg);
                    }
                }
                else if (column.DataPropertyName == "Name")
                {
                    var nameRet = Braretro.Cmd.Images.Name.Parse(e.FormattedValue as string);
                    if (nameRet.IsFailure)
                    {
                        e.Cancel = true;
                        errorMsg = _RemoveErrorMarks(nameRet.ErrorMsg);
                    }
                }
                else if (column.DataPropertyName == "Release")
                {
                    var tagRet = Release.Parse(e.FormattedValue as string, true);
                    if (tagRet.IsFailure)
                    {
                        e.Cancel = true;
                        errorMsg = _RemoveErrorMarks(tagRet.ErrorMsg);
                    }
                }

                errorProvider.SetError(layersGrid, errorMsg);
            }
        }

        private bool _ValidateLayersGrid()
        {
            //Early out on an error - no selected layers
            var includedLayers = IncludedLayers;

            // This check comes first, so with nothing included no other grid error is shown.
            if (!includedLayers.Any())
            {
                errorProvider.SetError(layersGrid, "At least one layer must be selected");
                return false;
            }

            //If we are in the merged layer case, we can return early since that case has its own image and is validated earlier.
            //Short circuits the rest of this.
            if (!ShouldMergeLayers)
            {
                // Only the first unparsable row is reported; later ones appear after it is fixed.
                var firstFailedLayer = includedLayers.Where(l => l.Image.IsFailure).FirstOrDefault();
                if (firstFailedLayer != null)
                {
                    errorProvider.SetError(layersGrid, _RemoveErrorMarks(firstFailedLayer.Image.ErrorMsg));
                    return false;
                }

                // The comparison ignores case, so "app-Tools" and "APP-tools" count as the same
                // reference.
                var dupChecker = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var layer in includedLayers)
                {
                    var imageString = layer.Image.Value.ToString();
                    if (dupChecker.Contains(imageString))
                    {
                        errorProvider.SetError(layersGrid, "Duplicate layer ID: " + imageString);
                        return false;
                    }
                    dupChecker.Add(imageString);
                }
            }

            // Clears any message left by an earlier failure or a cell edit.
            errorProvider.SetError(layersGrid, null);
            return true;
        }

        #endregion

        /// <summary>
        /// Row model bound to the grid, whose columns match its properties by DataPropertyName;
        /// Layer must not be null, since LayerName and ToString read it.
        /// </summary>
        public class LayerDataItem
        {
            public Layer Layer { get; set; }
            public string LayerName => Layer.Name;
            public bool Include { get; set; }

            public string Namespace { get; set; }
            public string Name { get; set; }
            public string Release { get; set; }

            public LayerDataItem(Layer layer)
            {
                Include = true;
                Layer = layer;
            }

            public Return<Image> GetImage()
            {
                // Uses the same composition as the text boxes, so a row with all fields null
                // parses an empty reference.
                return _CreateImage(Namespace, Name, Release);
            }

            public override string ToString()
            {
                return Layer.ToString();
            }
        }
    }
}
