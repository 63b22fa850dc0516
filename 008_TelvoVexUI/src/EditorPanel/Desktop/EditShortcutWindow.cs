/*
 * Edits one shortcut in a modal dialog. EditShortcutWindow.ShowDialog builds the window, creates
 * an EditShortcutControl over the shortcut, and gives it a callback that enables or disables the
 * action button. The control copies the shortcut's fields into bindable properties, and each
 * change to the name or target reruns the validity check through that callback. When the action
 * button is pressed, AcceptChanges checks the name against sibling shortcuts and then writes the
 * edited values back to the shortcut. ShowCommandConverter maps the stored show-command number to
 * a WindowState for the display-mode choice, and back again.
 */
using TelvoVex.Common;
using TelvoVex.UI.Controls;
using TelvoVex.UI.Icons;
using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using M= TelvoVex.UI.Resources;

namespace TelvoVex.UI.EditorPanel.Desktop
{
  public partial class EditShortcutControl: UserControl, INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Called with the current validity after each name or target change. The window's ShowDialog
    /// passes a callback that enables its action button.
    /// </summary>
    public Action<bool> UpdateAction;

    private IConfigApp _configApp;
    private Shortcut _shortcut;
    private readonly bool _newShortcut;
    private StartupFile _target;
    private ResourceIcon _resourceIcon;
    private BitmapImage _iconBitmap;
    private string _shortcutName= "";
    /// <summary>
    /// Holds a Win32 show-command value. 1 is SW_SHOWNORMAL, the same value ShowCommandConverter
    /// falls back to.
    /// </summary>
    private short _showCmd= 1;

    /// <summary>
    /// The three display-mode choices. ShowCommandConverter maps each one to and from a
    /// show-command number.
    /// </summary>
    private static readonly IEnumerable<WindowState> _displayModes= new WindowState[]{WindowState.Normal, WindowState.Minimized, WindowState.Maximized};

    public IEnumerable<WindowState> DisplayModes
    {
      get
      {
        return _displayModes;
      }
    }

    public string ShortcutName
    {
      get
      {
        return _shortcutName;
      }

      set
      {
        _shortcutName= value;
        NotifyPropertyChanged("ShortcutName");
        // Every assignment reruns validation, even one that leaves the value unchanged, so the
        // action button follows the name as it is typed.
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
        // Assigning the same object again is ignored, so no notification or validation runs.
        if(value!=_target)
        {
          _target= value;
          NotifyPropertyChanged("Target");
          _UpdateAction();
        }
      }
    }

    public bool IsShortcutValid
    {
      get
      {
        // A name made only of spaces counts as empty, so "  " with a target is still invalid.
        return !string.IsNullOrEmpty(ShortcutName.Trim()) && (Target!=null);
      }
    }

    public string Arguments
    {
      get; set;
    }

    public string WorkingDirectory
    {
      get; set;
    }

    public string Description
    {
      get; set;
    }

    public short ShowCmd
    {
      get
      {
        return _showCmd;
      }
      set
      {
        _showCmd= value;
      }
    }

    public ResourceIcon ResourceIcon
    {
      get
      {
        return _resourceIcon;
      }

      set
      {
        _resourceIcon= value;
        NotifyPropertyChanged("ResourceIcon");
        // Keeps IconBitmap in step with the icon. A null icon clears the preview instead of being
        // converted.
        if(value!=null)
          IconBitmap= IconUtil.ConvertToImage(_resourceIcon);
        else
          IconBitmap= null;
      }
    }

    public BitmapImage IconBitmap
    {
      get
      {
        return _iconBitmap;
      }
      set
      {
        _iconBitmap= value;
        NotifyPropertyChanged("IconBitmap");
      }
    }

    public ObservableCollection<StartupFile> StartupFiles
    {
      get;
    } = new ObservableCollection<StartupFile>();

    public EditShortcutControl(IConfigApp configApp, Shortcut shortcut, Action<bool> updateAction)
    {
      _configApp= configApp;
      _shortcut= shortcut;
      // UpdateAction is assigned before the properties below, so their setters already report
      // validity to the window.
      UpdateAction= updateAction;
      ShortcutName= shortcut.Filename;
      Target= shortcut.Target;
      Arguments= shortcut.Arguments;
      WorkingDirectory= shortcut.WorkingDirectory;
      Description= shortcut.Description;
      ShowCmd= shortcut.ShowCmd;
      ResourceIcon= shortcut.ResourceIcon;
      _newShortcut= !IsShortcutValid;

      InitializeComponent();
      // The list is filled after InitializeComponent. The final _UpdateAction reports the state
      // once every field is loaded.
      _ReloadStartupFiles();
      _UpdateAction();
    }

    private void _UpdateAction()
    {
      UpdateAction?.Invoke(IsShortcutValid);
    }

