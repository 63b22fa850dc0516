using System;
using System.Xml;

using PelvaZa.Config.Extensions;

namespace PelvaZa.Config
{
	/////////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Configuration data holder for user scripts
	/// </summary>
	public class Scripts : IConfigHandler
	{
		const string c_StartupAttribute = "startup";
		const string c_ShutdownAttribute = "shutdown";
		const string c_RunAsAdminAttribute = "runAsAdmin";
		const string c_ExitOnNonZeroReturnAttribute = "exitOnNonZeroReturnValue";

		/// <summary>
		/// startup script path
		/// </summary>
		public string StartupScriptPath
		{
			get { return _startupScriptPath; }
			set
			{
				if (value == null) { throw new ArgumentNullException("StartupScriptPath"); }

				if (value != _startupScriptPath)
				{
					_startupScriptPath = value;
					_MarkChanged();
				}
			}
		}

		/// <summary>
		/// shutdown script path
		/// </summary>
		public string ShutdownScriptPath
		{
			get { return _shutdownScriptPath; }
			set
			{
				if (value == null) { throw new ArgumentNullException("ShutdownScriptPath"); }

				if (value != _shutdownScriptPath)
				{
					_shutdownScriptPath = value;
					_MarkChanged();
				}
			}
		}

		/// <summary>
		/// Whether to run scripts as admin or not
		/// </summary>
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

		/// <summary>
		/// Whether VM Tools should treat any non-zero return value from the script as a failure
		/// </summary>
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

		/// <summary>
		/// Splits a shim parameter of the form "path|runAsAdmin|exitOnNonZero"; missing trailing
		/// flags default to false. For example "a.cmd|true" yields path "a.cmd", runAsAdmin true,
		/// exitOnNonZero false. Flag tokens must parse with XmlConvert.ToBoolean, which throws a
		/// FormatException on anything other than true, false, 1 or 0.
		/// </summary>
		public static void FromShimParameter(string shimParam, out string scriptPath, out bool runAsAdmin, out bool exitOnNonZero)
		{
			string[] tokens = shimParam.Split('|');
			scriptPath = tokens[0];
			if (tokens.Length > 1)
			{
				runAsAdmin = System.Xml.XmlConvert.ToBoolean(tokens[1]);
			}
			else
			{
				runAsAdmin = false;
			}
			if (tokens.Length > 2)
			{
				exitOnNonZero = System.Xml.XmlConvert.ToBoolean(tokens[2]);
			}
			else
			{
				exitOnNonZero = false;
			}
		}

