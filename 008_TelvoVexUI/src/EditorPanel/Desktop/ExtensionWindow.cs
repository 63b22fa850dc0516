/*
 * Edits one file extension in a modal dialog. ExtensionWindow.ShowDialog hosts an ExtensionControl
 * and passes it a callback that enables the action button while the name is valid. The control
 * normalises the typed name to a leading-dot form. When the action button is pressed,
 * AcceptChanges rejects a name already used by another extension in the active layer, and
 * otherwise writes the name, ProgId and MIME type back.
 */
using TelvoVex.Common;
using TelvoVex.UI.Controls;
using PelvaZa.Config;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using M= TelvoVex.UI.Resources;

namespace TelvoVex.UI.EditorPanel.Desktop
{
  public partial class ExtensionControl: UserControl, INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;
    public Action<bool> UpdateAction;

    private IConfigApp _configApp;
    private Extension _extension;
    private readonly bool _newExtension;
    private string _extensionName= "";

    public string ExtensionName
    {
      get
      {
        return _extensionName;
      }

      set
      {
        // A null assignment is ignored entirely: the stored name, notifications and validation all
        // stay as they were.
        if(value!=null)
        {
          // Trimmed input gains a dot prefix when it lacks one. " txt " becomes ".txt", while
          // ".doc" and "" stay as they are.
          value= value.Trim();
          if(value.Length>0 && (value.StartsWith(".")==false))
            value= "."+value;
          _extensionName= value;
          NotifyPropertyChanged("ExtensionName");
          _UpdateAction();
        }//if
      }
    }
    public bool IsExtensionValid
    {
      get
      {
        var name= ExtensionName.Trim().Trim('.').Trim(); // Extension could be one char plus a . prefix. Trap for empty condition.
        // For example, "." and ".." reduce to empty and are invalid, while ".a" reduces to "a" and
        // is valid.
        return !string.IsNullOrEmpty(name);
      }
    }

    public string ProgId
    {
      get; set;
    }

    public string MimeType
    {
      get; set;
    }

    public ExtensionControl(IConfigApp configApp, Extension extension, Action<bool> updateAction)
    {
      _configApp= configApp;
      _extension= extension;
      UpdateAction= updateAction;
      // Because the setter normalises the name, an extension stored without a dot is shown with
      // one and saved that way on accept.
      ExtensionName= extension.Name;
      ProgId= extension.ProgId;
      MimeType= extension.MimeType;
      _newExtension= !IsExtensionValid;
      InitializeComponent();
      _UpdateAction();
    }

    private void _UpdateAction()
    {
      UpdateAction?.Invoke(IsExtensionValid);
    }

    public bool AcceptChanges()
    {
      // Only the active layer's extensions are compared, with case-sensitive equality, so ".TXT"
      // does not clash with ".txt". The extension being edited is excluded.
      var anyOther= _configApp.Config.Layers.ActiveLayer.Extensions.Where(e=>(e.Name==ExtensionName) && (e!=_extension)).Any();
      if(anyOther)
      {
        WindowBase.ShowMessageDialog(Window.GetWindow(this), "The extension name is already in use.", MessageBoxButton.OK);
        return false;
      }
      _extension.Name= ExtensionName;
      _extension.ProgId= ProgId;
      _extension.MimeType= MimeType;
      return true;
    }

    public void NotifyPropertyChanged(string propName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
  }//class

  public class ExtensionWindow: WindowBase
  {
    private ExtensionWindow(string title): base(title, null, true, true, false)
    {
      ActionClick+= ExtensionWindow_ActionClick;
    }

    private void ExtensionWindow_ActionClick(object sender, RoutedEventArgs e)
    {
      var extensionControl= Child as ExtensionControl;
      // A refused accept leaves DialogResult unset and marks the click handled.
      if(extensionControl.AcceptChanges())
        DialogResult= true;
      else
        e.Handled= true;
    }

    public static bool ShowDialog(Window owner, IConfigApp configApp, Extension extension)
    {
      // An empty name selects the add title, otherwise the edit title.
      string title= string.IsNullOrEmpty(extension.Name) ? M.MsiAddExtensionTitle : M.MsiEditExtensionTitle;
      ExtensionWindow dlg= new ExtensionWindow(CommonSettings.ProductNameFlavored+M.DialogTitleSeparator+title);
      dlg.Owner= owner;
      Action <bool> updateAction= (enable)=>
                                  {
                                    dlg.SetActionButtonEnabled(enable);
                                  };
      var extensionControl= new ExtensionControl(configApp, extension, updateAction);
      dlg.Child= extensionControl;
      return dlg.ShowDialog() == true;
    }
  }//class
}//namespace
