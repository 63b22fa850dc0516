/*
 * A WPF panel that shows and edits the timebomb (trial expiration) settings held in
 * `_configApp.Config.Timebomb`. `RefreshSettings` fills the controls from that config, or from
 * license defaults when configuring is not allowed. While it runs, `_refreshing` makes the event
 * handlers return early. Each handler then writes one edited value back to the config and calls
 * `RefreshTitle`. `_UpdateControlState` enables the dependent panels from the check boxes. Date
 * entry is filtered keystroke by keystroke, then checked by `_GetDate` against `_maxExpiration`.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelvoVex.Common;
using PelvaZa.Config;

namespace TelvoVex.UI.EditorPanel
{
    public partial class LicensingPanelControl : UserControl
    {
        /// <summary>
        /// Guard set while `RefreshSettings` assigns control values, so the change handlers return
        /// before writing those values back into the config.
        /// </summary>
        private bool _refreshing;

        /// <summary>
        /// Read once, from the UI culture, when the type is first used. It is declared before
        /// `_dateRegex` because static initializers run in textual order and the regex pattern is
        /// built from it.
        /// </summary>
        private static readonly string _dateSeparator =
            CultureInfo.CurrentUICulture.DateTimeFormat.DateSeparator;

        /// <summary>
        /// Matches any run of characters other than digits and the date separator. With "/" the
        /// pattern is "[^0-9/]+", so "12a" matches and is rejected.
        /// </summary>
        private static readonly Regex _dateRegex = new Regex(
            string.Format("[^0-9{0}]+", _dateSeparator),
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private IConfigApp _configApp;
        /// <summary>
        /// Latest date `_GetDate` accepts. `RefreshSettings` replaces it with the license's maximum
        /// expiration date.
        /// </summary>
        private DateTime _maxExpiration = TimebombConfig.NoTimebombDate;

        public LicensingPanelControl(IConfigApp refresh)
        {
            InitializeComponent();
            _configApp = refresh;
        }

        public void RefreshSettings()
        {
            // In the branch where configuring is not allowed, the method returns before this flag
            // is cleared again.
            _refreshing = true;

            // Not allowed: the whole control is disabled and shows read-only values: the license's
            // own maximum date, if it has one, and default strings. Nothing is read from or
            // written to the config.
            if (!FeatureFlags.IsAllowedToConfigureTimebomb())
            {
                IsEnabled = false;
                checkBoxDaysLimit.IsChecked = false;
                numericUpDownDaysLimit.Value = 0;

                if (LicenseManager.MaxExpirationDate != TimebombConfig.NoTimebombDate)
                {
                    checkBoxExpirationDate.IsChecked = true;
                    dateTimePickerExpiration.Text = LicenseManager.MaxExpirationDate.ToShortDateString();
                }

                textBoxExpired.Text = StringTable.Vm.GetString("TrialHasExpired");

                checkBoxWarningDays.IsChecked = true;
                numericUpDownWarningDays.Value = 0;
                textBoxWarning.Text = StringTable.Vm.GetString("TrialNag");

                radioButtonSystemTime.IsChecked = true;
                radioButtonSystemTime.IsEnabled = false;
                radioButtonWebTime.IsChecked = false;
                radioButtonWebTime.IsEnabled = false;
                textBoxUnreachableWarning.Text = StringTable.Vm.GetString("DefaultUnreachableWarning");
                return;
            }
            else
            {
                // The control values are reset first while `_refreshing` is still true, so none of
                // these assignments reach the config.
                IsEnabled = true;

                checkBoxDaysLimit.IsChecked = false;
                numericUpDownDaysLimit.Value = 0;
                numericUpDownDaysLimit.IsEnabled = false;

                checkBoxExpirationDate.IsChecked = false;
                dateTimePickerExpiration.Text = TimebombConfig.NoTimebombDate.ToShortDateString();
                dateTimePickerExpiration.IsEnabled = false;

                expiredPanel.IsEnabled = false;
                textBoxExpired.Text = null;

                warningPanel.IsEnabled = false;
                checkBoxWarningDays.IsChecked = false;
                numericUpDownWarningDays.Value = 0;
                numericUpDownWarningDays.IsEnabled = false;

                warningMsgPanel.IsEnabled = false;
                textBoxWarning.Text = null;

                sourcePanel.IsEnabled = false;
                radioButtonSystemTime.IsEnabled = true;
                radioButtonWebTime.IsEnabled = true;
                radioButtonSystemTime.IsChecked = true;
                radioButtonWebTime.IsChecked = false;

                webServerPanel.IsEnabled = false;
                textBoxWebTimeUrl.Text = String.Empty;

                webServerWarningPanel.IsEnabled = false;
                webServerWarningMsgPanel.IsEnabled = false;
                textBoxUnreachableWarning.Text = null;
                // The flag is cleared before the loaded values are assigned. Any handlers these
                // assignments raise therefore run instead of returning early.
                _refreshing = false;

                numericUpDownDaysLimit.Value = _configApp.Config.Timebomb.DaysLimit;
                checkBoxExpirationDate.IsEnabled = LicenseManager.ExpirationDateOutputs == DateTime.MaxValue; // date determination is only allowed when there is no way to determine the expiration date of the license
                dateTimePickerExpiration.Text = _configApp.Config.Timebomb.ExpirationDate.ToShortDateString();
                _maxExpiration = LicenseManager.MaxExpirationDate;
                // Checked only when the config holds a real expiration date rather than
                // `NoTimebombDate`.
                _SetExpirationDateCheckState();

                textBoxExpired.Text = _configApp.Config.Timebomb.ExpiredMessage;

                textBoxWarning.Text = _configApp.Config.Timebomb.ExpirationWarning;
                numericUpDownWarningDays.Value = _configApp.Config.Timebomb.ExpirationWarningDays;

                // A stored URL means web time is the source. Otherwise the source stays system
                // time.
                if (_configApp.Config.Timebomb.WebTimeUrl != null)
                {
                    textBoxWebTimeUrl.Text = _configApp.Config.Timebomb.WebTimeUrl.ToString();
                    checkBoxDisallowUnreachable.IsChecked = _configApp.Config.Timebomb.DisallowUnreachable;
                    radioButtonWebTime.IsChecked = true;
                }
                else
                {
                    radioButtonSystemTime.IsChecked = true;
                }

                textBoxUnreachableWarning.Text = _configApp.Config.Timebomb.UnreachableWarning;
            }
            _UpdateControlState();
        }

        private void _UpdateControlState()
        {
            // The expired-message panel is enabled when a days limit or a date is checked, or when
            // the license itself has an expiration date (`ExpirationDateOutputs` below
            // `DateTime.MaxValue`). This holds even if neither box is checked.
            bool isSpecificExpirationDate = (checkBoxDaysLimit.IsChecked.GetValueOrDefault(false) ||
                checkBoxExpirationDate.IsChecked.GetValueOrDefault(false) ||
                (LicenseManager.ExpirationDateOutputs < DateTime.MaxValue));
            expiredPanel.IsEnabled = isSpecificExpirationDate;

            // The warning and time-source panels depend only on the two check boxes, not on the
            // license.
            bool isExpirationSet = (checkBoxDaysLimit.IsChecked.GetValueOrDefault(false) ||
                checkBoxExpirationDate.IsChecked.GetValueOrDefault(false));
            warningPanel.IsEnabled = isExpirationSet;
            sourcePanel.IsEnabled = isExpirationSet;
        }

        private void CheckBoxDaysLimit_Checked(object sender, RoutedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

            if (checkBoxDaysLimit.IsChecked.GetValueOrDefault(false))
            {
                numericUpDownDaysLimit.IsEnabled = true;
                // Offers 14 days when the config has no limit yet. This method never writes the
                // config itself; `NumericUpDownDaysLimit_ValueChanged` stores the value.
                if (_configApp.Config.Timebomb.DaysLimit == 0)
                {
                    numericUpDownDaysLimit.Value = 14;
                }
            }
            else
            {
                numericUpDownDaysLimit.IsEnabled = false;
                numericUpDownDaysLimit.Value = 0;
            }
            _UpdateControlState();
        }

        private void NumericUpDownDaysLimit_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_refreshing)
            {
                return;
            }
            // Stores the spinner value and keeps the check box in step with it. Setting 0 unchecks
            // the box, and any value above 0 checks it.
            _configApp.Config.Timebomb.DaysLimit = numericUpDownDaysLimit.Value.Value;
            _configApp.RefreshTitle();
            checkBoxDaysLimit.IsChecked = (_configApp.Config.Timebomb.DaysLimit != 0);
        }

        private void CheckBoxExpirationDate_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

            if (checkBoxExpirationDate.IsChecked.GetValueOrDefault(false))
            {
                dateTimePickerExpiration.IsEnabled = true;
                // When no date is configured, it defaults to 14 days after the current UTC date.
                // The text is stored by `DateTimePickerExpiration_TextChanged`, not here.
                if(_configApp.Config.Timebomb.ExpirationDate == TimebombConfig.NoTimebombDate)
                {
                    dateTimePickerExpiration.Text = DateTime.UtcNow.AddDays(14).ToShortDateString();
                }
            }
            else
            {
                dateTimePickerExpiration.IsEnabled = false;
                // Writing the `NoTimebombDate` text lets the text-changed handler store "no date",
                // provided it parses and does not exceed `_maxExpiration`.
                dateTimePickerExpiration.Text = TimebombConfig.NoTimebombDate.ToShortDateString();
            }
            _UpdateControlState();
        }

        private void DateTimePickerExpiration_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting `Handled` to true drops the typed characters before they reach the box.
            e.Handled = !_IsValidDateCharacters((TextBox)sender, e.Text);
        }

        private static bool _IsValidDateCharacters(TextBox dateTimeTextBox, string newChars)
        {
            // Rejects input holding any character other than a digit or the separator.
            if (_dateRegex.IsMatch(newChars))
            {
                return false;
            }

            // A date has at most two separators. With "/" and existing text "12/31/", typing
            // another "/" gives a count of 3, so the key is rejected.
            if ((newChars.Count(c => _dateSeparator == c.ToString()) + 
                dateTimeTextBox.Text.Count(c => _dateSeparator == c.ToString())) > 2)
            {
                return false;
            }

            return true;
        }

        private void DateTimePickerExpiration_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(_refreshing)
            {
                return;
            }

            var t = (TextBox)sender;
            // Silent validation while typing: a partial or out-of-range date leaves the stored
            // date unchanged.
            var d = _GetDate(t.Text, false);
            if(d != null)
            {
                _configApp.Config.Timebomb.ExpirationDate = d.Value;
                _configApp.RefreshTitle();
            }
        }

        private void DateTimePickerExpiration_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var t = (TextBox)sender;
            // An invalid date shows a message and keeps keyboard focus in the box until it is
            // fixed.
            var d = _GetDate(t.Text, true);
            e.Handled = d == null;
        }

        private void _SetExpirationDateCheckState()
        {
            checkBoxExpirationDate.IsChecked = _configApp.Config.Timebomb.ExpirationDate == TimebombConfig.NoTimebombDate ? false : true;
        }

        private DateTime? _GetDate(string date, bool showErrorMsg)
        {
            DateTime d;
            // On a parse failure, it builds a hint from the UI culture's short date pattern by
            // naming each of the first three separator-split segments. For "M/d/yyyy" with "/",
            // the segments "m", "d" and "yyyy" give "month/day/year". A segment with no d, m or y
            // adds only its separator.
            if (!DateTime.TryParse(date, out d))
            {
                var shortDate = "";
                var shortDatePattern = CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern;

                var index = 0;
                for(var i = 0; i < 3; i++)
                {
                    if(i > 0)
                    {
                        shortDate += _dateSeparator;
                    }                        

                    var endIndex = shortDatePattern.IndexOf(_dateSeparator, index);
                    if (endIndex < 0)
                    {
                        endIndex = shortDatePattern.Length;
                    }

                    var s = shortDatePattern.Substring(index, endIndex - index).ToLower();
                    if (s.Contains("d"))
                    {
                        shortDate += "day";
                    }
                    else if (s.Contains("m"))
                    {
                        shortDate += "month";
                    }
                    else if (s.Contains("y"))
                    {
                        shortDate += "year";
                    }

                    // Moves past the separator to the start of the next segment.
                    index = endIndex + 1;
                }

                if (showErrorMsg)
                {
                    MessageBox.Show("The date is invalid. Use the format: " + shortDate, CommonSettings.ProductNameFlavored, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return null;
            }

            // A date that parses but is later than the limit is also rejected. The caller gets
            // null in both failure cases.
            if (d > _maxExpiration)
            {
                if (showErrorMsg)
                {
                    MessageBox.Show("The date must be less than or equal to " + _maxExpiration.ToShortDateString(), CommonSettings.ProductNameFlavored, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return null;
            }

            return d;
        }

        private void TextBoxExpired_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(_refreshing)
            {
                return;
            }
            _configApp.Config.Timebomb.ExpiredMessage = textBoxExpired.Text;
            _configApp.RefreshTitle();
        }

        private void CheckBoxWarningDays_CheckChanged(object sender, RoutedEventArgs e)
        {
            if(_refreshing)
            {
                return;
            }
            // Enables the warning text and spinner together. As with the days limit, the config is
            // written only by `NumericUpDownWarningDays_ValueChanged` when the spinner value
            // changes, defaulting to 14 or resetting to 0.
            var isEnabled = checkBoxWarningDays.IsChecked.GetValueOrDefault(false);
            warningMsgPanel.IsEnabled = isEnabled;
            numericUpDownWarningDays.IsEnabled = isEnabled;

            if (isEnabled)
            {
                if(_configApp.Config.Timebomb.ExpirationWarningDays == 0)
                {
                    numericUpDownWarningDays.Value = 14;
                }
            }
            else
            {
                numericUpDownWarningDays.Value = 0;
            }
        }

        private void NumericUpDownWarningDays_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if(_refreshing)
            {
                return;
            }
            _configApp.Config.Timebomb.ExpirationWarningDays = numericUpDownWarningDays.Value.Value;
            _configApp.RefreshTitle();
            // A warning period of 0 unchecks the box; any other value checks it.
            checkBoxWarningDays.IsChecked = (_configApp.Config.Timebomb.ExpirationWarningDays != 0);
        }

        private void TextBoxWarning_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(_refreshing)
            {
                return;
            }
            _configApp.Config.Timebomb.ExpirationWarning = textBoxWarning.Text;
            _configApp.RefreshTitle();
        }

        private void TextBoxWarning_LostFocus(object sender, RoutedEventArgs e)
        {
            if(_refreshing)
            {
                return;
            }
            // Appends the placeholder when focus leaves and the text lacks it. For example, "Trial
            // ends soon" becomes "Trial ends soon (%d)".
            if (!textBoxWarning.Text.Contains("%d"))
            {
                textBoxWarning.Text += " (%d)";
            }
        }

        private void RadioButtonTimeSource_Checked(object sender, RoutedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

            // Web time fills the URL box from the config or from
            // `CommonSettings.DefaultWebTimeUrl`. System time clears the box. In both cases the
            // URL is stored by `TextBoxWebTimeUrl_TextChanged`, which sets it to null for empty
            // text.
            if (radioButtonWebTime.IsChecked.GetValueOrDefault(false))
            {
                webServerPanel.IsEnabled = true;
                webServerWarningPanel.IsEnabled = true;
                checkBoxDisallowUnreachable.IsEnabled = true;
                // The unreachable-warning message is editable only while disallowing an
                // unreachable server is checked.
                webServerWarningMsgPanel.IsEnabled = checkBoxDisallowUnreachable.IsChecked.GetValueOrDefault(false);
                textBoxWebTimeUrl.Text = _configApp.Config.Timebomb.WebTimeUrl != null ? _configApp.Config.Timebomb.WebTimeUrl.ToString() : CommonSettings.DefaultWebTimeUrl;
            }
            else
            {
                webServerPanel.IsEnabled = false;
                webServerWarningPanel.IsEnabled = true;
                checkBoxDisallowUnreachable.IsEnabled = false;
                webServerWarningMsgPanel.IsEnabled = false;
                textBoxWebTimeUrl.Text = String.Empty;
            }
            _configApp.RefreshTitle();
        }

        private void TextBoxWebTimeUrl_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

            // Empty text clears the URL, and a well-formed absolute URI replaces it. Any other
            // text leaves the previously stored URL in the config.
            if (String.IsNullOrEmpty(textBoxWebTimeUrl.Text))
            {
                _configApp.Config.Timebomb.WebTimeUrl = null;
            }
            else if (Uri.IsWellFormedUriString(textBoxWebTimeUrl.Text, UriKind.Absolute))
            {
                _configApp.Config.Timebomb.WebTimeUrl = new Uri(textBoxWebTimeUrl.Text);
            }

            _configApp.RefreshTitle();
        }

        private void TextBoxWebTimeUrl_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Leaving the box empty switches the source back to system time. Malformed text shows
            // an error, selects the text and keeps focus in the box.
            if (String.IsNullOrEmpty(textBoxWebTimeUrl.Text))
            {
                radioButtonSystemTime.IsChecked = true;
            }
            else if (!Uri.IsWellFormedUriString(textBoxWebTimeUrl.Text, UriKind.Absolute))
            {
                MessageBox.Show(UI.Resources.InvalidWebServerUrl, CommonSettings.ProductNameFlavored, MessageBoxButton.OK, MessageBoxImage.Error);
                textBoxWebTimeUrl.SelectAll();
                e.Handled = true;
            }
        }

        private void CheckBoxDisallowUnreachable_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }

            webServerWarningMsgPanel.IsEnabled = checkBoxDisallowUnreachable.IsChecked.GetValueOrDefault(false);
            // The same check state drives both the message panel's enabled state and the stored
            // flag.
            _configApp.Config.Timebomb.DisallowUnreachable = checkBoxDisallowUnreachable.IsChecked.GetValueOrDefault(false);
            _configApp.RefreshTitle();
        }

        private void TextBoxUnreachableWarning_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_refreshing)
            {
                return;
            }
            _configApp.Config.Timebomb.UnreachableWarning = textBoxUnreachableWarning.Text;
            _configApp.RefreshTitle();
        }
    }
}
