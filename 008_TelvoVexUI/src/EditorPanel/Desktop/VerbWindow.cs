/*
 * Edits one verb of a ProgID in a modal dialog. VerbWindow.ShowDialog records the verb and whether
 * it is new, then hosts a VerbControl. The control loads the verb's name, default flag and
 * command, plus either inheritance or an explicit startup file target with arguments. Validity is
 * reported through a callback that enables the action button, and it needs a non-blank name and
 * either inheritance or a chosen target. On the action button, AcceptChanges checks names among
 * the parent's verbs and writes back. A separate closing handler can still change an existing verb
 * when the window closes without accepting.
 */
using TelvoVex.Common;
using TelvoVex.UI.Controls;
using PelvaZa.Config;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using M= TelvoVex.UI.Resources;

namespace TelvoVex.UI.EditorPanel.Desktop
{
  public partial class VerbControl: UserControl, INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;
    public Action<bool> UpdateAction;

    private IConfigApp _configApp;
    private Verb _verb;
    private readonly bool _newVerb;
    private StartupFile _target;
    private string _verbName= "";
    /// <summary>
    /// Inheritance is on unless the constructor finds a stored target path.
    /// </summary>
    private bool _inherit= true;

    public string VerbName
    {
      get
      {
        return _verbName;
      }

      set
      {
        _verbName= value;
        NotifyPropertyChanged("VerbName");
        _UpdateAction();
      }
    }

    public bool IsDefault
    {
      get; set;
    }

    public string Command
    {
      get; set;
    }

    public bool Inherit
    {
      get
      {
        return _inherit;
      }

      set
      {
        _inherit= value;
        NotifyPropertyChanged("Inherit");
        // Toggling inheritance reruns validation, because a target becomes required once
        // inheritance is off.
        _UpdateAction();
      }
    }

    public StartupFile Target
    {
      get
      {
        return _target;
      }

      set
      {
        if(value!=_target)
        {
          _target= value;
          NotifyPropertyChanged("Target");
          _UpdateAction();
        }
      }
    }

    public string Arguments
    {
      get; set;
    }

    public bool IsVerbValid
    {
      get
      {
        // For example, the name "open" with Inherit off and no target is invalid. Switching
        // Inherit on makes it valid without a target.
        return !string.IsNullOrEmpty(VerbName.Trim()) && (Inherit || (Target!=null));
      }
    }

    public ObservableCollection<StartupFile> StartupFiles
    {
      get;
    } = new ObservableCollection<StartupFile>();

    public VerbControl(IConfigApp configApp, Verb verb, Action<bool> updateAction)
    {
      _configApp= configApp;
      _verb= verb;
      UpdateAction= updateAction;
      VerbName= verb.Name;
      IsDefault= verb.Default;
      Command= verb.CommandName;
      // A stored target path turns inheritance off and is resolved to a startup file object.
      // Arguments are loaded only in this case.
      if(string.IsNullOrEmpty(_verb.Target)==false)
      {
        Inherit= false;
        Target= _configApp.Config.StartupFiles.GetStartupFileFromPath(_verb.Target);
        Arguments= _verb.Arguments;
      }
      _newVerb= !IsVerbValid;
      InitializeComponent();
      _ReloadStartupFiles();
      _UpdateAction();
    }

    private void _UpdateAction()
    {
      UpdateAction?.Invoke(IsVerbValid);
    }

    private void _ReloadStartupFiles()
    {
      StartupFiles.Clear();
      // Keeps the first of any entries whose FullPath differs only in case.
      var pathSet= new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach(var sf in _configApp.Config.StartupFiles)
      {
        if(pathSet.Contains(sf.FullPath)==false)
        {
          pathSet.Add(sf.FullPath);
          StartupFiles.Add(sf);
        }
      }//foreach
    }//method

    public bool AcceptChanges()
    {
      var parent= _verb.Parent; // Possible that this is object frozen without a parent.
      // Names must be unique only among the verbs of the same parent, compared case-sensitively.
      // Without a parent, no check is made.
      var anyOther= (parent!=null) && parent.Verbs.Where(v=>(v.Name==VerbName) && (v!=_verb)).Any();
      if(anyOther)
      {
        WindowBase.ShowMessageDialog(Window.GetWindow(this), "The verb name is already in use for this ProgID.", MessageBoxButton.OK);
        return false;
      }

      _verb.Name= VerbName;
      _verb.Default= IsDefault;
      _verb.CommandName= Command;
      // Inheriting sets both target and arguments to null, so values entered before Inherit was
      // ticked are dropped. Otherwise the target's full path is stored rather than the object
      // itself.
      if(Inherit==true)
      {
        _verb.Target= null;
        _verb.Arguments= null;
      }
      else
      {
        _verb.Target= Target.FullPath;
        _verb.Arguments= Arguments;
      }//else
      return true;
    }//method

    private void StartupFilesButton_Click(object sender, RoutedEventArgs e)
    {
      var changes= StartupFilesWindow.ShowDialog(Window.GetWindow(this), _configApp.Config);
      if(changes)
      {
        // The current target is saved and set again only if the rebuilt list still holds it. The
        // setter skips an unchanged value.
        var oldStartupFile= Target;
        _ReloadStartupFiles();
        if(StartupFiles.Contains(oldStartupFile))
          Target= oldStartupFile;
      }
    }

    public void NotifyPropertyChanged(string propName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
  }//class

  public class VerbWindow: WindowBase
  {
    private VerbWindow(string title): base(title, null, true, true, false)
    {
      ActionClick+= VerbWindow_ActionClick;
      Closing+= VerbWindow_Closing;
    }

    /// <summary>
    /// Runs on every close. Suppose the window closes without an accepted result, for a verb that
    /// had a name when opened, and the control has no target. Then the verb's stored target and
    /// arguments are cleared and the result is set to true, so the caller sees a change even though
    /// AcceptChanges did not run.
    /// </summary>
    private void VerbWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      var verbControl= Child as VerbControl;
      if((DialogResult!=true) && (_newVerb==false) && (verbControl.Target==null))
      {
        _verb.Target= null;
        _verb.Arguments= null;
        DialogResult= true;
      }
    }

    private void VerbWindow_ActionClick(object sender, RoutedEventArgs e)
    {
      var verbControl= Child as VerbControl;
      // A refused accept leaves DialogResult unset and marks the click handled.
      if(verbControl.AcceptChanges())
        DialogResult= true;
      else
        e.Handled= true;
    }

    public static bool ShowDialog(Window owner, IConfigApp configApp, Verb verb)
    {
      string type= string.IsNullOrEmpty(verb.Name) ? M.MsiAddVerbTitle : M.MsiEditVerbTitle;
      VerbWindow dlg= new VerbWindow(CommonSettings.ProductNameFlavored+M.DialogTitleSeparator+type);
      dlg.Owner= owner;

      // These are set before the control is created and are read by the Closing handler. Here
      // _newVerb depends only on whether the verb had a name, unlike the control's own flag, which
      // comes from validity.
      dlg._verb= verb;
      dlg._newVerb= string.IsNullOrEmpty(verb.Name);

      Action <bool> updateAction= (enable)=>
                                  {
                                    dlg.SetActionButtonEnabled(enable);
                                  };
      var verbControl= new VerbControl(configApp, verb, updateAction);
      dlg.Child= verbControl;
      return dlg.ShowDialog() == true;
    }
    /// <summary>
    /// Assigned only by ShowDialog and read by the Closing handler.
    /// </summary>
    private Verb _verb;
    private bool _newVerb;
  }//class
}//namespace
