using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TelvoVex.Common;
using TelvoVex.UI.Controls;

namespace TelvoVex.UI.Debugger.Tools
{
    /// <summary>
    /// Looks a GUID up in the registry's class, interface, type library and AppID keys (both
    /// views) and lists what each key holds. One window at most; showing it again brings it back
    /// to the front.
    /// </summary>
    public class ClsidLookupWindow : WindowBase
    {
        private static readonly string[] s_keys =
        {
            @"CLSID\{0}", @"Interface\{0}", @"TypeLib\{0}", @"AppID\{0}",
            @"WOW6432Node\CLSID\{0}", @"WOW6432Node\Interface\{0}", @"WOW6432Node\TypeLib\{0}", @"WOW6432Node\AppID\{0}",
        };

        private static ClsidLookupWindow s_instance;

        private readonly TextBox _guid = new TextBox { MinWidth = 300 };
        private readonly TextBox _result = new TextBox { IsReadOnly = true, Height = 300, Width = 500, Margin = new Thickness(0, 4, 0, 0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        private ClsidLookupWindow()
            : base(CommonSettings.DebuggerProductName, "GUID Lookup", false, true, false)
        {
            ShowInTaskbar = true;
            var panel = new StackPanel();
            panel.Children.Add(new Label { Content = "GUID:" });
            panel.Children.Add(_guid);
            panel.Children.Add(_result);
            Child = panel;

            SetActionButtonText("Look up");
            SetActionButtonHandler((s, e) => _result.Text = Lookup(_guid.Text));
            Closed += (s, e) => s_instance = null;
        }

        public static void ShowInstance()
        {
            if (s_instance == null)
            {
                s_instance = new ClsidLookupWindow();
                s_instance.Show();
            }
            s_instance.Activate();
        }

        /// <summary>
        /// Each key found, its values, and the default value of each subkey.
        /// </summary>
        public static string Lookup(string text)
        {
            Guid guid;
            if (!Guid.TryParse(text.Trim(), out guid))
                return "Not a GUID";

            var sb = new StringBuilder();
            foreach (string format in s_keys)
            {
                string path = String.Format(format, guid.ToString("B").ToUpperInvariant());
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(path))
                {
                    if (key == null)
                        continue;
                    sb.AppendLine(@"HKEY_CLASSES_ROOT\" + path);
                    foreach (string name in key.GetValueNames())
                        sb.AppendLine($"  {(name.Length == 0 ? "(Default)" : name)} = {key.GetValue(name)}");
                    foreach (string subName in key.GetSubKeyNames())
                    {
                        using (RegistryKey sub = key.OpenSubKey(subName))
                            sb.AppendLine($"  {subName}: {sub?.GetValue(null)}");
                    }
                }
            }
            return sb.Length == 0 ? "Not found" : sb.ToString();
        }
    }
}
