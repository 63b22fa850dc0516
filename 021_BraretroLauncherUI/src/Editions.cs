/*
 * Finds branding images and edition strings next to the entry assembly's executable and serves
 * them through one lazily created shared instance. Each image property checks for its file on
 * every read, builds a new image object, and returns null when the file is missing, so callers
 * must handle null. Edition text comes from edition.ini through the Windows profile API, which
 * falls back to a built-in default when the file or key is missing. The absence of that file alone
 * marks the standard edition.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Braretro.Launcher.UI {
    public class Editions {
        static Editions() {
            // Computed once here; every asset and ini path is combined with this directory.
            s_resourceDir = Path.GetDirectoryName(
                Assembly.GetEntryAssembly().Location);
        }

        private static Editions s_current = null;

        /// <summary>
        /// Created on first read and reused after that; the instance keeps no state, since each
        /// property goes back to disk.
        /// </summary>
        public static Editions Current {
            get {
                if (s_current == null) {
                    s_current = new Editions();
                }
                return s_current;
            }
        }

        private static readonly string s_resourceDir;

        public ImageSource Icon {
            get {
                string path = Path.Combine(s_resourceDir, "Icon.ico");
                if (File.Exists(path)) {
                    // OnLoad reads the whole file while the frame is created, so the file is not
                    // kept open afterwards.
                    return BitmapFrame.Create(
                        new Uri(path),
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);
                }
                return null;
            }
        }

        public Icon SystemTrayIconOldFormat {
            get {
                string path = Path.Combine(s_resourceDir, "SystemTray.ico");
                if (File.Exists(path)) {
                    // Returns a System.Drawing icon rather than a WPF ImageSource, for consumers
                    // that need the older GDI+ icon type.
                    return new Icon(path);
                }
                return null;
            }
        }

        public ImageSource TitleWatermark {
            get {
                string path = Path.Combine(s_resourceDir, "TitleWatermark.png");
                if (File.Exists(path)) {
                    return new BitmapImage(new Uri(path));
                }
                return null;
            }
        }

        public BitmapImage Logo {
            get {
                string path = Path.Combine(s_resourceDir, "Logo-Normal.png");
                if (File.Exists(path)) {
                    return new BitmapImage(new Uri(path));
                }
                return null;
            }
        }

        public ImageSource LogoContrast {
            get {
                string path = Path.Combine(s_resourceDir, "Logo-Contrast.png");
                if (File.Exists(path)) {
                    return new BitmapImage(new Uri(path));
                }
                return null;
            }
        }

        public BitmapImage HeaderBackground {
            get {
                string path = Path.Combine(s_resourceDir,
                    "HeaderBackground.png");
                if (File.Exists(path)) {
                    return new BitmapImage(new Uri(path));
                }
                return null;
            }
        }

        /// <summary>
        /// True whenever edition.ini is missing; what the file contains plays no part.
        /// </summary>
        public bool StandardEdition {
            get {
                var path = Path.Combine(s_resourceDir, "edition.ini");
                return !File.Exists(path);
            }
        }

        public string BrandName {
            get {
                var path = Path.Combine(s_resourceDir, "edition.ini");
                // For example, if edition.ini has no console section or no brandname key, the
                // result is "Almetra".
                return _ReadValue(path, "console", "brandname", "Almetra");
            }
        }

        public string ProductName {
            get {
                var path = Path.Combine(s_resourceDir, "edition.ini");
                return _ReadValue(path, "console", "productname",
                    "Almetra Desktop");
            }
        }

        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section,
            string key, string def, StringBuilder retVal, int size,
            string filePath);

        private static string _ReadValue(
            string path, string section, string key, string defaultValue) {
            // The 10240-character buffer caps the value read; longer values come back truncated.
            // The API's return count is ignored, and the buffer's text is the result.
            var sb = new StringBuilder(10 * 1024);
            GetPrivateProfileString(section, key, defaultValue,
                sb, sb.Capacity, path);
            return sb.ToString();
        }
    }
}
