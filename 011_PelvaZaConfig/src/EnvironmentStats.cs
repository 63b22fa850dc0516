using System;
using System.Runtime.InteropServices;

using Braretro.Common.Utility;
using PelvaZa.Config.Extensions;

namespace PelvaZa.Config
{
    /// <summary>
    /// Container for Environment Statistics
    /// </summary>
    public class EnvironmentStats : IConfigHandler
    {
        #region Data Members
        private Version _versionIE;
        private Version _versionOS;
        private OSArchitecture? _osArchitecture;

        private bool _fChanged;
        #endregion

        #region Properties
        /// <summary>
        /// Gets the product version number of Microsoft Internet Explorer (IE) installed on the host system.
        /// </summary>
        public Version IEVersion
        {
            get { return _versionIE; }
            internal set
            {
                // Version equality is by value, so assigning an equal Version does not mark a
                // change.
                if (value != _versionIE)
                {
                    _versionIE = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Gets the version number of the operating system installed on the host system.
        /// </summary>
        public Version OSVersion
        {
            get { return _versionOS; }
            internal set
            {
                if (value != _versionOS)
                {
                    _versionOS = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Gets the architecture of the operating system installed on the host system.
        /// </summary>
        public OSArchitecture? Architecture
        {
            get
            {
                return _osArchitecture;
            }
            internal set
            {
                if (value != _osArchitecture)
                {
                    _osArchitecture = value;
                    MarkChanged();
                }
            }
        }

        /// <summary>
        /// Gets whether the settings are empty.
        /// </summary>
        public bool IsEmpty
        {
            // Empty only when all three values are null; any single value makes it non-empty.
            get { return ((OSVersion == null) && (Architecture == null) && (IEVersion == null)); }
        }
        #endregion // Properties

        #region Construction
        /// <summary>
        /// Constructs an empty Environment.
        /// </summary>
        public EnvironmentStats()
        {
            // Neither constructor sets the changed flag, so initial values do not count as
            // changes.
            _versionIE = null;
            _versionOS = null;
            _osArchitecture = null;
        }

        /// <summary>
        /// Constructs an Environment with initial values.
        /// </summary>
        public EnvironmentStats(Version versionIE, Version versionOS, OSArchitecture? osArchitecture)
        {
            _versionIE = versionIE;
            _versionOS = versionOS;
            _osArchitecture = osArchitecture;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Clears the Environment information.
        /// </summary>
        public void Clear()
        {
            OSVersion = null;
            Architecture = null;
            IEVersion = null;
        }

        /// <summary>
        /// Sets the Environment information based on the host system.
        /// </summary>
        public void PopulateFromHost()
        {
            OSVersion = Environment.OSVersion.Version;
            IEVersion = Util.IEVersion;
            // Arm64 is checked first because the fallback only tells 64-bit from 32-bit and would
            // report Arm64 as x64.
            if (RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64)
                Architecture = OSArchitecture.Arm64;
            else
                Architecture = Util.IsOS64Bit ? OSArchitecture.x64 : OSArchitecture.x86;
        }

        /// <summary>
        /// Factory method for creating an instance based on the host system
        /// </summary>
        public static EnvironmentStats FromHost()
        {
            EnvironmentStats stats = new EnvironmentStats();
            stats.PopulateFromHost();
            return stats;
        }

        /// <summary>
        /// Copies members from one EnvironmentStats instance to another.
        /// </summary>
        public static void CopyMembers(EnvironmentStats src, EnvironmentStats dest)
        {
            // Goes through the setters, so dest is marked changed only when a value actually
            // differs.
            dest.OSVersion = src.OSVersion;
            dest.Architecture = src.Architecture;
            dest.IEVersion = src.IEVersion;
        }
        #endregion
    
        #region IConfigHandler Members
        /// <summary>
        /// The name of this handler
        /// </summary>
        public string Name
        {
            get { return "EnvironmentStats"; }
        }

        /// <summary>
        /// States whether the configuration has been changed.
        /// </summary>
        public bool Changed
        {
            get { return _fChanged; }
        }

        /// <summary>
        /// Method to mark a configuration setting as changed.
        /// </summary>
        public void MarkChanged()
        {
            _fChanged = true;
        }

        /// <summary>
        /// Saves the configuration settings to an XmlTextWriter.
        /// </summary>
        public void Save(System.Xml.XmlTextWriter writer)
        {
            // Null values are left out rather than written as empty, and Load treats a missing or
            // empty attribute as no value.
            if (_versionOS != null)
            {
                writer.WriteAttributeString("osVersion", _versionOS.ToString());
            }
            if (_osArchitecture != null)
            {
                // The enum name is written so Enum.Parse in Load can read it back.
                writer.WriteAttributeString("architecture", _osArchitecture.ToString());
            }
            if (_versionIE != null)
            {
                writer.WriteAttributeString("ieVersion", _versionIE.ToString());
            }
        }

        /// <summary>
        /// Loads the configuration settings from an XmlTextReader.
        /// </summary>
        public void Load(System.Xml.XmlTextReader reader)
        {
            // Absent attributes leave the current field untouched instead of clearing it, so
            // loading onto a populated instance can keep old values.
            string osVersion = reader.GetAttribute("osVersion");
            if (!string.IsNullOrEmpty(osVersion))
            {
                // Version and Enum.Parse throw on text they cannot parse, so a malformed attribute
                // stops the load.
                _versionOS = new Version(osVersion);
            }

            string arch = reader.GetAttribute("architecture");
            if (!string.IsNullOrEmpty(arch))
            {
                _osArchitecture = (OSArchitecture)Enum.Parse(typeof(OSArchitecture), arch);
            }

            string ieVersion = reader.GetAttribute("ieVersion");
            if (!string.IsNullOrEmpty(ieVersion))
            {
                _versionIE = new Version(ieVersion);
            }
        }

        /// <summary>
        /// Marks the configuration settings as unchanged.  (saved in config xml)
        /// </summary>
        public void ResetChanged()
        {
            _fChanged = false;
        }
        #endregion
    }
}
