namespace Braretro.Common.Utility
{
	using System;
	using System.Reflection;
	using System.Xml;

	/// <summary>
	/// Base of the settings facades (ConfigSettings, CommonSettings): static members forward to the
	/// instance installed by SetAppSettings; Load feeds each element of a settings file to OnSetting.
	/// </summary>
	public class AppSettings
	{
		static AppSettings _this = new AppSettings();
		string _sPublisher = "Braretro";
		string _sProductName = "Braretro";

		public static void SetAppSettings(AppSettings settings)
		{
			_this = settings;
		}

		public static string Publisher { get { return _this._sPublisher; } }

		public static string ProductName { get { return _this._sProductName; } }

		public static string VersionStringWithBuild
		{
			get { return (Assembly.GetEntryAssembly() ?? typeof(AppSettings).Assembly).GetName().Version.ToString(); }
		}

		/// <summary>
		/// Reads a settings file whose root element holds one element per setting; elements no
		/// class recognises are skipped.
		/// </summary>
		public static void Load(string path)
		{
			using (XmlTextReader reader = new XmlTextReader(path))
			{
				reader.MoveToContent();
				reader.ReadStartElement();
				while (reader.MoveToContent() == XmlNodeType.Element)
				{
					if (!_this.OnSetting(reader)) reader.Skip();
				}
			}
			_this.OnFinishedReadingSettings();
		}

		/// <summary>
		/// Reads one setting element; returns false when the name is not one of this class's.
		/// </summary>
		protected virtual bool OnSetting(XmlTextReader reader)
		{
			if (reader.Name == "Publisher") _sPublisher = reader.ReadElementContentAsString().Trim();
			else if (reader.Name == "ProductName") _sProductName = reader.ReadElementContentAsString().Trim();
			else return false;
			return true;
		}

		protected virtual void OnFinishedReadingSettings()
		{
		}
	}
}
