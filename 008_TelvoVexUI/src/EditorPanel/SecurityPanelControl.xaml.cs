/*
 * Ties the editor's security panel to the virtual machine and Active Directory settings held by
 * the IConfigApp passed to the constructor. RefreshSettings copies the current config values into
 * the check boxes and text boxes. The change handlers write one control's state back into that
 * same config object and then call RefreshTitle. Domain and group permissions each pair a check
 * box with a text box: the check box decides whether the text box can be edited, and empty text
 * means the option is off.
 */
using System.Windows;
using System.Windows.Controls;
using PelvaZa.Config;
using TelvoVex.Common;

namespace TelvoVex.UI.EditorPanel;

/// <summary>
/// Interaction logic for SecurityPanelControl.xaml
/// This control is the security panel in the editor.
/// </summary>
public partial class SecurityPanelControl
{
    /// <summary>
    /// Holds the config source that RefreshSettings reads and the change handlers write to.
    /// </summary>
    private IConfigApp _configApp;

    public SecurityPanelControl(IConfigApp configApp)
    {
        // InitializeComponent runs first so the named controls from the XAML exist before any code
        // uses them.
        InitializeComponent();

        _configApp = configApp;
    }

    /// <summary>
    /// Loads the config into the controls. Call it whenever the panel should reflect the current
    /// config.
    /// </summary>
    public void RefreshSettings()
    {
        checkBoxReadOnlyVirtualization.IsChecked = _configApp.Config.VirtualMachine.ReadOnlyVirtualization;
        checkBoxDEPCompat.IsChecked = _configApp.Config.VirtualMachine.EnhancedDEPCompatibility;
        checkBoxArmadillo.IsChecked = _configApp.Config.VirtualMachine.EnableArmadilloShim;
        checkBoxRunAsUser.IsChecked = _configApp.Config.VirtualMachine.LaunchChildProcsAsUser;
        checkBoxRunningElevated.IsChecked = _configApp.Config.VirtualMachine.ForceIndicateRunningElevated;
        checkBoxTrimUac.IsChecked = _configApp.Config.VirtualMachine.TrimUACManifest;
        checkBoxFIPSCompat.IsChecked = _configApp.Config.VirtualMachine.ForceFIPSCompliance;

        textBoxDomain.Text = _configApp.Config.ActiveDirectory.DomainPermissions;
        // A null or empty domain string counts as off. For example, "" gives IsEnabled false and
        // IsChecked false, so the text box stays locked until the user ticks the box.
        var enabled = !string.IsNullOrEmpty(textBoxDomain.Text);
        textBoxDomain.IsEnabled = enabled;
        checkBoxDomain.IsChecked = enabled;

        textBoxGroup.Text = _configApp.Config.ActiveDirectory.GroupPermissions;
        enabled = !string.IsNullOrEmpty(textBoxGroup.Text);
        textBoxGroup.IsEnabled = enabled;
        checkBoxGroup.IsChecked = enabled;
    }

    private void CheckBoxDomain_CheckChanged(object sender, RoutedEventArgs e)
    {
        // GetValueOrDefault(false) treats an indeterminate (null) check state as unchecked.
        if (checkBoxDomain.IsChecked.GetValueOrDefault(false))
        {
            textBoxDomain.IsEnabled = true;
        }
        else
        {
            textBoxDomain.IsEnabled = false;
            // Clearing the text keeps the pairing that RefreshSettings relies on, where an
            // unchecked box goes with empty text.
            textBoxDomain.Text = "";
        }
    }

    private void TextBoxDomain_LostFocus
    (
        object sender,
        RoutedEventArgs e)
    {
        // Works out the check box from the text. If the user empties the field and leaves it, the
        // box becomes unchecked.
        checkBoxDomain.IsChecked = !string.IsNullOrEmpty(textBoxDomain.Text);
    }

    private void TextBoxDomain_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each text change is copied straight into the config; this panel has no separate apply
        // step.
        _configApp.Config.ActiveDirectory.DomainPermissions = textBoxDomain.Text;
        _configApp.RefreshTitle();
    }

    private void CheckBoxGroup_CheckChanged(object sender, RoutedEventArgs e)
    {
        if (checkBoxGroup.IsChecked.GetValueOrDefault(false))
        {
            textBoxGroup.IsEnabled = true;
        }
        else
        {
            textBoxGroup.IsEnabled = false;
            // Mirrors the domain handler: an unchecked group box disables and empties the group
            // text.
            textBoxGroup.Text = "";
        }
    }

    private void TextBoxGroup_LostFocus
    (
        object sender,
        RoutedEventArgs e)
    {
        checkBoxGroup.IsChecked = !string.IsNullOrEmpty(textBoxGroup.Text);
    }

    private void TextBoxGroup_TextChanged(object sender, TextChangedEventArgs e)
    {
        _configApp.Config.ActiveDirectory.GroupPermissions = textBoxGroup.Text;
        _configApp.RefreshTitle();
    }

    private void CheckBoxRunningElevated_CheckChanged(object sender, RoutedEventArgs e)
    {
        // The flag handlers below share one pattern: copy the check state, with null as false,
        // into one config flag, then call RefreshTitle.
        _configApp.Config.VirtualMachine.ForceIndicateRunningElevated = checkBoxRunningElevated.IsChecked.GetValueOrDefault(false);

        _configApp.RefreshTitle();
    }

    private void CheckBoxRunAsUser_CheckChanged(object sender, RoutedEventArgs e)
    {
        _configApp.Config.VirtualMachine.LaunchChildProcsAsUser = checkBoxRunAsUser.IsChecked.GetValueOrDefault(false);

        _configApp.RefreshTitle();
    }

    private void CheckBoxReadOnlyVirtualization_CheckChanged(object sender, RoutedEventArgs e)
    {
        _configApp.Config.VirtualMachine.ReadOnlyVirtualization = checkBoxReadOnlyVirtualization.IsChecked.GetValueOrDefault(false);

        _configApp.RefreshTitle();
    }

    private void CheckBoxArmadillo_CheckChanged(object sender, RoutedEventArgs e)
    {
        _configApp.Config.VirtualMachine.EnableArmadilloShim = checkBoxArmadillo.IsChecked.GetValueOrDefault(false);

        _configApp.RefreshTitle();
    }

    private void CheckBoxDEPCompat_CheckChanged(object sender, RoutedEventArgs e)
    {
        _configApp.Config.VirtualMachine.EnhancedDEPCompatibility = checkBoxDEPCompat.IsChecked.GetValueOrDefault(false);

        _configApp.RefreshTitle();
    }

    private void CheckBoxTrimUac_Checked(object sender, RoutedEventArgs e)
    {
        _configApp.Config.VirtualMachine.TrimUACManifest = checkBoxTrimUac.IsChecked.GetValueOrDefault(false);

        _configApp.RefreshTitle();
    }

    private void CheckBoxFIPSCompat_Checked(object sender, RoutedEventArgs e)
    {
        // Uses the same write-then-refresh pattern for the FIPS flag.
        _configApp.Config.VirtualMachine.ForceFIPSCompliance = checkBoxFIPSCompat.IsChecked.GetValueOrDefault(false);

        _configApp.RefreshTitle();
    }
}
