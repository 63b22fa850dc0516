/*
 * Switches the WPF application between the Dark and Light skins and remembers the choice under the
 * ColorScheme persistence key, with Dark as the default.
 */
using System.Linq;
using Xenocode.Client.Attributes;

using System.Windows;
using Braretro.Common.Shared;
using TelvoVex.Common;

namespace TelvoVex.UI
{
    public static class SkinManager
    {
        [RenameSymbol(false)]
        public enum Skin { Dark, Light }

        public const Skin DefaultSkin = Skin.Dark;

        public static void ActivateSkin(Application app, Skin skin)
        {
            // The skin dictionary is kept at index 0 of the merged dictionaries, so only that slot
            // is checked and replaced, and other dictionaries stay. For example, Light loads
            // .../Styles/Skins/Light.xaml.
            if (app.Resources.MergedDictionaries.Any()
                && app.Resources.MergedDictionaries[0].Source.AbsolutePath.Contains("/Styles/Skins/"))
            {
                app.Resources.MergedDictionaries.RemoveAt(0);
            }

            var skinDictionary = new ResourceDictionary();
            skinDictionary.Source = new System.Uri(string.Format("pack://application:,,,/TelvoVex.UI;component/Styles/Skins/{0}.xaml", skin));
            app.Resources.MergedDictionaries.Insert(0, skinDictionary);
        }

        public static void ActivateSavedSkin(Application app)
        {
            if (GetSavedSkin() == Skin.Light)
            {
                ActivateSkin(app, Skin.Light);
            }
            else
            {
                ActivateSkin(app, Skin.Dark);
            }
        }

        public static void SetSavedSkin(Skin skin)
        {
            Persistence.SetValue("ColorScheme", skin.ToString());
        }

        public static Skin GetSavedSkin()
        {
            string str = Persistence.GetValue("ColorScheme");
            if (!string.IsNullOrEmpty(str))
            {
                // Parsing ignores case, so a stored "light" gives Skin.Light. A missing or empty
                // value gives DefaultSkin.
                return (Skin)(System.Enum.Parse(typeof(Skin), str, true));
            }

            return DefaultSkin;
        }
    }
}
