/*
 * Asks in a Windows Forms message box whether a startup file should be removed, shows the file
 * path under the question, and returns Yes, No or Cancel.
 */
using TelvoVex.Common;
using System.Windows.Forms;

namespace TelvoVex.UI.EditorPanel.Desktop
{
  public class RemoveStartupFileQuestion
  {
    private RemoveStartupFileQuestion()
    {
    }

    /// <summary>
    /// An owner that is not an IWin32Window becomes null, and no path is shown below the question.
    /// </summary>
    public static DialogResult Ask(object o)
    {
      return Ask(o as IWin32Window, null);
    }

    public static DialogResult Ask(IWin32Window owner, string path)
    {
      return MessageBox.Show(owner,
                             Messages.StartupFileRemoveQuestion+"\n\n"+path,
                             CommonSettings.ProductNameFlavored,
                             MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
    }
  }//class
}//namespace
