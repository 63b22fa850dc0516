/*
 * Lets the user paste a license certificate as XML and checks it against the product code and
 * public key. On success it stores the certificate in LicenseCertificate and closes the host
 * window with a true result. The control borrows the host WindowBase's action button: on Loaded it
 * labels it OK and attaches ActionButton_Click, and it detaches the handler when its visual parent
 * changes. The button is enabled only while the text differs from what was shown on load.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xml;

using TelvoVex.Common;
using TelvoVex.Licensing;
using TelvoVex.UI.Controls;

namespace TelvoVex.UI.Login
{
    /// <summary>
    /// Interaction logic for LicenseControl.xaml
    /// </summary>
    partial class LicenseControl : UserControl
    {
        private WindowBase _parent;
        public LicenseCertificate LicenseCertificate { get; private set; }

        private string _publisher;
        private string _productCode;
        private string _publicKey;
        private System.Action _onBraretroLoginButtonPressed;

        /// <summary>
        /// The constructor overwrites this with defaultLicense, which may be null;
        /// ActionButton_Click then falls back to a new client-side certificate.
        /// </summary>
        private LicenseCertificate _licenseCert = LicenseCertificate.CreateLicenseCert_ClientSide();
        private string _originalValue;

        public LicenseControl(WindowBase parent, LicenseCertificate defaultLicense, string productCode, string publicKey, string publisher, System.Action onBraretroLoginButtonPressed)
        {
            InitializeComponent();
            _parent = parent;
            _productCode = productCode;
            _publicKey = publicKey;
            _publisher = publisher;
            _licenseCert = defaultLicense;
            _onBraretroLoginButtonPressed = onBraretroLoginButtonPressed;

            if (_onBraretroLoginButtonPressed == null)
            {
                // LoginButton_Click invokes the callback without a null check, and this hides the
                // sign-in controls when there is no callback.
                turbonetControls.Visibility = Visibility.Collapsed;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Set the UI button function to what we need here
            _parent.SetActionButtonText("OK");
            _parent.SetActionButtonHandler(ActionButton_Click);

            validator.Visibility = Visibility.Collapsed; // Start out hidden

            if (_licenseCert != null)
            {
                license.Text = _licenseCert.ToXmlString(Formatting.Indented, _publisher);
            }
            else
            {
                license.Text = string.Empty;
            }

            // Setting license.Text above already raised TextChanged while _originalValue was still
            // unset, which could enable the button. Recording the baseline and recomputing here
            // resets that.
            _originalValue = license.Text;
            _SetActionButtonEnabledIf();
        }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            _parent.RemoveActionButtonHandler(ActionButton_Click);
            base.OnVisualParentChanged(oldParent);
        }

        private void ActionButton_Click(object sender, System.EventArgs e)
        {
            // Just make sure the text entered is valid (or null)
            string enteredLicense = license.Text.Trim();
            // Empty or whitespace-only text does nothing: no message is shown and the window stays
            // open.
            if (!string.IsNullOrEmpty(enteredLicense))
            {
                // When a default certificate was passed in, the entered text is read into that
                // same object rather than a new one.
                var licCert = _licenseCert ?? LicenseCertificate.CreateLicenseCert_ClientSide();
                licCert.ReadFromString(enteredLicense);

                if (!licCert.IsValid(_productCode, _publicKey, CommonSettings.AcceptProductCodeALL, CommonSettings.RequiresAccount))
                {
                    validator.Text = TelvoVex.UI.Resources.MsgSiteLicenseEnteredInvalid;
                    validator.Visibility = Visibility.Visible;
                    return;
                }

                if (licCert.IsExpired)
                {
                    validator.Text = TelvoVex.UI.Resources.MsgSiteLicenseEnteredExpired;
                    validator.Visibility = Visibility.Visible;
                    return;
                }

                // Licensed is valid and not expired
                LicenseCertificate = licCert;
                
                // Continue & close the window
                _parent.DialogResult = true;
                _parent.Close();
            }
        }

        private void _SetActionButtonEnabledIf()
        {
            // OK to save/close only if text has been changed
            bool enabled = !string.IsNullOrEmpty(license.Text) && license.Text != _originalValue;
            _parent.SetActionButtonEnabled(enabled);
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            _onBraretroLoginButtonPressed();
        }

        /// <summary>
        /// Text changed event handler which enables ok/close button if needed
        /// </summary>
        private void License_TextChanged(object sender, TextChangedEventArgs e)
        {
            _SetActionButtonEnabledIf();
        }
    }
}
