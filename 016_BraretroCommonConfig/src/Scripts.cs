/*
 * Holds a startup script path, a shutdown script path and two flags, run-as-admin and
 * exit-on-non-zero-return, and saves them as attributes of a Scripts element. Property setters set
 * the local changed flag and notify the owning Configuration only when a value actually changes,
 * while Load assigns fields directly and flags nothing. The shim parameter members pack a path and
 * its flags into a pipe-separated string, and FromShimParameter splits such a string back apart.
 */
using System;
using System.Text;
using System.Xml;

namespace Braretro.Common.Config
{
  public class Scripts : IConfigHandler
    {
        #region attribute names
        private const string c_StartupAttribute = "startup";
        private const string c_ShutdownAttribute = "shutdown";
        private const string c_RunAsAdminAttribute = "runAsAdmin";
        private const string c_ExitOnNonZeroReturnAttribute = "exitOnNonZeroReturnValue";
        #endregion

        // Our parent config object.
        private readonly Configuration _config;

        /// <summary>
        /// Both path fields start as null and stay null until a setter or Load assigns them.
        /// </summary>
        private string _startupScriptPath;
        private string _shutdownScriptPath;
        private bool _runAsAdmin;
        private bool _exitOnNonZeroReturnValue;

        // Whether or not the startup script has changed since we last saved.
        private bool _fChanged = false;

        public string StartupScriptPath
        {
            get { return _startupScriptPath; }
            set 
            {
                // Null throws, but an empty string is accepted. Save and StartupScriptShimParam
                // treat an empty string as no startup script.
                if (value == null)
                    throw new ArgumentNullException("StartupScriptPath");

                if (value != _startupScriptPath)
                {
                    _startupScriptPath = value;
                    _MarkChanged();
                }
            }
        }

        public string ShutdownScriptPath
        {
            get { return _shutdownScriptPath; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("ShutdownScriptPath");

                if (value != _shutdownScriptPath)
                {
                    _shutdownScriptPath = value;
                    _MarkChanged();
                }
            }
        }

        public bool RunAsAdmin
        {
            get { return _runAsAdmin; }
            set
            {
                if (value != _runAsAdmin)
                {
                    _runAsAdmin = value;
                    _MarkChanged();
                }
            }
        }

        public bool ExitOnNonZeroReturnValue
        {
            get { return _exitOnNonZeroReturnValue; }
            set
            {
                if (value != _exitOnNonZeroReturnValue)
                {
                    _exitOnNonZeroReturnValue = value;
                    _MarkChanged();
                }
            }
        }

        #region Shim parameter helper functions and constructor

        // The shim parameter format is:
        // <script path>|<run as admin>[|<exit on non-zero return value>]
        // For example:
        // "%WINDIR%\my script.cmd|true"

        public static void FromShimParameter(string shimParam, out string scriptPath, out bool runAsAdmin, out bool exitOnNonZero)
        {
            // For "run.cmd|false|1" this gives the path run.cmd, runAsAdmin false and
            // exitOnNonZero true.
            string[] parts = shimParam.Split('|');
            scriptPath = parts[0];
            // Missing flags default to false, so a bare path parses as neither admin nor
            // exit-on-non-zero.
            if (parts.Length > 1)
                runAsAdmin = XmlConvert.ToBoolean(parts[1]);
            else
                runAsAdmin = false;

            if (parts.Length > 2)
                exitOnNonZero = XmlConvert.ToBoolean(parts[2]);
            else
                exitOnNonZero = false;
        }

        public string StartupScriptShimParam
        {
            get
            {
                // Returns null rather than a string when no startup script is set.
                if (string.IsNullOrEmpty(_startupScriptPath))
                    return null;

                // Append the run-as-admin flag and, if set, the exit-on-non-zero flag.
                var builder = new System.Text.StringBuilder();
                builder.Append(_startupScriptPath);
                builder.Append("|");
                builder.Append(XmlConvert.ToString(_runAsAdmin));
                // The third field appears only when it is true. With path a.cmd and runAsAdmin
                // false, this gives "a.cmd|false|true" when exit is set and "a.cmd|false" when it
                // is not. FromShimParameter reads a missing field as false, so both forms
                // round-trip.
                if (_exitOnNonZeroReturnValue)
                {
                    builder.Append("|");
                    builder.Append(XmlConvert.ToString(_exitOnNonZeroReturnValue));
                }
                return builder.ToString();
            }
        }

