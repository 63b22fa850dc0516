/*
 * Config handler for output settings: a diagnostic flag plus an owned BraretroExeOutputOptions
 * whose attributes sit on the same element. Load, Save and ResetChanged each handle the flag and
 * then pass on to the options object, and Changed combines both change states.
 */
using System.Xml;
using System.Xml.Serialization;
using Braretro.Common.Utility;

namespace Braretro.Common.Config
{
	public class Output : IConfigHandler
	{
		private bool _fDiagnosticMode;
		private Configuration _config;
		private bool _fChanged;

		public BraretroExeOutputOptions BraretroExeOutputOptions
		{
			get;
			set;
		}

		public bool DiagnosticMode
		{
			get
			{
				return _fDiagnosticMode;
			}
			set
			{
				if (_fDiagnosticMode != value)
					_fChanged = true;

				_fDiagnosticMode = value;
			}
		}

		public Output(Configuration config)
		{
			_config = config;
			DiagnosticMode = false;
			BraretroExeOutputOptions = new BraretroExeOutputOptions(config);
			_fChanged = false;
		}

		public string Name { get { return "Output"; } }
		/// <summary>
		/// True when either this handler or the nested options have changed.
		/// </summary>
		public bool Changed { get { return _fChanged || BraretroExeOutputOptions.Changed; } }
		public void Load(XmlTextReader reader)
		{
			// Unlike the nested options, this attribute has no fallback for a missing value.
			DiagnosticMode = XmlConvert.ToBoolean(reader.GetAttribute("diagnosticMode"));

			// A fresh options object makes attributes missing from the element fall back to the
			// constructor defaults instead of keeping earlier values.
			BraretroExeOutputOptions = new BraretroExeOutputOptions(_config);
			BraretroExeOutputOptions.Load(reader);
		}

		public void Save(XmlTextWriter writer)
		{
			writer.WriteAttributeString("diagnosticMode", XmlConvert.ToString(DiagnosticMode));

			BraretroExeOutputOptions.Save(writer);
		}

		public void ResetChanged()
		{
			_fChanged = false;

			BraretroExeOutputOptions.ResetChanged();
		}
	} // class
}
