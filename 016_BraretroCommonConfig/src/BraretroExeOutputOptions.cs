/*
 * Holds the executable-output options: five boolean switches, an isolation level, isolation option
 * flags, a hub address and an install splash image path. Each property setter compares the new
 * value with the stored one and sets a shared change flag only when they differ, so Changed
 * reports edits made since construction or since the last ResetChanged. Load reads attributes from
 * the reader's current element through those setters, and Save writes the same attribute names
 * back, so a saved element loads to the same values. Output creates, loads, saves and resets this
 * object as part of its own element.
 */
using System;
using System.Text;
using System.Xml;
using Xenocode.Client.Attributes;
using System.IO;

namespace PelvaZa.Config
{
	public class BraretroExeOutputOptions
	{
		/// <summary>
		/// Used by the constructor, and by Load whenever the hub attribute is missing or empty.
		/// </summary>
		public const string DefaultHub = "https://hub.example";

		private Configuration _config;

		private bool _includeRuntimeDotNetImage;
		private bool _allowFullIsolation;
		private bool _enableSync;
		private bool _enableAutoUpdate;
		private bool _showLaunchSettings;
		private IsolationLevel _isolationLevel;
		private string _hub;
		private IsolationOption _isolationOptions;
		private string _installSplashImagePath;
		
		/// <summary>
		/// Set by any setter that changes a value and cleared only by ResetChanged. Load writes the
		/// splash path field directly, so that assignment never sets this flag.
		/// </summary>
		private bool _fChanged;

		public bool IncludeRuntimeDotNetImage
		{
			get
			{
				return _includeRuntimeDotNetImage;
			}
			set
			{
				if (_includeRuntimeDotNetImage != value)
				{
					_fChanged = true;
					_includeRuntimeDotNetImage = value;
				}
			}
		}

		public bool AllowFullIsolation
		{
			get
			{
				return _allowFullIsolation;
			}
			set
			{
				if (_allowFullIsolation != value)
				{
					_fChanged = true;
					_allowFullIsolation = value;
				}
			}
		}

		public bool EnableSync { get { return _enableSync; } set { if (_enableSync != value) { _fChanged = true; _enableSync = value; } } }
		public bool EnableAutoUpdate { get { return _enableAutoUpdate; } set { if (_enableAutoUpdate != value) { _fChanged = true; _enableAutoUpdate = value; } } }
		public bool ShowLaunchSettings { get { return _showLaunchSettings; } set { if (_showLaunchSettings != value) { _fChanged = true; _showLaunchSettings = value; } } }
		public IsolationLevel IsoLevel { get { return _isolationLevel; } set { if (_isolationLevel != value) { _fChanged = true; _isolationLevel = value; } } }
		public String Hub { get { return _hub; } set { if (_hub != value) { _fChanged = true; _hub = value; } } }
		public IsolationOption IsoOptions { get { return _isolationOptions; } set { if (_isolationOptions != value) { _fChanged = true; _isolationOptions = value; } } }
		public String InstallSplashImagePath
		{
			get
			{
				return _installSplashImagePath;
			}
			set
			{
				// Null or empty clears the path; any other value must be rooted, so "splash.png"
				// throws while "C:\img\splash.png" is accepted.
				if (!String.IsNullOrEmpty(value) && !Path.IsPathRooted(value))
					throw new ArgumentException("Must specify absolute path.");

				if (_installSplashImagePath != value)
				{
					_fChanged = true;
					_installSplashImagePath = value;
				}
			}
		}

		/// <summary>
		/// Members are saved by name through ToString and read back with Enum.TryParse, so renaming
		/// a member changes the saved format.
		/// </summary>
		[RenameSymbol(false)]
		public enum IsolationLevel
		{
			Full,
			WriteCopy
			,
			Merge
		}

		/// <summary>
		/// Saved as names separated by ';', e.g. "MergeUser". None is written only when no flag is
		/// set.
		/// </summary>
		[RenameSymbol(false)]
		[Flags]
		public enum IsolationOption
		{
			None = 0,
			MergeUser = 1
		}

		/// <summary>
		/// Starting values are all switches off, WriteCopy isolation, the MergeUser option and the
		/// default hub. The flag is set false last, so a new object reports no change.
		/// </summary>
		public BraretroExeOutputOptions(Configuration config)
		{
			_config = config;
			_allowFullIsolation = false;
			_includeRuntimeDotNetImage = false;
			_enableAutoUpdate = false;
			_enableSync = false;
			_showLaunchSettings = false;
			_isolationLevel = IsolationLevel.WriteCopy;
			_isolationOptions = IsolationOption.MergeUser;
			_hub = DefaultHub;
			_fChanged = false;
		}

