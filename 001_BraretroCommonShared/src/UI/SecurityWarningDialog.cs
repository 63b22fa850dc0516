/*
 * Asks the user whether to run an item, showing its name, publisher and location; Run closes with
 * Yes and Cancel with No. The static Show builds the dialog, fills the properties, hides the
 * publisher row for an unverified certificate, then sets the checkbox flags, whose setters call
 * _PlaceOptionalComponents to stack the checkboxes and grow the form. The publisher row must be
 * settled before those setters run, because placement picks its anchor from it. Checkbox states
 * come back through out parameters after the dialog closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Braretro.Common.Shared.Properties;

namespace Braretro.Common.Shared.UI
{
    public class SecurityWarningDialog : TopMostForm
    {
        /// <summary>
        /// Form height with no optional checkbox; _PlaceOptionalComponents adds checkbox space to
        /// this on every call, so repeated calls do not accumulate.
        /// </summary>
        const int c_BaseHeight = 268;
        const int c_OptionalComponentVerticalMargin = 20;
        const int c_OptionalComponentHorizontalMargin = 4;
        bool _fShowTrustAllAppsCheckbox = false;
        bool _fShowApplyToAllUsersCheckbox = false;
        private System.ComponentModel.IContainer components;
        private Label lblText;
        private Panel pnlHorizonalLine;
        private Label lblNameCaption;
        private Label lblPublisherCaption;
        private Label lblFromCaption;
        private Label lblName;
        private Label lblPublisher;
        private Label lblLocation;
        private Button btnCancel;
        private Button btnRun;
        private PictureBox picWarningShield;
        private Label lblExplanation;
        private CheckBox chkTrustAllApps;
        private CheckBox chkApplyToAllUsers;

        /// <summary>
        /// Redeclares the inherited Name as the item name on screen, so assignments through this
        /// type, including the one in InitializeComponent, set lblName's text.
        /// </summary>
        public string Name
        {
            get { return lblName.Text; }
            set { lblName.Text = value; }
        }

        /// <summary>
        /// A null or empty publisher shows the unknown-publisher resource text instead of a blank
        /// row.
        /// </summary>
        public string Publisher
        {
            get { return lblPublisher.Text; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    lblPublisher.Text = Resources.SecurityWarning_UnknownPublisher;
                }
                else
                {
                    lblPublisher.Text = value;
                }
            }
        }

        /// <summary>
        /// Hides the inherited Location; through this type it sets the displayed source text, not
        /// the window position.
        /// </summary>
        public string Location
        {
            get { return lblLocation.Text; }
            set { lblLocation.Text = value; }
        }

        public bool TrustAllApps
        {
            get
            {
                return chkTrustAllApps.Checked;
            }
        }

        public bool ApplyToAllUsers
        {
            get
            {
                return chkApplyToAllUsers.Checked;
            }
        }

        /// <summary>
        /// Setting either flag re-runs placement at once, so the form height always matches the
        /// current pair of flags.
        /// </summary>
        public bool ShowTrustAllAppsCheckbox
        {
            get
            {
                return _fShowTrustAllAppsCheckbox;
            }
            set
            {
                _fShowTrustAllAppsCheckbox = value;
                _PlaceOptionalComponents();
            }
        }

        public bool ShowApplyToAllUsersCheckbox
        {
            get
            {
                return _fShowApplyToAllUsersCheckbox;
            }
            set
            {
                _fShowApplyToAllUsersCheckbox = value;
                _PlaceOptionalComponents();
            }
        }


        /// <summary>
        /// Captions and button texts come from resources, then the value column is placed after the
        /// widest caption.
        /// </summary>
        public SecurityWarningDialog()
        {
            InitializeComponent();

            Text                   = Resources.SecurityWarning_Title;
            lblText.Text           = Resources.SecurityWarning_Text;
            lblNameCaption.Text    = Resources.SecurityWarning_NameCaption;
            lblPublisherCaption.Text     = Resources.SecurityWarning_PublisherCaption;
            lblFromCaption.Text    = Resources.SecurityWarning_FromCaption;
            btnCancel.Text         = Resources.SecurityWarning_CancelButton;
            btnRun.Text            = Resources.SecurityWarning_RunButton;
            lblExplanation.Text    = Resources.SecurityWarning_Explanation;
            chkApplyToAllUsers.Text = Resources.SecurityWarning_ApplyToAll;
            chkTrustAllApps.Text   = Resources.SecurityWarning_TrustAllApps;
            chkTrustAllApps.CheckedChanged += _chkTrustAllApps_CheckedChanged;

            // Example: caption widths 40, 62 and 35 give 62; with the name caption at X 12 and a
            // left margin of 3, every value label starts at 12 + 62 + 3 = 77.
            int iCaptionWidth = Math.Max(lblNameCaption.Size.Width,
                                Math.Max(lblPublisherCaption.Size.Width, lblFromCaption.Size.Width));
            int iValueLeft = lblNameCaption.Location.X + iCaptionWidth + lblNameCaption.Margin.Left ;

            lblName.Location      = new Point(iValueLeft, lblName.Location.Y);
            lblPublisher.Location = new Point(iValueLeft, lblPublisher.Location.Y);
            lblLocation.Location  = new Point(iValueLeft, lblLocation.Location.Y);

            pnlHorizonalLine.Location =
                new Point(pnlHorizonalLine.Margin.Left, pnlHorizonalLine.Location.Y);

            pnlHorizonalLine.Width =
                ClientSize.Width - pnlHorizonalLine.Margin.Left - pnlHorizonalLine.Margin.Right;

            btnCancel.Focus();
        }

        /// <summary>
        /// Returns Yes for Run, No for Cancel, or whatever result closing the window another way
        /// gives; both out values are read after the dialog closes but before the using block
        /// disposes it.
        /// </summary>
        public static DialogResult Show(
            IntPtr          hwndParentWindow,
            string          sTitle,
            bool            fVerifiedCert,
            bool            fShowTrustAllAppsCheckbox,
            bool            fShowApplyToAllUsersCheckbox,
            string          sName,
            string          sPublisher,
            string          sLocation,
            out bool        fTrustAllApps,
            out bool        fApplyToAllUsers
            )
        {
            using( SecurityWarningDialog dlg = new SecurityWarningDialog() )
            {
                dlg.Text     = sTitle;
                dlg.TopMost  = true;
                dlg.Name     = sName;
                dlg.Location = sLocation;

                // Without a verified certificate the publisher row is hidden and the trust-all
                // checkbox gets its unverified wording.
                if( fVerifiedCert )
                {
                    dlg.Publisher = sPublisher;
                }
                else
                {
                    dlg.lblPublisher.Visible        = false;
                    dlg.lblPublisherCaption.Visible = false;

                    dlg.chkTrustAllApps.Text = Resources.SecurityWarning_TrustAllApps_Unverified;
                }

                // Runs after the publisher row is settled; the second setter's placement sees both
                // flags, so the final layout does not depend on this order.
                dlg.ShowApplyToAllUsersCheckbox = fShowApplyToAllUsersCheckbox;
                dlg.ShowTrustAllAppsCheckbox    = fShowTrustAllAppsCheckbox;
                dlg.ShowInTaskbar = false;

                DialogResult enResult = DialogResult.None;

                // With a parent handle the dialog is owned by that handle's top-level window,
                // found by FindRootWindow and wrapped as an IWin32Window, and is centred on it.
                if( hwndParentWindow != IntPtr.Zero )
                {
                    dlg.StartPosition  = FormStartPosition.CenterParent;

                    IntPtr hwndRoot    = Util.FindRootWindow(hwndParentWindow);
                    WindowWrapper wrap = new WindowWrapper(hwndRoot);

                    enResult = dlg.ShowDialog(wrap);
                }
                else
                {
                    dlg.StartPosition = FormStartPosition.CenterScreen;
                    enResult          = dlg.ShowDialog();
                }

                fTrustAllApps    = dlg.TrustAllApps;
                fApplyToAllUsers = dlg.ApplyToAllUsers;

                return enResult;
            }
        }

        /// <summary>
        /// While apply-to-all-users is visible, it is enabled only when trust-all is checked, and
        /// any trust-all change clears it.
        /// </summary>
        void _chkTrustAllApps_CheckedChanged(object sender, EventArgs e)
        {
            if( chkApplyToAllUsers.Visible )
            {
                chkApplyToAllUsers.Enabled = chkTrustAllApps.Checked;
                chkApplyToAllUsers.Checked = false;
            }
        }

        /// <summary>
        /// Anchors on the publisher caption, or the From caption when the publisher label is not
        /// visible. Example: anchor bottom 120 and checkboxes 17 high give tops 140 and 157 and a
        /// form height of 268 + 20 + 17 + 17 = 322.
        /// </summary>
        void _PlaceOptionalComponents()
        {
            System.Windows.Forms.Control control = lblPublisherCaption;
            if( !lblPublisher.Visible )
            {
                control = lblFromCaption;
            }

            int height = control.Bottom;
            int left   = control.Left + c_OptionalComponentHorizontalMargin;

            int nAdditionalSpace = c_OptionalComponentVerticalMargin;

            if ( _fShowTrustAllAppsCheckbox )
            {
                chkTrustAllApps.Visible = true;

                chkTrustAllApps.Left = left;
                chkTrustAllApps.Top  = height + nAdditionalSpace;

                nAdditionalSpace += chkTrustAllApps.Height;
            }

            if ( _fShowApplyToAllUsersCheckbox )
            {
                chkApplyToAllUsers.Visible = true;
                chkApplyToAllUsers.Enabled = false;

                chkApplyToAllUsers.Left = left;
                chkApplyToAllUsers.Top  = height + nAdditionalSpace;

                nAdditionalSpace += chkApplyToAllUsers.Height;
            }

            Height = c_BaseHeight + nAdditionalSpace;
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SecurityWarningDialog));
            this.pnlHorizonalLine = new System.Windows.Forms.Panel();
            this.lblText = new System.Windows.Forms.Label();
            this.lblNameCaption = new System.Windows.Forms.Label();
            this.lblPublisherCaption = new System.Windows.Forms.Label();
            this.lblFromCaption = new System.Windows.Forms.Label();
            this.lblName = new System.Windows.Forms.Label();
            this.lblPublisher = new System.Windows.Forms.Label();
            this.lblLocation = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnRun = new System.Windows.Forms.Button();
            this.picWarningShield = new System.Windows.Forms.PictureBox();
            this.lblExplanation = new System.Windows.Forms.Label();
            this.chkTrustAllApps = new System.Windows.Forms.CheckBox();
            this.chkApplyToAllUsers = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.picWarningShield)).BeginInit();
            this.SuspendLayout();
            //
            // pnlHorizonalLine
            //
            resources.ApplyResources(this.pnlHorizonalLine, "pnlHorizonalLine");
            this.pnlHorizonalLine.BackColor = System.Drawing.SystemColors.ControlDark;
            this.pnlHorizonalLine.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlHorizonalLine.Name = "pnlHorizonalLine";
            //
            // lblText
            //
            resources.ApplyResources(this.lblText, "lblText");
            this.lblText.Name = "lblText";
            //
            // lblNameCaption
            //
            resources.ApplyResources(this.lblNameCaption, "lblNameCaption");
            this.lblNameCaption.Name = "lblNameCaption";
            //
            // lblPublisherCaption
            //
            resources.ApplyResources(this.lblPublisherCaption, "lblPublisherCaption");
            this.lblPublisherCaption.Name = "lblPublisherCaption";
            //
            // lblFromCaption
            //
            resources.ApplyResources(this.lblFromCaption, "lblFromCaption");
            this.lblFromCaption.Name = "lblFromCaption";
            //
            // lblName
            //
            resources.ApplyResources(this.lblName, "lblName");
            this.lblName.Name = "lblName";
            //
            // lblPublisher
            //
            resources.ApplyResources(this.lblPublisher, "lblPublisher");
            this.lblPublisher.Name = "lblPublisher";
            //
            // lblLocation
            //
            resources.ApplyResources(this.lblLocation, "lblLocation");
            this.lblLocation.Name = "lblLocation";
            //
            // btnCancel
            //
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.No;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            //
            // btnRun
            //
            resources.ApplyResources(this.btnRun, "btnRun");
            this.btnRun.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.btnRun.Name = "btnRun";
            this.btnRun.UseVisualStyleBackColor = true;
            //
            // picWarningShield
            //
            resources.ApplyResources(this.picWarningShield, "picWarningShield");
            this.picWarningShield.Image = global::Braretro.Common.Shared.UI.Resources.SecurityWarningShield;
            this.picWarningShield.Name = "picWarningShield";
            this.picWarningShield.TabStop = false;
            //
            // lblExplanation
            //
            resources.ApplyResources(this.lblExplanation, "lblExplanation");
            this.lblExplanation.Name = "lblExplanation";
            //
            // chkTrustAllApps
            //
            resources.ApplyResources(this.chkTrustAllApps, "chkTrustAllApps");
            this.chkTrustAllApps.Name = "chkTrustAllApps";
            this.chkTrustAllApps.UseVisualStyleBackColor = true;
            //
            // chkApplyToAllUsers
            //
            resources.ApplyResources(this.chkApplyToAllUsers, "chkApplyToAllUsers");
            this.chkApplyToAllUsers.Name = "chkApplyToAllUsers";
            this.chkApplyToAllUsers.UseVisualStyleBackColor = true;
            //
            // SecurityWarningDialog
            //
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.chkApplyToAllUsers);
            this.Controls.Add(this.chkTrustAllApps);
            this.Controls.Add(this.lblExplanation);
            this.Controls.Add(this.picWarningShield);
            this.Controls.Add(this.btnRun);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.lblLocation);
            this.Controls.Add(this.lblPublisher);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.lblFromCaption);
            this.Controls.Add(this.lblPublisherCaption);
            this.Controls.Add(this.lblNameCaption);
            this.Controls.Add(this.pnlHorizonalLine);
            this.Controls.Add(this.lblText);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SecurityWarningDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.picWarningShield)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

    }
}