    private void _ReloadStartupFiles()
    {
      StartupFiles.Clear();
      // An entry whose FullPath matches an earlier one, ignoring case, is skipped and the first is
      // kept. For example, C:\App\a.exe and c:\app\A.EXE yield one entry.
      var pathSet= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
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
      var parent= _shortcut.Parent; // Possible that this is object frozen without a parent.
      // Names are compared only with the other children of a folder parent, using case-sensitive
      // string equality. "Readme" beside "readme" therefore passes. A missing or non-folder parent
      // skips the check.
      var anyOther= ((parent!=null) && (parent.Folder==true)) && parent.Children.Where(s=>(s.Filename==ShortcutName) && (s!=_shortcut)).Any();
      if(anyOther)
      {
        // On a name clash nothing is written to the shortcut, and returning false tells the window
        // not to accept.
        WindowBase.ShowMessageDialog(Window.GetWindow(this), "The shortcut name is already in use.", MessageBoxButton.OK);
        return false;
      }

      _shortcut.Filename= ShortcutName;
      _shortcut.Target= Target;
      _shortcut.Arguments= Arguments;
      // The working directory is stored after PathReplacer.ReplacePath, not as typed. The other
      // fields are copied unchanged.
      _shortcut.WorkingDirectory= PathReplacer.ReplacePath(WorkingDirectory);
      _shortcut.Description= Description;
      _shortcut.ShowCmd= ShowCmd;
      _shortcut.ResourceIcon= ResourceIcon;
      return true;
    }

    private void StartupFilesButton_Click(object sender, RoutedEventArgs e)
    {
      // The startup file editor works on the shared configuration. When it reports changes, the
      // list here is rebuilt from that configuration.
      var changes= StartupFilesWindow.ShowDialog(Window.GetWindow(this), _configApp.Config);
      if(changes)
      {
        // The current target is saved before the rebuild and assigned back only if the rebuilt
        // list still contains it.
        var oldStartupFile= Target;
        _ReloadStartupFiles();
        if(StartupFiles.Contains(oldStartupFile))
          Target= oldStartupFile;
      }
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
      ResourceIcon resourceIcon;
      // A cancelled browse leaves the current icon and its preview unchanged.
      var ok= IconBrowserWindow.ShowDialog(Window.GetWindow(this), out resourceIcon);
      if(ok)
        ResourceIcon= resourceIcon;
    }

    public void NotifyPropertyChanged(string propName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
  }//class

  public class ShowCommandConverter: IValueConverter
  {
    public const short SW_SHOWNORMAL= 1;
    public const short SW_SHOWMAXIMIZED= 3;
    public const short SW_SHOWMINNOACTIVE= 7;

    /// <summary>
    /// Maps show-command numbers to window states. Any other value, such as 2, falls back to
    /// Normal, and ConvertBack then returns 1 for it.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var showCmd= (short)value;
      switch(showCmd)
      {
        case SW_SHOWNORMAL: return WindowState.Normal;
        case SW_SHOWMAXIMIZED: return WindowState.Maximized;
        case SW_SHOWMINNOACTIVE: return WindowState.Minimized;
      }
      return WindowState.Normal;
    }

    /// <summary>
    /// Returns the matching show-command constant as a short. An unexpected state yields
    /// SW_SHOWNORMAL.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var windowState= (WindowState)value;
      switch(windowState)
      {
        case WindowState.Normal: return SW_SHOWNORMAL;
        case WindowState.Maximized: return SW_SHOWMAXIMIZED;
        case WindowState.Minimized: return SW_SHOWMINNOACTIVE;
      }
      return SW_SHOWNORMAL;
    }
  }//class

  public class EditShortcutWindow: WindowBase
  {
    private EditShortcutWindow(string title): base(title, null, true, true, false)
    {
      ActionClick+= EditShortcutWindow_ActionClick;
    }

    /// <summary>
    /// Setting DialogResult closes the modal window with success. When AcceptChanges refuses,
    /// DialogResult stays unset and the click is marked handled instead.
    /// </summary>
    private void EditShortcutWindow_ActionClick(object sender, RoutedEventArgs e)
    {
      var shortcutControl= Child as EditShortcutControl;
      if(shortcutControl.AcceptChanges())
        DialogResult= true;
      else
        e.Handled= true;
    }

    public static bool ShowDialog(Window owner, IConfigApp configApp, Shortcut shortcut)
    {
      // An empty filename means a new shortcut, so the add title is used instead of the edit
      // title.
      string title= string.IsNullOrEmpty(shortcut.Filename) ? M.MsiAddShortcutTitle : M.MsiEditShortcutTitle;
      EditShortcutWindow dlg= new EditShortcutWindow(CommonSettings.ProductNameFlavored+M.DialogTitleSeparator+title);
      dlg.Owner= owner;
      // The closure captures dlg so the control can enable the action button. The control's
      // constructor already calls it during construction.
      Action <bool> updateAction= (enable)=>
                                  {
                                    dlg.SetActionButtonEnabled(enable);
                                  };
      var shortcutControl= new EditShortcutControl(configApp, shortcut, updateAction);
      dlg.Child= shortcutControl;
      // ShowDialog returns a nullable bool, so both false and null give false here.
      return dlg.ShowDialog() == true;
    }
  }//class
}//namespace