		public string Name { get { return "BraretroExeOptions"; } }
		public bool Changed { get { return _fChanged; } }
		public void Load(XmlTextReader reader)
		{
			// A missing or empty attribute keeps the current value. XmlConvert.ToBoolean accepts
			// "true", "false", "1" or "0" and throws FormatException on any other text.
			string attribute = reader.GetAttribute("includeRuntimeDotNetImage");
			if (!String.IsNullOrEmpty(attribute))
				IncludeRuntimeDotNetImage = XmlConvert.ToBoolean(attribute);

			attribute = reader.GetAttribute("allowFullIsolation");
			if (!String.IsNullOrEmpty(attribute))
				AllowFullIsolation = XmlConvert.ToBoolean(attribute);

			attribute = reader.GetAttribute("enableSync");
			if (!String.IsNullOrEmpty(attribute))
				EnableSync = XmlConvert.ToBoolean(attribute);

			attribute = reader.GetAttribute("enableAutoUpdate");
			if (!String.IsNullOrEmpty(attribute))
				EnableAutoUpdate = XmlConvert.ToBoolean(attribute);

			attribute = reader.GetAttribute("showLaunchSettings");
			if ( !String.IsNullOrEmpty( attribute ) )
				ShowLaunchSettings = XmlConvert.ToBoolean(attribute);

			// A missing attribute first sets Hub to null and then to DefaultHub. Each differing
			// assignment sets the change flag, so the flag can end true even when Hub ends at its
			// earlier value.
			Hub = reader.GetAttribute("hub");
			if (String.IsNullOrEmpty(Hub))
				Hub = DefaultHub;

			IsolationLevel level;
			// Parsing ignores case, and a missing or unparseable value keeps the current level.
			// Enum.TryParse also accepts numeric text such as "2".
			if (Enum.TryParse(reader.GetAttribute("isolationLevel"), true, out level))
				IsoLevel = level;

			attribute = reader.GetAttribute("isolationOptions");
			if (!String.IsNullOrEmpty(attribute))
			{
				// Empty entries from doubled or trailing ';' are dropped, and unknown names are
				// ignored. The names found replace the current options, e.g. "MergeUser;;Other"
				// gives only MergeUser and "None" clears them.
				IsolationOption options = IsolationOption.None;
				foreach (String flag in attribute.Split(new Char[] {';'}, StringSplitOptions.RemoveEmptyEntries))
				{
					IsolationOption option;
					if (Enum.TryParse(flag, true, out option))
						options |= option;
				}
				IsoOptions = options;
			}

			// The path is resolved through the configuration and stored in the field directly, so
			// the rooted-path check and the change flag do not apply. Save turns it back into a
			// relative path.
			_installSplashImagePath = _config.GetAbsolutePathIf(reader.GetAttribute("installSplashImagePath"));
		}

		public void Save(XmlTextWriter writer)
		{
			// XmlConvert.ToString writes "true" or "false", and Load reads these back.
			writer.WriteAttributeString("includeRuntimeDotNetImage", XmlConvert.ToString(IncludeRuntimeDotNetImage));
			writer.WriteAttributeString("allowFullIsolation", XmlConvert.ToString(AllowFullIsolation));
			writer.WriteAttributeString( "enableSync", XmlConvert.ToString( EnableSync ) );
			writer.WriteAttributeString( "enableAutoUpdate", XmlConvert.ToString( EnableAutoUpdate ) );
			writer.WriteAttributeString("showLaunchSettings", XmlConvert.ToString(ShowLaunchSettings));
			// Written by enum name, which Load parses back case-insensitively. The attribute is
			// shared with Output's own isolation level (same names), which wins when it is set.
			writer.WriteAttributeString("isolationLevel", _config.Output.IsolationLevel?.ToString() ?? IsoLevel.ToString());
			writer.WriteAttributeString("hub", Hub);

			StringBuilder sb = new StringBuilder();

			// Enum.GetValues gives the defined members in value order. None is skipped, as is any
			// flag not fully set in IsoOptions, and the rest are joined with ';'. With MergeUser
			// set this gives "MergeUser".
			foreach (IsolationOption option in Enum.GetValues(typeof(IsolationOption)))
			{
				if (option == IsolationOption.None || (IsoOptions & option) != option)
					continue;

				if (sb.Length > 0)
					sb.Append(";");
				sb.Append(option.ToString());
			}

			if (sb.Length == 0)
				sb.Append(IsolationOption.None.ToString());
			writer.WriteAttributeString("isolationOptions", sb.ToString());

			// When there is no path the attribute is left out, so Load sees it as missing.
			if (!String.IsNullOrEmpty(_installSplashImagePath))
				writer.WriteAttributeString("installSplashImagePath", _config.GetRelativePath(_installSplashImagePath));
		}

		/// <summary>
		/// Clears only this object's flag; Output.ResetChanged calls it together with clearing its
		/// own flag.
		/// </summary>
		public void ResetChanged()
		{
			_fChanged = false;
		}
	} // class
}