        public string ShutdownScriptShimParam
        {
            get
            {
                if (string.IsNullOrEmpty(_shutdownScriptPath))
                    return null;

                // Append the run-as-admin flag.
                var builder = new System.Text.StringBuilder();
                builder.Append(_shutdownScriptPath);
                builder.Append("|");
                // The shutdown parameter shares the startup script's run-as-admin flag and never
                // carries the exit-on-non-zero flag.
                builder.Append(XmlConvert.ToString(_runAsAdmin));
                return builder.ToString();
            }
        }

        #endregion

        //--------------------------------------------------------------------
        // Function:    Scripts constructor
        //
        //--------------------------------------------------------------------
        public Scripts(Configuration config)
        {
            // A null config throws here, so _MarkChanged always has a Configuration to forward to.
            if (config == null)
                throw new ArgumentNullException("config");

            _config = config;
        }

        //--------------------------------------------------------------------
        // Function:    _MarkChanged
        //
        // Description: Sets the changed flag.
        //--------------------------------------------------------------------
        private void _MarkChanged()
        {
            // Every change is recorded both in this section's flag and on the owning
            // Configuration.
            _fChanged = true;
            _config.MarkChanged();
        }

        //--------------------------------------------------------------------
        // Function:    Name
        //--------------------------------------------------------------------
        public string Name
        {
            get
            {
                return "Scripts";
            }
        }

        //--------------------------------------------------------------------
        // Function:    Changed
        //--------------------------------------------------------------------
        public bool Changed
        {
            // True after any setter changed a value since construction or the last ResetChanged.
            // Load does not set it.
            get
            {
                return _fChanged;
            }
        }

        //--------------------------------------------------------------------
        // Function:    Save
        //--------------------------------------------------------------------
        public void Save(XmlTextWriter writer)
        {
            // Writes attributes only, so the writer must be on a started Scripts element with no
            // child content written yet.
            if (writer == null)
                throw new ArgumentNullException("writer");

            // Don't save anything if there are no scripts
            if (string.IsNullOrEmpty(_startupScriptPath) && string.IsNullOrEmpty(_shutdownScriptPath))
                return;

            // Save off the scripts
            if (!string.IsNullOrEmpty(_startupScriptPath))
                writer.WriteAttributeString(c_StartupAttribute, _startupScriptPath);

            if (!string.IsNullOrEmpty(_shutdownScriptPath))
                writer.WriteAttributeString(c_ShutdownAttribute, _shutdownScriptPath);

            // Both flags are written, even when false, whenever at least one script path is set.
            writer.WriteAttributeString(c_RunAsAdminAttribute, XmlConvert.ToString(_runAsAdmin));
            writer.WriteAttributeString(c_ExitOnNonZeroReturnAttribute, XmlConvert.ToString(_exitOnNonZeroReturnValue));
        }

        //--------------------------------------------------------------------
        // Function:    Load
        //--------------------------------------------------------------------
        public void Load(XmlTextReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            // The reader must sit on the Scripts element itself, because everything comes from its
            // attributes and the reader is not advanced.
            if (reader.Name != this.Name)
                throw new ArgumentException("Must be reading an Scripts node", "reader");
            
            // Load the startup script
            string scriptPath = reader.GetAttribute(c_StartupAttribute);
            // Fields are assigned directly, bypassing the setters, so loading sets no changed
            // flag. An attribute that is missing or empty leaves the current value in place.
            if (!string.IsNullOrEmpty(scriptPath))
                _startupScriptPath = scriptPath;

            // Load the shutdown script
            string shutdownScriptPath = reader.GetAttribute(c_ShutdownAttribute);
            if (!string.IsNullOrEmpty(shutdownScriptPath))
                _shutdownScriptPath = shutdownScriptPath;

            // Load the Run As Admin flag
            string runAsAdmin = reader.GetAttribute(c_RunAsAdminAttribute);
            // XmlConvert.ToBoolean accepts true, false, 1 or 0 and throws FormatException for any
            // other text.
            if (!string.IsNullOrEmpty(runAsAdmin))
                _runAsAdmin = XmlConvert.ToBoolean(runAsAdmin);

            // Load the Exit on non-zero return flag
            string exitOnReturn = reader.GetAttribute(c_ExitOnNonZeroReturnAttribute);
            if (!string.IsNullOrEmpty(exitOnReturn))
                _exitOnNonZeroReturnValue = XmlConvert.ToBoolean(exitOnReturn);
        }

        //--------------------------------------------------------------------
        // Function:    ResetChanged
        //--------------------------------------------------------------------
        public void ResetChanged()
        {
            // Clears only this section's flag; the Configuration's own flag is left untouched.
            _fChanged = false;
        }
    }
}
