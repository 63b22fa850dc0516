/*
 * Edits one ProgID in a modal dialog. ProgIDWindow.ShowDialog hosts a ProgIDControl and passes it
 * a callback that enables the action button whenever the name is non-blank. The control copies the
 * name, description and icon from the ProgID, keeps an icon preview in step with the chosen icon,
 * and lets the icon be picked in a separate browser dialog. Only AcceptChanges writes back, and
 * only after rejecting a name that another ProgID in the active layer already uses.
 */
using TelvoVex.Common;
using TelvoVex.UI.Controls;
using TelvoVex.UI.Icons;
using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using M= TelvoVex.UI.Resources;

namespace TelvoVex.UI.EditorPanel.Desktop
{
  public partial class ProgIDControl: System.Windows.Controls.UserControl, INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;
    public Action<bool> UpdateAction;

    private IConfigApp _configApp;
    private ProgId _progId;
    private ResourceIcon _resourceIcon;
    private BitmapImage _iconBitmap;
    private string _progIdName= "";

    public string ProgIdName
    {
      get
      {
        return _progIdName;
      }

      set
      {
        // Every assignment reruns validation, so the action button follows the name as it is
        // typed.
        _progIdName= value;
        NotifyPropertyChanged("Name");
        _UpdateAction();
      }
    }

    public bool IsProgIdValid
    {
      get
      {
        // A name made only of whitespace counts as empty, but the name itself is stored untrimmed.
        return !string.IsNullOrEmpty(ProgIdName.Trim());
      }
    }

    public string Description
    {
      get; set;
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
        // Setting the icon also replaces the preview: IconUtil converts a non-null icon, and null
        // clears the image.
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

    public ProgIDControl(IConfigApp configApp, ProgId progId, Action<bool> updateAction)
    {
      _configApp= configApp;
      _progId= progId;
      // The callback is stored before the properties are copied, so their setters report validity.
      // The last _UpdateAction repeats the report once loading is done.
      UpdateAction= updateAction;
      ProgIdName= progId.Name;
      Description= progId.Description;
      ResourceIcon= progId.ResourceIcon;
      InitializeComponent();
      _UpdateAction();
    }

    private void _UpdateAction()
    {
      UpdateAction?.Invoke(IsProgIdValid);
    }

    public bool AcceptChanges()
    {
      // Only ProgIDs of the active layer are compared, by case-sensitive name, and the ProgID
      // being edited is excluded.
      var anyOther= _configApp.Config.Layers.ActiveLayer.ProgIds.Where(p=>(p.Name==ProgIdName) && (p!=_progId)).Any();
      if(anyOther)
      {
        WindowBase.ShowMessageDialog(Window.GetWindow(this), "The ProgID name is already in use.", MessageBoxButton.OK);
        return false;
      }
      _progId.Name= ProgIdName;
      _progId.Description= Description;
      _progId.ResourceIcon= ResourceIcon;
      return true;
    }

    private void BrowseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      ResourceIcon resourceIcon;
      // If the browser is cancelled, the current icon and preview stay as they are.
      var ok= IconBrowserWindow.ShowDialog(Window.GetWindow(this), out resourceIcon);
      if(ok)
        ResourceIcon= resourceIcon;
    }

    public void NotifyPropertyChanged(string propName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
  }//class

  public class ProgIDWindow: WindowBase
  {
    private ProgIDWindow(string title): base(title, null, true, true, false)
    {
      ActionClick+= ProgIDWindow_ActionClick;
    }

    private void ProgIDWindow_ActionClick(object sender, RoutedEventArgs e)
    {
      var progIDControl= Child as ProgIDControl;
      // When AcceptChanges refuses, DialogResult stays unset and the click is marked handled.
      if(progIDControl.AcceptChanges())
        DialogResult= true;
      else
        e.Handled= true;
    }

    public static bool ShowDialog(Window owner, IConfigApp configApp, ProgId progId)
    {
      // An empty name selects the add title, otherwise the edit title.
      string title= string.IsNullOrEmpty(progId.Name) ? M.MsiAddProgIdTitle : M.MsiEditProgIdTitle;
      ProgIDWindow dlg= new ProgIDWindow(CommonSettings.ProductNameFlavored+M.DialogTitleSeparator+title);
      dlg.Owner= owner;
      Action <bool> updateAction= (enable)=>
                                  {
                                    dlg.SetActionButtonEnabled(enable);
                                  };
      var progIDControl= new ProgIDControl(configApp, progId, updateAction);
      dlg.Child= progIDControl;
      // Only an explicit true DialogResult counts as accepted.
      return dlg.ShowDialog() == true;
    }
  }//class
}//namespace
