using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TelvoVex.Common;
using PelvaZa.Config;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace TelvoVex.UI.EditorPanel.Settings;

public partial class ProcessPanelControl : UserControl
{
    /// <summary>
    /// Config model this panel edits. Every handler reads it without a null check, so it must be
    /// set before the panel is shown.
    /// </summary>
    private IConfigApp _configApp;
    /// <summary>
    /// True while RefreshSettings copies config values into the controls, so the change handlers
    /// those writes raise do not write the values back.
    /// </summary>
    private bool _refreshing;

    /// <summary>
    /// Fills the choice lists; x64 joins the architectures only while the configuration uses it
    /// (see RefreshSettings), and the first minimum OS entry stands for "no requirement".
    /// </summary>
    public ProcessPanelControl(IConfigApp configApp) {
        InitializeComponent();
        _configApp = configApp;
        foreach (PelvaZa.Config.Subsystem subsystem in Enum.GetValues(typeof(PelvaZa.Config.Subsystem)))
            this.comboBoxAppType.Items.Add(subsystem);
        foreach (PelvaZa.Config.TargetArchitecture architecture in Enum.GetValues(typeof(PelvaZa.Config.TargetArchitecture)))
            if (architecture != PelvaZa.Config.TargetArchitecture.x64)
                this.comboBoxTargetArchitecture.Items.Add(architecture);
        this.comboBoxMinOSVer.Items.Add(UI.Resources.MinOSVer_None);
        foreach (PelvaZa.Config.LayerOSCondition.OSValue os in Enum.GetValues(typeof(PelvaZa.Config.LayerOSCondition.OSValue)))
            this.comboBoxMinOSVer.Items.Add((PelvaZa.Config.LayerOSCondition.OSValueItem)os);
    }

