/*
 * Shows the debugger options as a modal dialog. The dialog is filled from the saved skin and from
 * Settings.Current, then wrapped around an OptionsControl. Values go back into settings only when
 * the dialog returns true. The skin is stored and applied to the running application first, and
 * then the remaining settings are copied and saved together.
 */
using System.Windows;
using TelvoVex.Common;
using TelvoVex.UI.Controls;

namespace TelvoVex.UI.Debugger
{
    public class OptionsWindow : WindowBase
    {
        /// <summary>
        /// The constructor is private, so ShowDialog is the only way to open this window.
        /// </summary>
        private OptionsWindow(string title) :
            base(CommonSettings.DebuggerProductName, title, true, true, false)
        {
        }

        public static void ShowDialog(Window owner)
        {
            OptionsWindow window = new OptionsWindow("Debugger Options");

            OptionsControl control = new OptionsControl();

            control.Skin = SkinManager.GetSavedSkin();

            control.TextEditorPath = Settings.Current.TextEditorPath;
            control.TextDiffPath = Settings.Current.TextDiffPath;

            control.HideTextEditorConsole = Settings.Current.HideTextEditorConsole;
            control.HideTextDiffConsole = Settings.Current.HideTextDiffConsole;

            control.WorkspaceSaveOption = Settings.Current.WorkspaceSaveOption;

            window.Child = control;

            window.Owner = owner;
            // A null result, such as closing the window without confirming, counts as cancel, and
            // nothing is written.
            bool dialogResult = window.ShowDialog().GetValueOrDefault(false);

            if (dialogResult)
            {
                SkinManager.SetSavedSkin(control.Skin);
                // The new skin is applied to the running application at once instead of waiting
                // for a restart.
                SkinManager.ActivateSavedSkin(System.Windows.Application.Current);

                Settings.Current.TextEditorPath = control.TextEditorPath;
                Settings.Current.HideTextEditorConsole = control.HideTextEditorConsole;
                Settings.Current.TextDiffPath = control.TextDiffPath;
                Settings.Current.HideTextDiffConsole = control.HideTextDiffConsole;
                Settings.Current.WorkspaceSaveOption = control.WorkspaceSaveOption;

                // Save runs once, after every field has been copied.
                Settings.Current.Save();
            }
        }
    }
}