		/// <summary>
		/// Formatted string for use with shim
		/// </summary>
		public string StartupScriptShimParam
		{
			get
			{
				// A null or empty path yields null rather than a bare "|false" string.
				if (string.IsNullOrEmpty(_startupScriptPath))
				{
					return null;
				}
				System.Text.StringBuilder sb = new System.Text.StringBuilder();

				sb.Append(_startupScriptPath);

				// The runAsAdmin flag is always written, so the exit flag can only ever sit in the
				// third position that FromShimParameter expects.
				sb.Append("|");
				sb.Append(System.Xml.XmlConvert.ToString(_runAsAdmin));

				// The third token is appended only when true; when it is omitted,
				// FromShimParameter reads it back as false, so the round trip is unchanged.
				if (_exitOnNonZeroReturnValue)
				{
					sb.Append("|");
					sb.Append(System.Xml.XmlConvert.ToString(_exitOnNonZeroReturnValue));
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Formatted string for use with shim
		/// </summary>
		public string ShutdownScriptShimParam
		{
			get
			{
				if (string.IsNullOrEmpty(_shutdownScriptPath))
				{
					return null;
				}
				System.Text.StringBuilder sb = new System.Text.StringBuilder();

				sb.Append(_shutdownScriptPath);

				// The shutdown form carries only path and runAsAdmin; FromShimParameter reports
				// exitOnNonZero as false for it.
				sb.Append("|");
				sb.Append(System.Xml.XmlConvert.ToString(_runAsAdmin));

				return sb.ToString();
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="config"></param>
		public Scripts(Configuration config)
		{
			if (config == null) { throw new ArgumentNullException("config"); }

			_config = config;
		}

		/// <summary>
		/// Flags both this handler and the owning configuration, so the whole file is seen as
		/// needing a save.
		/// </summary>
		void _MarkChanged()
		{
			_fChanged = true;
			_config.MarkChanged();
		}

		#region IConfigHandler implementation

		/// <summary>
		/// Gets element name the type of handled configuration
		/// </summary>
		public string Name
		{
			get { return "Scripts"; }
		}

		/// <summary>
		/// Indicates whether the handled configuration was changed
		/// </summary>
		public bool Changed
		{
			get { return _fChanged; }
		}

		/// <summary>
		/// Save handled configuration to the specified xml writer
		/// </summary>
		/// <param name="writer"></param>
		public void Save(XmlTextWriter writer)
		{
			if (writer == null) { throw new ArgumentNullException("writer"); }

			// Nothing is written when both paths are empty, so the two flags are dropped as well
			// and Load leaves them at their current values.
			if (string.IsNullOrEmpty(_startupScriptPath) && string.IsNullOrEmpty(_shutdownScriptPath))
			{
				// no point in saving it if there is nothing in it
				return;
			}

			if (!string.IsNullOrEmpty(_startupScriptPath))
			{
				writer.WriteAttributeString(c_StartupAttribute, _startupScriptPath);
			}

			if (!string.IsNullOrEmpty(_shutdownScriptPath))
			{
				writer.WriteAttributeString(c_ShutdownAttribute, _shutdownScriptPath);
			}

			// Both flags are written whenever at least one path is present, even when they are
			// false.
			writer.WriteAttributeString(c_RunAsAdminAttribute, System.Xml.XmlConvert.ToString(_runAsAdmin));
			writer.WriteAttributeString(c_ExitOnNonZeroReturnAttribute, System.Xml.XmlConvert.ToString(_exitOnNonZeroReturnValue));
		}

		/// <summary>
		/// Load handled configuration from the specified xml writer
		/// </summary>
		/// <param name="reader"></param>
		public void Load(XmlTextReader reader)
		{
			if (reader == null) { throw new ArgumentNullException("reader"); }
			// The reader must already be positioned on the Scripts element, since only its
			// attributes are read.
			if (reader.Name != Name) { throw new ArgumentException("Must be reading an Scripts node", "reader"); }

			// Absent or empty attributes leave the current field values untouched. Load assigns
			// the fields directly, so it never marks the configuration changed.
			string startupPath = reader.GetAttribute(c_StartupAttribute);
			if (!string.IsNullOrEmpty(startupPath))
			{
				_startupScriptPath = startupPath;
			}

			string shutdownPath = reader.GetAttribute(c_ShutdownAttribute);
			if (!string.IsNullOrEmpty(shutdownPath))
			{
				_shutdownScriptPath = shutdownPath;
			}

			string runAsAdmin = reader.GetAttribute(c_RunAsAdminAttribute);
			if (!string.IsNullOrEmpty(runAsAdmin))
			{
				_runAsAdmin = System.Xml.XmlConvert.ToBoolean(runAsAdmin);
			}

			string exitOnNonZero = reader.GetAttribute(c_ExitOnNonZeroReturnAttribute);
			if (!string.IsNullOrEmpty(exitOnNonZero))
			{
				_exitOnNonZeroReturnValue = System.Xml.XmlConvert.ToBoolean(exitOnNonZero);
			}
		}

		/// <summary>
		/// Reset changed status
		/// </summary>
		public void ResetChanged()
		{
			_fChanged = false;
		}

		#endregion

		readonly Configuration _config;
		string _startupScriptPath;
		string _shutdownScriptPath;
		bool _runAsAdmin;
		bool _exitOnNonZeroReturnValue;
		bool _fChanged;
	}

	/////////////////////////////////////////////////////////////////////////////
}