    /// <summary>
    /// Copies the whole config into the controls. It is also called from handlers after a confirmed
    /// change that touches several settings.
    /// </summary>
    public void RefreshSettings() {
        try {
            {
                _refreshing = true;
                // Application type, command line arguments and executable optimization can only be
                // edited for executable project types.
                var enabled = _configApp.Config.IsExecutableProjectType;
                this.appTypePanel.IsEnabled = enabled;
                this.checkBoxEnableXenoCmdLine.IsEnabled = enabled;
                this.checkBoxExeOpt.IsEnabled = enabled;
                WorkingDirectory.Option option = this._configApp.Config.WorkingDirectory.DirectoryOption;
                if (option == PelvaZa.Config.WorkingDirectory.Option.StartupFileDirectory)
                {
                    this.radioStartupFileDir.IsChecked = true;
                    this.textBoxStartDir.IsEnabled = false;
                }
                else if (option == PelvaZa.Config.WorkingDirectory.Option.CurrentDirectory)
                {
                    this.radioCurrentDir.IsChecked = true;
                    this.textBoxStartDir.IsEnabled = false;
                }
                else
                {
                    this.radioSpecifiedPath.IsChecked = true;
                    this.textBoxStartDir.IsEnabled = true;
                }
                // The specific directory is shown even when another option is chosen; the box is
                // then only disabled.
                this.textBoxStartDir.Text = this._configApp.Config.WorkingDirectory.SpecificDirectory;
                this.comboBoxAppType.SelectedItem = this._configApp.Config.VirtualMachine.SubSystem;
                try
                {
                    // The handler is detached while the item list changes, because removing or
                    // adding TrueX64 can change the selection. Without this the handler would run
                    // Reset in the middle of a refresh.
                    this.comboBoxTargetArchitecture.SelectionChanged -= new SelectionChangedEventHandler(this.ComboBoxTargetArchitecture_SelectionChanged);
                    // TrueX64 is only offered when the config already uses it; otherwise it is
                    // removed, so the user cannot pick it here.
                    if (this._configApp.Config.VirtualMachine.TargetArchitecture == PelvaZa.Config.TargetArchitecture.x64)
                    {
                        if (!this.comboBoxTargetArchitecture.Items.Contains(PelvaZa.Config.TargetArchitecture.x64))
                            this.comboBoxTargetArchitecture.Items.Add(PelvaZa.Config.TargetArchitecture.x64);
                    }
                    else
                        this.comboBoxTargetArchitecture.Items.Remove(PelvaZa.Config.TargetArchitecture.x64);
                    this.comboBoxTargetArchitecture.SelectedItem = this._configApp.Config.VirtualMachine.TargetArchitecture;
                }
                finally
                {
                    this.comboBoxTargetArchitecture.SelectionChanged += new SelectionChangedEventHandler(this.ComboBoxTargetArchitecture_SelectionChanged);
                }
                this.checkBoxSpawnVM.IsChecked = new bool?(this._configApp.Config.VirtualMachine.ChildProcessVirtualization.SpawnVm);
                this.checkBoxExternalCom.IsChecked = new bool?(this._configApp.Config.VirtualMachine.ChildProcessVirtualization.SpawnComServers);
                this.checkBoxCompress.IsChecked = new bool?(this._configApp.Config.VirtualMachine.CompressPayload);
                this.checkBoxKillProcessTree.IsChecked = new bool?(this._configApp.Config.VirtualMachine.ShutdownProcessTree);
                this.checkBoxNotifyProcessStarts.IsChecked = new bool?(this._configApp.Config.VirtualMachine.NotifyProcessStarts);
                this.checkBoxUseWindowsLoader.IsChecked = new bool?(this._configApp.Config.VirtualMachine.FaultExecutablesIntoSandbox);
                this.checkBoxEnableXenoCmdLine.IsChecked = new bool?(!this._configApp.Config.VirtualMachine.DisableXenocodeCommandLine);
                this.checkBoxExeOpt.IsChecked = new bool?(this._configApp.Config.VirtualMachine.ExeOptimization);
                this.checkBoxChromiumSupport.IsChecked = new bool?(this._configApp.Config.VirtualMachine.ChromiumSupport);
                this.checkBoxUseDllInjection.IsChecked = new bool?(this._configApp.Config.VirtualMachine.UseDllInjection);
                try
                {
                    // Detached so that setting the selection from the config does not write a
                    // requirement back.
                    this.comboBoxMinOSVer.SelectionChanged -= new SelectionChangedEventHandler(this.ComboBoxMinOSVer_SelectionChanged);
                    bool osSelected = false;
                    // The first MinOsVer requirement that maps to an OS value decides the
                    // selection; requirements of that type that do not map are skipped.
                    foreach (PelvaZa.Config.Requirements.Requirement requirement in this._configApp.Config.Requirements.RequirementList)
                    {
                        if (requirement.Type.Equals(PelvaZa.Config.Requirements.Requirement.MinOsVerType, StringComparison.OrdinalIgnoreCase))
                        {
                            PelvaZa.Config.LayerOSCondition.OSValue? forRequirement = PelvaZa.Config.Requirements.Requirement.GetOSForRequirement(requirement);
                            if (forRequirement.HasValue)
                            {
                                osSelected = true;
                                this.comboBoxMinOSVer.SelectedItem = (PelvaZa.Config.LayerOSCondition.OSValueItem)forRequirement.Value;
                                break;
                            }
                        }
                    }
                    // With no usable requirement the first item is shown;
                    // ComboBoxMinOSVer_SelectionChanged removes the requirement when the selection
                    // is not an OSValueItem.
                    if (!osSelected)
                        this.comboBoxMinOSVer.SelectedIndex = 0;
                }
                finally
                {
                    this.comboBoxMinOSVer.SelectionChanged += new SelectionChangedEventHandler(this.ComboBoxMinOSVer_SelectionChanged);
                }
                // RefreshTitle is called at the end of every change handler and after a refresh;
                // here it runs once after all controls are filled.
                this._configApp.RefreshTitle();
            }
        }
        finally {
            // Cleared in finally so an exception during refresh does not leave every handler
            // ignoring user input.
            _refreshing = false;
        }
    }

