/*
 * Holds the splash screen settings: an image path, a transparency color and a display time in
 * seconds. The defaults are an empty path, magenta and six seconds. Each setter flags a change
 * only when the value differs. Save and Load store the settings as attributes of the handler's
 * element, with the path converted through the configuration's relative and absolute path helpers.
 */
#region Using directives

using System;
using System.Drawing;
using System.IO;
using System.Xml;

#endregion //Using directives

namespace PelvaZa.Config {
    #region SplashImage : IConfigHandler

    public class SplashImage : IConfigHandler {
        const int c_iDefaultSeconds = 6;

        Configuration _config;
        String _sSplashPath;
        Color _colorTransparency;
        int _iDisplaySeconds;
        bool _fChanged;

        public String SplashPath {
            get { return _sSplashPath; }
            set {
                // A null or empty value clears the path and is allowed; any other value must be
                // rooted.
                if (!String.IsNullOrEmpty(value) && !Path.IsPathRooted(value)) {
                    throw new ArgumentException("Must specify absolute path.");
                }
                if (value != _sSplashPath) {
                    _sSplashPath = value;
                    _fChanged = true;
                }
            }
        }
        public Color SplashTransparency {
            get { return _colorTransparency; }
            set {
                if (value != _colorTransparency) {
                    _colorTransparency = value;
                    _fChanged = true;
                }
            }
        }
        public int DisplaySeconds {
            get { return _iDisplaySeconds; }
            set {
                if (value != _iDisplaySeconds) {
                    _iDisplaySeconds = value;
                    _fChanged = true;
                }
            }
        }

        public SplashImage(Configuration config) {
            _config = config;
            _sSplashPath = String.Empty;
            _colorTransparency = Color.Magenta;
            _iDisplaySeconds = c_iDefaultSeconds;
        }

        #region IConfigHandler Members

        public string Name {
            get { return "SplashImage"; }
        }

        public bool Changed {
            get { return _fChanged; }
        }

        public void Save(System.Xml.XmlTextWriter writer) {
            writer.WriteAttributeString("path", _config.GetRelativePath(_sSplashPath));
            // Color.Name gives the name of a named color, and Load turns it back with
            // Color.FromName.
            writer.WriteAttributeString("transparency", _colorTransparency.Name);
            writer.WriteAttributeString("seconds", _iDisplaySeconds.ToString());
        }

        /// <summary>
        /// Load leaves the changed flag as it is. A missing or non-numeric seconds attribute falls
        /// back to six, and a missing transparency keeps the current color.
        /// </summary>
        public void Load(System.Xml.XmlTextReader reader) {
            _sSplashPath = _config.GetAbsolutePathIf(reader.GetAttribute("path"));
            string sColor = reader.GetAttribute("transparency");
            if (!String.IsNullOrEmpty(sColor))
                _colorTransparency = Color.FromName(sColor);
            int iSeconds;
            if (!Int32.TryParse(reader.GetAttribute("seconds"), out iSeconds))
                iSeconds = c_iDefaultSeconds;
            _iDisplaySeconds = iSeconds;
        }

        public void ResetChanged() {
            _fChanged = false;
        }

        #endregion
    }

    #endregion //SplashImage
}
