/*
 * Lets the user paste a license certificate into a dialog that is hosted by a WindowBase parent
 * and driven by the parent's shared action button. On load the control fills the text box with the
 * default certificate's XML and wires the action button to ActionButton_Click. The button is
 * enabled only while the text is non-empty and differs from what was loaded. On click the text is
 * parsed and checked against the product code and public key, then checked for expiry. A passing
 * certificate is exposed through LicenseCertificate and closes the parent with a true result.
 */
namespace TelvoVex.UI.Login {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    
    using TelvoVex.UI.Controls;

    internal partial class LicenseControl : UserControl
    {
        private WindowBase _parent;
        private string _publisher, _productCode, _publicKey;
        private Action _onBraretroLoginButtonPressed;

        private string _originalValue;

        public TelvoVex.Licensing.LicenseCertificate LicenseCertificate { get; private set; }
        /// <summary>
        /// The constructor replaces this initial certificate with the default it is given, which
        /// may be null.
        /// </summary>
        private TelvoVex.Licensing.LicenseCertificate _licenseCert = TelvoVex.Licensing.LicenseCertificate.CreateLicenseCert_ClientSide();

        public LicenseControl(WindowBase parent,
                              TelvoVex.Licensing.LicenseCertificate defaultLicense,
                              string productCode, string publicKey, string publisher,
                              Action onBraretroLoginButtonPressed)
        {
            this.InitializeComponent();

            _parent                      = parent;
            _productCode                 = productCode;
            _publicKey                   = publicKey;
            _publisher                   = publisher;
            _licenseCert                 = defaultLicense;
            _onBraretroLoginButtonPressed   = onBraretroLoginButtonPressed;

            // Without a login callback the turbonetControls area is collapsed.
            if (_onBraretroLoginButtonPressed == null)
                this.turbonetControls.Visibility = Visibility.Collapsed;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The parent's shared action button is relabelled and routed to this control;
            // OnVisualParentChanged removes the handler again.
            _parent.SetActionButtonText("OK");
            _parent.SetActionButtonHandler(ActionButton_Click);

            this.validator.Visibility = Visibility.Collapsed;

            if (null != _licenseCert)
                this.license.Text = _licenseCert.ToXmlString(System.Xml.Formatting.Indented, _publisher);
            else
                this.license.Text = String.Empty;
            // The loaded text is kept so the action button stays disabled until the user actually
            // changes it.
            _originalValue = this.license.Text;

            // set the state of the action button
            _SetActionButtonEnabledIf();
        }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            // Unhooks the handler added in UserControl_Loaded so the parent's action button stops
            // calling into this control.
            _parent.RemoveActionButtonHandler(ActionButton_Click);

            base.OnVisualParentChanged(oldParent);
        }
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input trims to empty, so nothing is parsed, validated or stored.
            var key = this.license.Text.Trim();

            if (!String.IsNullOrEmpty(key))
            {
                // ReadFromString is called on the default certificate when one was given, and
                // otherwise on a new client-side one.
                var licenseCert = _licenseCert ?? TelvoVex.Licensing.LicenseCertificate.CreateLicenseCert_ClientSide();
                licenseCert.ReadFromString(key);

                // verify the license cert was issued legitimately
                if (!licenseCert.IsValid(_productCode, 
                                         _publicKey,
                                         TelvoVex.Common.CommonSettings.AcceptProductCodeALL,
                                         TelvoVex.Common.CommonSettings.RequiresAccount))
                {
                    this.validator.Text = TelvoVex.UI.Resources.MsgSiteLicenseEnteredInvalid;
                    this.validator.Visibility = Visibility.Visible;
                }
                // check expiration
                else if (licenseCert.IsExpired)
                {
                    this.validator.Text = TelvoVex.UI.Resources.MsgSiteLicenseEnteredExpired;
                    this.validator.Visibility = Visibility.Visible;
                }
                else
                {
                    // Only a license that passes both checks is published through
                    // LicenseCertificate and closes the dialog with a true result.
                    this.LicenseCertificate = licenseCert;

                    _parent.DialogResult = true;
                    _parent.Close();
                }
            }
            // else ... no need to change anything ... just exit (same as cancel really)

            e.Handled = true;
        }

        //
        // UI Events
        //  - Loaded
        //  - TextChanged
        private void _SetActionButtonEnabledIf()
        {
            // For example, with loaded text L, leaving L untouched or clearing the box disables
            // the button, while any other non-empty text enables it. Unlike ActionButton_Click,
            // this comparison does not trim.
            bool changed = !String.IsNullOrEmpty(this.license.Text) && (this.license.Text != _originalValue);

            _parent.SetActionButtonEnabled(changed);
        }
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            _onBraretroLoginButtonPressed.Invoke();
        }
        private void License_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs again on every edit so the action button follows the current text.
            _SetActionButtonEnabledIf();
        }
    }
}