    private void ComboBoxAppType_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (this._refreshing)
            return;
        this._configApp.Config.VirtualMachine.SubSystem = (PelvaZa.Config.Subsystem)this.comboBoxAppType.SelectedItem;
        this._configApp.RefreshTitle();
    }

    private void ComboBoxTargetArchitecture_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (this._refreshing)
            return;
        this._configApp.Config.VirtualMachine.TargetArchitecture = (PelvaZa.Config.TargetArchitecture)this.comboBoxTargetArchitecture.SelectedItem;
        // A change of architecture calls Reset instead of RefreshTitle like the other handlers.
        this._configApp.Reset();
    }

    private void ComboBoxMinOSVer_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (this._refreshing)
            return;
        // Any selection that is not an OSValueItem, such as the first item when no requirement is
        // set, removes the minimum OS requirement.
        if (this.comboBoxMinOSVer.SelectedItem is PelvaZa.Config.LayerOSCondition.OSValueItem selectedItem)
        {
            PelvaZa.Config.Requirements.Requirement requirementFor = PelvaZa.Config.Requirements.Requirement.GetRequirementFor(selectedItem.OSValue);
            // Replaces the existing requirement rather than adding one, so the config holds at
            // most one minimum OS requirement from this panel.
            this._configApp.Config.Requirements.ReplaceRequirement(requirementFor);
        }
        else
            this._configApp.Config.Requirements.RemoveRequirement(PelvaZa.Config.Requirements.Requirement.MinOsVerType);
        this._configApp.RefreshTitle();
    }

    private void CheckBoxSpawnVM_CheckChanged(object sender, RoutedEventArgs e) {
        if (this._refreshing)
            return;
        this._configApp.Config.VirtualMachine.ChildProcessVirtualization.SpawnVm = this.checkBoxSpawnVM.IsChecked.GetValueOrDefault(false);
        this._configApp.RefreshTitle();
    }

    private void ButtonExceptionList_Click(object sender, RoutedEventArgs e) {
        // The dialog edits the child process settings object it is given; the title is only
        // refreshed when the user confirms with OK.
        using (FormExceptionList formExceptionList = new FormExceptionList(this._configApp.Config.VirtualMachine.ChildProcessVirtualization))
        {
            if (formExceptionList.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;
            this._configApp.RefreshTitle();
        }
    }

    private void CheckBoxExternalCom_CheckChanged(object sender, RoutedEventArgs e) {
        if (this._refreshing)
            return;
        this._configApp.Config.VirtualMachine.ChildProcessVirtualization.SpawnComServers = this.checkBoxExternalCom.IsChecked.GetValueOrDefault(false);
        this._configApp.RefreshTitle();
    }

    private void CheckBoxCompress_CheckChanged(object sender, RoutedEventArgs e) {
        if (this._refreshing)
            return;
        bool compress = this.checkBoxCompress.IsChecked.GetValueOrDefault(false);
        // Only enabling compression asks for confirmation; disabling is applied directly. On No,
        // unchecking re-enters this handler with false, which stores false, so the config never
        // keeps true.
        if (compress && MessageBox.Show("Enabling this setting will decrease container performance. Do you want to continue?", CommonSettings.ProductNameFlavored, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            this.checkBoxCompress.IsChecked = new bool?(false);
        else {
            this._configApp.Config.VirtualMachine.CompressPayload = compress;
            this._configApp.RefreshTitle();
        }
    }

    private void CheckBoxUseWindowsLoader_CheckChanged(object sender, RoutedEventArgs e) {
        if (this._refreshing)
            return;
        this._configApp.Config.VirtualMachine.FaultExecutablesIntoSandbox = this.checkBoxUseWindowsLoader.IsChecked.GetValueOrDefault(false);
        this._configApp.RefreshTitle();
    }

    private void CheckBoxNotifyProcessStarts_CheckChanged(object sender, RoutedEventArgs e) {
        if (this._refreshing)
            return;
        this._configApp.Config.VirtualMachine.NotifyProcessStarts = this.checkBoxNotifyProcessStarts.IsChecked.GetValueOrDefault(false);
        this._configApp.RefreshTitle();
    }

    private void CheckBoxEnableXenoCmdLine_CheckChanged(object sender, RoutedEventArgs e) {
        if (this._refreshing)
            return;
        // The checkbox shows the opposite of the stored flag: checked means the command line is
        // enabled, so DisableXenocodeCommandLine is false.
        this._configApp.Config.VirtualMachine.DisableXenocodeCommandLine = !this.checkBoxEnableXenoCmdLine.IsChecked.GetValueOrDefault(false);
        this._configApp.RefreshTitle();
    }

    private void CheckBoxChromiumSupport_Checked(object sender, RoutedEventArgs e) {
        if (this._refreshing)
            return;
        this._configApp.Config.VirtualMachine.ChromiumSupport = this.checkBoxChromiumSupport.IsChecked.GetValueOrDefault(false);
        this._configApp.RefreshTitle();
    }

    private void CheckBoxExeOpt_CheckChanged(object sender, RoutedEventArgs e) {
        if (this._refreshing)
            return;
        bool workingDirEnabled = this.checkBoxExeOpt.IsChecked.GetValueOrDefault(false);
        // Executable optimization requires the working directory to be the parent process's
        // current directory; turning it on from any other option asks first, and on Yes switches
        // the working directory and reloads the panel so the radio buttons match.
        if (workingDirEnabled && this._configApp.Config.WorkingDirectory.DirectoryOption != PelvaZa.Config.WorkingDirectory.Option.CurrentDirectory) {
            if (MessageBox.Show(Messages.ExeOptimizationCorequisite, CommonSettings.ProductNameFlavored, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                this._configApp.Config.VirtualMachine.ExeOptimization = workingDirEnabled;
                this._configApp.Config.WorkingDirectory.DirectoryOption = PelvaZa.Config.WorkingDirectory.Option.CurrentDirectory;
                this.RefreshSettings();
            }
            else {
                // On No the box is unchecked again; that re-enters this handler with false and
                // takes the plain branch, so the config keeps ExeOptimization off.
                this.checkBoxExeOpt.IsChecked = new bool?(false);
            }
        }
        else
            this._configApp.Config.VirtualMachine.ExeOptimization = workingDirEnabled;
        this._configApp.RefreshTitle();
    }

    private void CheckBoxKillProcessTree_CheckChanged(object sender, RoutedEventArgs e) {
        if (this._refreshing)
            return;
        this._configApp.Config.VirtualMachine.ShutdownProcessTree = this.checkBoxKillProcessTree.IsChecked.GetValueOrDefault(false);
        this._configApp.RefreshTitle();
    }

    private void CheckBoxUseDllInjection_CheckChanged(object sender, RoutedEventArgs e) {
        if (this._refreshing)
            return;
        this._configApp.Config.VirtualMachine.UseDllInjection = this.checkBoxUseDllInjection.IsChecked.GetValueOrDefault(false);
        this._configApp.RefreshTitle();
    }

    private void TextBoxStartDir_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (this._refreshing)
            return;

        this._configApp.Config.WorkingDirectory.SpecificDirectory = this.textBoxStartDir.Text;
        this._configApp.RefreshTitle();
    }

    private void WorkingDir_CheckChanged(object sender, RoutedEventArgs e)
    {
        if (this._refreshing)
            return;

        // Disabled first and only enabled again when "Specified path" is chosen.
        this.textBoxStartDir.IsEnabled = false;
        // Only Checked events are wired, so exactly one radio is checked when this runs.
        if (this.radioCurrentDir.IsChecked.GetValueOrDefault(false))
        {
            this._configApp.Config.WorkingDirectory.DirectoryOption = PelvaZa.Config.WorkingDirectory.Option.CurrentDirectory;
        }
        else if (this.radioStartupFileDir.IsChecked.GetValueOrDefault(false))
        {
            // The reverse rule: leaving "Current directory" while executable optimization is on
            // asks to turn optimization off; on No the selection goes back to "Current directory"
            // and the config is left unchanged.
            if (this._configApp.Config.VirtualMachine.ExeOptimization)
            {
                if (MessageBox.Show(Messages.ExeOptimizationCorequisite, CommonSettings.ProductNameFlavored, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this._configApp.Config.WorkingDirectory.DirectoryOption = PelvaZa.Config.WorkingDirectory.Option.StartupFileDirectory;

                    // RefreshSettings below runs with _refreshing set, so the checkbox and radio
                    // it updates do not call back into these handlers.
                    this._configApp.Config.VirtualMachine.ExeOptimization = false;
                    this.RefreshSettings();
                }
                else
                {
                    // Re-checking this radio re-enters this handler and writes
                    // ParentProcessWorkingDirectory again, which the config already holds.
                    this.radioCurrentDir.IsChecked = true;
                }
            }
            else
            {
                this._configApp.Config.WorkingDirectory.DirectoryOption = PelvaZa.Config.WorkingDirectory.Option.StartupFileDirectory;
            }
        }
        else if (this.radioSpecifiedPath.IsChecked.GetValueOrDefault(false))
        {
            if (this._configApp.Config.VirtualMachine.ExeOptimization)
            {
                if (MessageBox.Show(Messages.ExeOptimizationCorequisite, CommonSettings.ProductNameFlavored, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    this._configApp.Config.WorkingDirectory.DirectoryOption = PelvaZa.Config.WorkingDirectory.Option.SpecificDirectory;

                    this.textBoxStartDir.IsEnabled = true;
                    this._configApp.Config.VirtualMachine.ExeOptimization = false;

                    this.RefreshSettings();
                }
                else
                {
                    this.radioCurrentDir.IsChecked = true;
                }
            }
            else
            {
                this._configApp.Config.WorkingDirectory.DirectoryOption = PelvaZa.Config.WorkingDirectory.Option.SpecificDirectory;
                this.textBoxStartDir.IsEnabled = true;
            }
        }
        this._configApp.RefreshTitle();
    }
}
