/*
 * Lays out a settings panel that mirrors the process and virtual-machine options of the current
 * configuration and writes user edits back to it. RefreshSettings copies the values from
 * _configApp.Config into the controls, and each event handler copies one control's new value back,
 * then calls RefreshTitle (or Reset when the target architecture changes). The shared _refreshing
 * flag makes every handler ignore the events that RefreshSettings raises while it fills the
 * controls. Exe optimization and the working-directory option depend on each other, so changing
 * either may ask the user to confirm, then update both and refresh the panel.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelvaZa.Config;
using PelvaZa.Config.LayerOSCondition;
using PelvaZa.Config.Requirements;
using TelvoVex.Common;
using UserControl = System.Windows.Controls.UserControl;

namespace TelvoVex.UI.EditorPanel.Settings {
  /// <summary>
  /// Interaction logic for ProcessPanelControl.xaml
  /// </summary>
  public partial class ProcessPanelControl : UserControl {
    /// <summary>
    /// Holds the configuration the panel reads and edits, and receives the RefreshTitle and Reset
    /// calls; every handler and RefreshSettings dereference it.
    /// </summary>
    private IConfigApp _configApp;
    /// <summary>
    /// True only while RefreshSettings runs, so handlers do not write back values that are just
    /// being loaded.
    /// </summary>
    private bool _refreshing = false;

    /// <summary>
    /// Loads every control from the configuration. The try/finally clears _refreshing even if
    /// loading throws, so the handlers are not left muted. Handlers also call this method after
    /// they change two settings at once.
    /// </summary>
    public void RefreshSettings() {
      try {
        this._refreshing = true;
        // The app type, command-line and exe-optimization controls are only editable for
        // executable project types, but their values are still loaded either way.
        bool isExecutableType = this._configApp.Config.IsExecutableProjectType;
        this.appTypePanel.IsEnabled = isExecutableType;
        this.checkBoxEnableXenoCmdLine.IsEnabled = isExecutableType;
        this.checkBoxExeOpt.IsEnabled = isExecutableType;

        // Exactly one radio is checked, and the path box is editable only for a specified path.
        // Any option other than the two named ones falls into the specified-path branch.
        WorkingDirectory.Option dirOption = this._configApp.Config.WorkingDirectory.DirectoryOption;
        if (dirOption == WorkingDirectory.Option.StartupFileDirectory) {
          this.radioStartupFileDir.IsChecked = true;
          this.textBoxStartDir.IsEnabled = false;
        } else if (dirOption == WorkingDirectory.Option.CurrentDirectory) {
          this.radioCurrentDir.IsChecked = true;
          this.textBoxStartDir.IsEnabled = false;
        } else {
          this.radioSpecifiedPath.IsChecked = true;
          this.textBoxStartDir.IsEnabled = true;
        }
        // The specific directory text is loaded even when the box is disabled, so the path is kept
        // if the user later switches back to a specified path.
        this.textBoxStartDir.Text = this._configApp.Config.WorkingDirectory.SpecificDirectory;
        this.comboBoxAppType.SelectedItem = this._configApp.Config.VirtualMachine.SubSystem;
        try {
          // The handler is detached while the item list changes, because adding or removing AnyCpu
          // can change the selection. The finally reattaches it even on failure.
          this.comboBoxTargetArchitecture.SelectionChanged -= this.ComboBoxTargetArchitecture_SelectionChanged;
          // AnyCpu is offered only while the configuration already uses it. For example, a config
          // set to AnyCpu gets the item added and selected. After the user picks another
          // architecture, the next refresh removes AnyCpu, so it cannot be chosen again.
          if (this._configApp.Config.VirtualMachine.TargetArchitecture == TargetArchitecture.AnyCpu) {
            if (!this.comboBoxTargetArchitecture.Items.Contains(TargetArchitecture.AnyCpu)) {
              this.comboBoxTargetArchitecture.Items.Add(TargetArchitecture.AnyCpu);
            }
          } else {
            this.comboBoxTargetArchitecture.Items.Remove(TargetArchitecture.AnyCpu);
          }
          this.comboBoxTargetArchitecture.SelectedItem = this._configApp.Config.VirtualMachine.TargetArchitecture;
        } finally {
          this.comboBoxTargetArchitecture.SelectionChanged += ComboBoxTargetArchitecture_SelectionChanged;
        }
        this.checkBoxSpawnVM.IsChecked = this._configApp.Config.VirtualMachine.ChildProcessVirtualization.SpawnVm;
        this.checkBoxExternalCom.IsChecked =
          this._configApp.Config.VirtualMachine.ChildProcessVirtualization.SpawnComServers;
        this.checkBoxCompress.IsChecked = this._configApp.Config.VirtualMachine.CompressPayload;
        this.checkBoxKillProcessTree.IsChecked = this._configApp.Config.VirtualMachine.ShutdownProcessTree;
        this.checkBoxNotifyProcessStarts.IsChecked = this._configApp.Config.VirtualMachine.NotifyProcessStarts;
        this.checkBoxUseWindowsLoader.IsChecked = this._configApp.Config.VirtualMachine.FaultExecutablesIntoSandbox;
        // The checkbox shows the inverse of DisableXenocodeCommandLine, so checked means the
        // command line is enabled.
        this.checkBoxEnableXenoCmdLine.IsChecked = !this._configApp.Config.VirtualMachine.DisableXenocodeCommandLine;
        this.checkBoxExeOpt.IsChecked = this._configApp.Config.VirtualMachine.ExeOptimization;
        this.checkBoxChromiumSupport.IsChecked = this._configApp.Config.VirtualMachine.ChromiumSupport;
        try {
          this.comboBoxMinOSVer.SelectionChanged -= this.ComboBoxMinOSVer_SelectionChanged;
          bool found = false;
          // The first requirement whose type matches MinOsVerType, compared case-insensitively,
          // and that maps to a known OS decides the selection. Later matches are ignored.
          foreach (Requirement requirement in this._configApp.Config.Requirements.RequirementList) {
            if (requirement.Type.Equals(Requirement.MinOsVerType, StringComparison.OrdinalIgnoreCase)) {
              OSValue? os = Requirement.GetOSForRequirement(requirement);
              if (os != null) {
                found = true;
                this.comboBoxMinOSVer.SelectedItem = (OSValueItem)os.Value;
                break;
              }
            }
          }
          // With no usable minimum-OS requirement, the first combo entry is selected.
          if (!found) {
            this.comboBoxMinOSVer.SelectedIndex = 0;
          }
        } finally {
          this.comboBoxMinOSVer.SelectionChanged += this.ComboBoxMinOSVer_SelectionChanged;
        }
        this._configApp.RefreshTitle();
      } finally {
        this._refreshing = false;
      }
    }

    private void ComboBoxAppType_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      if (this._refreshing) {
        return;
      }
      // SelectedItem is cast directly to Subsystem, so the combo items must be Subsystem values.
      this._configApp.Config.VirtualMachine.SubSystem = (Subsystem)this.comboBoxAppType.SelectedItem;
      this._configApp.RefreshTitle();
    }

    private void ComboBoxTargetArchitecture_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      if (this._refreshing) {
        return;
      }
      this._configApp.Config.VirtualMachine.TargetArchitecture =
        (TargetArchitecture)this.comboBoxTargetArchitecture.SelectedItem;
      // A changed architecture triggers Reset on the config app instead of only a title refresh.
      this._configApp.Reset();
    }

    private void ComboBoxMinOSVer_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      if (this._refreshing) {
        return;
      }
      // Any selection that is not an OSValueItem, including a cleared selection, removes the
      // minimum-OS requirement instead of replacing it.
      OSValueItem osItemValue = this.comboBoxMinOSVer.SelectedItem as OSValueItem;
      if (osItemValue != null) {
        Requirement requirement = Requirement.GetRequirementFor(osItemValue.OSValue);
        this._configApp.Config.Requirements.ReplaceRequirement(requirement);
      } else {
        this._configApp.Config.Requirements.RemoveRequirement(Requirement.MinOsVerType);
      }
      this._configApp.RefreshTitle();
    }

    private void CheckBoxSpawnVM_CheckChanged(object sender, RoutedEventArgs e) {
      if (this._refreshing) {
        return;
      }
      this._configApp.Config.VirtualMachine.ChildProcessVirtualization.SpawnVm =
        this.checkBoxSpawnVM.IsChecked.GetValueOrDefault(false);
      this._configApp.RefreshTitle();
    }

    private void ButtonExceptionList_Click(object sender, RoutedEventArgs e) {
      // The dialog edits the child-process virtualization settings. The title is refreshed only
      // when it closes with OK.
      using (FormExceptionList frmEx = new FormExceptionList(this._configApp.Config.VirtualMachine.ChildProcessVirtualization)) {
        if (frmEx.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
          this._configApp.RefreshTitle();
        }
      }
    }

    private void CheckBoxExternalCom_CheckChanged(object sender, RoutedEventArgs e) {
      if (this._refreshing) {
        return;
      }
      this._configApp.Config.VirtualMachine.ChildProcessVirtualization.SpawnComServers =
        this.checkBoxExternalCom.IsChecked.GetValueOrDefault(false);
      this._configApp.RefreshTitle();
    }

    private void CheckBoxCompress_CheckChanged(object sender, RoutedEventArgs e) {
      if (this._refreshing) {
        return;
      }
      bool compressing = this.checkBoxCompress.IsChecked.GetValueOrDefault(false);
      // Turning compression on needs a Yes answer. Any other answer unchecks the box and returns
      // before the configuration changes. Turning compression off is applied without a prompt.
      if (compressing && MessageBox.Show("Enabling this setting will decrease container performance. Do you want to continue?",
            CommonSettings.ProductNameFlavored, MessageBoxButton.YesNo, MessageBoxImage.Question) !=
          MessageBoxResult.Yes)
      {
        this.checkBoxCompress.IsChecked = false;
        return;
      }
      this._configApp.Config.VirtualMachine.CompressPayload = compressing;
      this._configApp.RefreshTitle();
    }

    private void CheckBoxUseWindowsLoader_CheckChanged(object sender, RoutedEventArgs e) {
      if (this._refreshing) {
        return;
      }
      this._configApp.Config.VirtualMachine.FaultExecutablesIntoSandbox =
        this.checkBoxUseWindowsLoader.IsChecked.GetValueOrDefault(false);
      this._configApp.RefreshTitle();
    }

    private void CheckBoxNotifyProcessStarts_CheckChanged(object sender, RoutedEventArgs e) {
      if (this._refreshing) {
        return;
      }
      this._configApp.Config.VirtualMachine.NotifyProcessStarts =
        this.checkBoxNotifyProcessStarts.IsChecked.GetValueOrDefault(false);
      this._configApp.RefreshTitle();
    }

    private void CheckBoxEnableXenoCmdLine_CheckChanged(object sender, RoutedEventArgs e) {
      if (this._refreshing) {
        return;
      }
      this._configApp.Config.VirtualMachine.DisableXenocodeCommandLine =
        !this.checkBoxEnableXenoCmdLine.IsChecked.GetValueOrDefault(false);
      this._configApp.RefreshTitle();
    }

    private void CheckBoxChromiumSupport_Checked(object sender, RoutedEventArgs e) {
      if (this._refreshing) {
        return;
      }
      this._configApp.Config.VirtualMachine.ChromiumSupport = this.checkBoxChromiumSupport.IsChecked.GetValueOrDefault(false);
      this._configApp.RefreshTitle();
    }

    private void CheckBoxExeOpt_CheckChanged(object sender, RoutedEventArgs e) {
      if (this._refreshing) {
        return;
      }
      bool exeOpt = this.checkBoxExeOpt.IsChecked.GetValueOrDefault(false);
      // Exe optimization works only with the current-directory option. Enabling it under another
      // option asks the user to confirm switching to the current directory.
      if (exeOpt && this._configApp.Config.WorkingDirectory.DirectoryOption != WorkingDirectory.Option.CurrentDirectory) {
      if (MessageBox.Show(Messages.ExeOptimizationCorequisite, CommonSettings.ProductNameFlavored,
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
          this._configApp.Config.VirtualMachine.ExeOptimization = exeOpt;
          this._configApp.Config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.CurrentDirectory;
          // Both settings changed, so the panel reloads to move the radio selection to the current
          // directory. _refreshing keeps WorkingDir_CheckChanged from reacting to that reload.
          RefreshSettings();
        } else {
          // A No answer unchecks the box and leaves ExeOptimization as it was.
          this.checkBoxExeOpt.IsChecked = false;
        }
      } else {
        this._configApp.Config.VirtualMachine.ExeOptimization = exeOpt;
      }
      this._configApp.RefreshTitle();
    }

    private void CheckBoxKillProcessTree_CheckChanged(object sender, RoutedEventArgs e) {
      if (this._refreshing) {
        return;
      }
      this._configApp.Config.VirtualMachine.ShutdownProcessTree =
        this.checkBoxKillProcessTree.IsChecked.GetValueOrDefault(false);
      this._configApp.RefreshTitle();
    }

    private void TextBoxStartDir_TextChanged(object sender, TextChangedEventArgs e) {
      if (this._refreshing) {
        return;
      }
      this._configApp.Config.WorkingDirectory.SpecificDirectory = this.textBoxStartDir.Text;
      this._configApp.RefreshTitle();
    }

    private void WorkingDir_CheckChanged(object sender, RoutedEventArgs e) {
      if (this._refreshing) {
        return;
      }
      // The path box starts disabled and is re-enabled only in the specified-path branches.
      this.textBoxStartDir.IsEnabled = false;
      if (this.radioCurrentDir.IsChecked.GetValueOrDefault(false)) {
        this._configApp.Config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.CurrentDirectory;
      } else if (this.radioStartupFileDir.IsChecked.GetValueOrDefault(false)) {
        // Leaving the current directory while exe optimization is on needs confirmation. Yes turns
        // optimization off and stores the new option. No checks the current-directory radio again.
        if (this._configApp.Config.VirtualMachine.ExeOptimization) {
          if (MessageBox.Show(Messages.ExeOptimizationCorequisite, CommonSettings.ProductNameFlavored,
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
            this._configApp.Config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.StartupFileDirectory;
            this._configApp.Config.VirtualMachine.ExeOptimization = false;
            // Reloading shows the exe-optimization checkbox as cleared.
            RefreshSettings();
          } else {
            this.radioCurrentDir.IsChecked = true;
          }
        } else {
          this._configApp.Config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.StartupFileDirectory;
        }
      } else if (this.radioSpecifiedPath.IsChecked.GetValueOrDefault(false)) {
        // Same confirmation as for the startup-file directory. Yes also makes the path box
        // editable before the reload.
        if (this._configApp.Config.VirtualMachine.ExeOptimization) {
          if (MessageBox.Show(Messages.ExeOptimizationCorequisite, CommonSettings.ProductNameFlavored,
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
            this._configApp.Config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.SpecifiedPath;
            this.textBoxStartDir.IsEnabled = true;
            this._configApp.Config.VirtualMachine.ExeOptimization = false;
            RefreshSettings();
          } else {
            this.radioCurrentDir.IsChecked = true;
          }
        } else {
          this._configApp.Config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.SpecifiedPath;
          this.textBoxStartDir.IsEnabled = true;
        }
      }
      this._configApp.RefreshTitle();
    }
  }
}
